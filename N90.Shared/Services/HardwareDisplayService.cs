/*
 * Loads the display state that the client keeps in the registry
 * (HKLM\SOFTWARE\SystemMonitor\HardwareDisplay): the custom text, stored by the N90 page under
 * CustomStringValue. Where the registry can't be read the item is left as it is.
 */
namespace N90.Shared.Services
{
    public class HardwareDisplayService
    {
        public void LoadHardwareDisplayState(HardwareData data)
        {
            try
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\SystemMonitor\HardwareDisplay");
                if (key?.GetValue("CustomStringValue") is string customString && data.CustomString != null)
                {
                    data.CustomString.value = customString;
                }
            }
            catch (Exception ex)
            {
                Logger.LogInfo("Could not load the display state from the registry: " + ex.Message);
            }
        }
    }
}
