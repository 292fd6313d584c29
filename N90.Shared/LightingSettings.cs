/*
 * The device's lighting as saved in setting.json under "lighting": switch, brightness (0-100),
 * mode (0 sync with OpenRGB, 1 the device's own effects), colour and effect index.
 */
namespace N90.Shared
{
    public class LightingSettings
    {
        public bool LightEnabled { get; set; }
        public int LightBrightness { get; set; }
        public int LightMode { get; set; }
        public byte LightColorR { get; set; }
        public byte LightColorG { get; set; }
        public byte LightColorB { get; set; }
        public int LightEffectIndex { get; set; }
    }
}
