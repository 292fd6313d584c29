/*
 * Stand-in for the HidLibrary package (not served here); it plays the N90 device. The environment
 * variable N90_HID_DEVICE names a file that stands for the device: with it unset no device is
 * found, as on a PC without the display. Each Write appends the report as one line of
 * dash-separated hex (as BitConverter.ToString prints it); a write that cannot reach the file
 * fails, as an unplugged device would, and a later Enumerate finds the device again once the file
 * can be written.
 */
namespace HidLibrary
{
    public static class HidDevices
    {
        public static IEnumerable<HidDevice> Enumerate(int vendorId, int productId)
        {
            var path = Environment.GetEnvironmentVariable("N90_HID_DEVICE");
            if (string.IsNullOrEmpty(path) || !HidDevice.CanReach(path))
            {
                return Enumerable.Empty<HidDevice>();
            }
            return [new HidDevice(path)];
        }
    }

    public class HidDevice
    {
        private readonly string path;

        internal HidDevice(string path)
        {
            this.path = path;
        }

        public bool IsConnected => CanReach(path);

        public bool IsOpen { get; private set; }

        public void OpenDevice() => IsOpen = true;

        public void CloseDevice() => IsOpen = false;

        public bool Write(byte[] data)
        {
            try
            {
                File.AppendAllText(path, BitConverter.ToString(data) + Environment.NewLine);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The device is there while its file can be opened for writing.
        /// </summary>
        internal static bool CanReach(string path)
        {
            try
            {
                using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
