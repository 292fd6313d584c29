/*
 * The readings that the service fills each cycle, writes to data.json and sends to the device, and
 * that the client reads back from that file. Each item carries its value, whether it is shown, and
 * the device's value-type code. Values start at 0 or empty text, so an item can be encoded before
 * its first reading.
 */
namespace N90.Shared
{
    /// <summary>
    /// Every item property starts with its own instance, so code can set value or show on any item
    /// without a null check, and a deserializer that sets only the properties it finds leaves the
    /// others at these defaults.
    /// </summary>
    public class HardwareData
    {
        public Date Date { get; set; } = new Date();
        public Time Time { get; set; } = new Time();
        public Weekday Weekday { get; set; } = new Weekday();
        public CPUTemperature CPUTemperature { get; set; } = new CPUTemperature();
        public CPUUsage CPUUsage { get; set; } = new CPUUsage();
        public CPUPower CPUPower { get; set; } = new CPUPower();
        public CPUFanSpeed CPUFanSpeed { get; set; } = new CPUFanSpeed();
        public CPUModel CPUModel { get; set; } = new CPUModel();
        public GPUTemperature GPUTemperature { get; set; } = new GPUTemperature();
        public GPUMemoryUsage GPUMemoryUsage { get; set; } = new GPUMemoryUsage();
        public GPUPower GPUPower { get; set; } = new GPUPower();
        public GPUModel GPUModel { get; set; } = new GPUModel();
        public RAMUsage RAMUsage { get; set; } = new RAMUsage();
        public AvailableRAM AvailableRAM { get; set; } = new AvailableRAM();
        public CaseFan1Speed CaseFan1Speed { get; set; } = new CaseFan1Speed();
        public CaseFan2Speed CaseFan2Speed { get; set; } = new CaseFan2Speed();
        public HDDTemperature HDDTemperature { get; set; } = new HDDTemperature();
        public HDDUsage HDDUsage { get; set; } = new HDDUsage();
        public UploadSpeed UploadSpeed { get; set; } = new UploadSpeed();
        public DownloadSpeed DownloadSpeed { get; set; } = new DownloadSpeed();
        public CustomString CustomString { get; set; } = new CustomString();
    }

    /// <summary>
    /// Each item class has the same three members; they differ only in the type of value (text,
    /// float? or double?) and in the starting code in type.
    /// </summary>
    public class Date
    {
        /// <summary>
        /// Text items start empty, not null.
        /// </summary>
        public string value { get; set; } = "";
        /// <summary>
        /// show starts false in every item, so a new HardwareData shows nothing until its flags are
        /// set.
        /// </summary>
        public bool show { get; set; }
        /// <summary>
        /// type is settable like the other members, so a deserialized file can replace this code;
        /// the initializer only sets what a newly made item carries.
        /// </summary>
        public byte type { get; set; } = 0x00;
    }

    public class Time
    {
        public string value { get; set; } = "";
        public bool show { get; set; }
        public byte type { get; set; } = 0x01;
    }

    public class Weekday
    {
        public string value { get; set; } = "";
        public bool show { get; set; }
        public byte type { get; set; } = 0x02;
    }

    public class CPUTemperature
    {
        /// <summary>
        /// Numeric readings are nullable but start at 0, so an item has a number to encode before
        /// its first reading; null appears only when assigned.
        /// </summary>
        public float? value { get; set; } = 0;
        public bool show { get; set; }
        /// <summary>
        /// The CPU items share the first hex digit 1, with codes 0x10 to 0x14 and the model text
        /// last.
        /// </summary>
        public byte type { get; set; } = 0x10;
    }

    public class CPUUsage
    {
        public float? value { get; set; } = 0;
        public bool show { get; set; }
        public byte type { get; set; } = 0x11;
    }

    public class CPUPower
    {
        public float? value { get; set; } = 0;
        public bool show { get; set; }
        public byte type { get; set; } = 0x12;
    }

    public class CPUFanSpeed
    {
        public float? value { get; set; } = 0;
        public bool show { get; set; }
        public byte type { get; set; } = 0x13;
    }

    public class CPUModel
    {
        /// <summary>
        /// The model is the only text item in the CPU group.
        /// </summary>
        public string value { get; set; } = "";
        public bool show { get; set; }
        public byte type { get; set; } = 0x14;
    }

    public class GPUTemperature
    {
        public float? value { get; set; } = 0;
        public bool show { get; set; }
        /// <summary>
        /// The GPU items take 0x20 to 0x23, again with the model text last.
        /// </summary>
        public byte type { get; set; } = 0x20;
    }

    public class GPUMemoryUsage
    {
        public float? value { get; set; } = 0;
        public bool show { get; set; }
        public byte type { get; set; } = 0x21;
    }

    public class GPUPower
    {
        public float? value { get; set; } = 0;
        public bool show { get; set; }
        public byte type { get; set; } = 0x22;
    }

    public class GPUModel
    {
        public string value { get; set; } = "";
        public bool show { get; set; }
        public byte type { get; set; } = 0x23;
    }

    public class RAMUsage
    {
        public float? value { get; set; } = 0;
        public bool show { get; set; }
        /// <summary>
        /// The RAM items use 0x30 and 0x31.
        /// </summary>
        public byte type { get; set; } = 0x30;
    }

    public class AvailableRAM
    {
        public float? value { get; set; } = 0;
        public bool show { get; set; }
        public byte type { get; set; } = 0x31;
    }

    public class CaseFan1Speed
    {
        public float? value { get; set; } = 0;
        public bool show { get; set; }
        /// <summary>
        /// The two case fans differ only in their codes, 0x40 and 0x41.
        /// </summary>
        public byte type { get; set; } = 0x40;
    }

    public class CaseFan2Speed
    {
        public float? value { get; set; } = 0;
        public bool show { get; set; }
        public byte type { get; set; } = 0x41;
    }

    public class HDDTemperature
    {
        public float? value { get; set; } = 0;
        public bool show { get; set; }
        /// <summary>
        /// The HDD items use 0x50 and 0x51.
        /// </summary>
        public byte type { get; set; } = 0x50;
    }

    public class HDDUsage
    {
        public float? value { get; set; } = 0;
        public bool show { get; set; }
        public byte type { get; set; } = 0x51;
    }

    public class UploadSpeed
    {
        /// <summary>
        /// Both network speeds are double? while the other numeric readings are float?, so code
        /// that handles values of all items alike must allow both types.
        /// </summary>
        public double? value { get; set; } = 0;
        public bool show { get; set; }
        public byte type { get; set; } = 0x60;
    }

    public class DownloadSpeed
    {
        public double? value { get; set; } = 0;
        public bool show { get; set; }
        public byte type { get; set; } = 0x61;
    }

    public class CustomString
    {
        public string value { get; set; } = "";
        public bool show { get; set; }
        /// <summary>
        /// The custom string is the only item whose code starts with the hex digit 7.
        /// </summary>
        public byte type { get; set; } = 0x70;
    }
}
