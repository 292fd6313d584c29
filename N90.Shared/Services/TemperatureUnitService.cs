/*
 * Keeps the temperature unit in a small file in the data folder, so that the client and the
 * service share it. The file holds the device's unit code: 0 for Celsius, 1 for Fahrenheit. A new
 * instance starts from the saved unit; a missing or unreadable file means Celsius.
 */
namespace N90.Shared.Services
{
    public class TemperatureUnitService
    {
        private static string UnitFilePath => DataFolder.GetFilePath("temperature_unit.txt");

        public bool UseFahrenheit { get; set; }

        /// <summary>
        /// The unit byte that HidSender puts before each temperature.
        /// </summary>
        public byte TemperatureCelsiusCode => (byte)(UseFahrenheit ? 1 : 0);

        public TemperatureUnitService()
        {
            ApplyTemperatureUnitSetting();
        }

        public void SaveTemperatureUnitSetting()
        {
            try
            {
                File.WriteAllText(UnitFilePath, TemperatureCelsiusCode.ToString());
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to save the temperature unit");
            }
        }

        /// <summary>
        /// Reloads the saved unit, so a change saved by another process or instance is taken up.
        /// </summary>
        public void ApplyTemperatureUnitSetting()
        {
            try
            {
                UseFahrenheit = File.Exists(UnitFilePath) && File.ReadAllText(UnitFilePath).Trim() == "1";
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to load the temperature unit");
                UseFahrenheit = false;
            }
        }
    }
}
