/*
 * What travels on the pipe "N90_Pipe" between the client and the service: one JSON IpcMessage a
 * line, its Data a text or a JSON payload of its own.
 */
namespace N90.Shared.Communication
{
    public class IpcMessage
    {
        public MessageType Type { get; set; }
        public string Data { get; set; } = string.Empty;
    }

    public enum MessageType
    {
        // client -> service
        SelectedSensorData,
        TemperatureUnitChanged,
        LanguageChanged,
        CustomStringChanged,
        BrightnessChanged,
        ConfigurationChanged,
        DisplayPreferencesChanged,
        DisplaySelectionChanged,
        LightModeChanged,
        LightColorChanged,
        LightEffectChanged,
        DisableEmbeddedOpenRgbChanged,
        ShutdownServiceRequested,
        OpenRgbStatusQuery,
        // service -> client
        HardwareData,
        DataUpdated,
        OpenRgbStatusReport
    }

    /// <summary>
    /// The service's OpenRGB state, sent as JSON in an OpenRgbStatusReport's Data.
    /// </summary>
    public class OpenRgbStatusMessage
    {
        public bool IsConnected { get; set; }
        public bool IsExternalMode { get; set; }
        public bool DisableEmbeddedOpenRgb { get; set; }
        public byte CurrentR { get; set; }
        public byte CurrentG { get; set; }
        public byte CurrentB { get; set; }
        public string StatusMessage { get; set; } = string.Empty;
        public string DetailMessage { get; set; } = string.Empty;
    }
}
