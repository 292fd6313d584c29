/*
 * Stand-in for LibreHardwareMonitorLib (not served here): the types and members that the service
 * and the client call, in the library's namespace. The readings come from this machine's /proc and
 * /sys (see Computer.cs).
 */
namespace LibreHardwareMonitor.Hardware
{
    public enum HardwareType
    {
        Motherboard,
        SuperIO,
        Cpu,
        Memory,
        GpuNvidia,
        GpuAmd,
        GpuIntel,
        Storage,
        Network,
        Cooler,
        EmbeddedController,
        Psu,
        Battery
    }

    public enum SensorType
    {
        Voltage,
        Current,
        Power,
        Clock,
        Temperature,
        Load,
        Frequency,
        Fan,
        Flow,
        Control,
        Level,
        Factor,
        Data,
        SmallData,
        Throughput,
        TimeSpan,
        Energy,
        Noise
    }

    public interface IVisitor
    {
        void VisitComputer(IComputer computer);
        void VisitHardware(IHardware hardware);
        void VisitSensor(ISensor sensor);
        void VisitParameter(IParameter parameter);
    }

    public interface IParameter
    {
    }

    public interface IComputer
    {
        IList<IHardware> Hardware { get; }
        void Accept(IVisitor visitor);
        void Traverse(IVisitor visitor);
    }

    public interface IHardware
    {
        string Name { get; }
        HardwareType HardwareType { get; }
        ISensor[] Sensors { get; }
        IHardware[] SubHardware { get; }
        void Update();
        void Accept(IVisitor visitor);
    }

    public interface ISensor
    {
        string Name { get; }
        SensorType SensorType { get; }
        float? Value { get; }
        float? Min { get; }
        float? Max { get; }
        string Identifier { get; }
        int Index { get; }
        IHardware Hardware { get; }
    }

    /// <summary>
    /// One piece of hardware: its sensors are refreshed by the read action given to it.
    /// </summary>
    internal class Hardware : IHardware
    {
        private readonly List<Sensor> sensors = new();
        private readonly Action<Hardware>? read;

        public Hardware(string name, HardwareType hardwareType, Action<Hardware>? read = null)
        {
            Name = name;
            HardwareType = hardwareType;
            this.read = read;
        }

        public string Name { get; }
        public HardwareType HardwareType { get; }
        public ISensor[] Sensors => sensors.ToArray();
        public IHardware[] SubHardware { get; set; } = Array.Empty<IHardware>();

        /// <summary>
        /// Sets the value of the sensor of that type and name, adding the sensor the first time.
        /// </summary>
        public void Set(SensorType sensorType, string name, float? value)
        {
            var sensor = sensors.FirstOrDefault(s => s.SensorType == sensorType && s.Name == name);
            if (sensor == null)
            {
                int index = sensors.Count(s => s.SensorType == sensorType);
                sensor = new Sensor(name, sensorType, index, this);
                sensors.Add(sensor);
            }
            sensor.Set(value);
        }

        /// <summary>
        /// With no read action given, Update leaves every sensor as it was; in the library, Update
        /// reads the hardware itself.
        /// </summary>
        public void Update() => read?.Invoke(this);

        public void Accept(IVisitor visitor) => visitor.VisitHardware(this);
    }

    internal class Sensor : ISensor
    {
        public Sensor(string name, SensorType sensorType, int index, IHardware hardware)
        {
            Name = name;
            SensorType = sensorType;
            Index = index;
            Hardware = hardware;
            // This identifier has no part for the hardware's own identifier, so two pieces of the
            // same type share a prefix; in the library, a sensor identifier begins with the
            // identifier of its hardware.
            Identifier = $"/{hardware.HardwareType.ToString().ToLowerInvariant()}/{sensorType.ToString().ToLowerInvariant()}/{index}";
        }

        public string Name { get; }
        public SensorType SensorType { get; }
        public float? Value { get; private set; }
        public float? Min { get; private set; }
        public float? Max { get; private set; }
        public string Identifier { get; }
        public int Index { get; }
        public IHardware Hardware { get; }

        public void Set(float? value)
        {
            Value = value;
            if (value is float v)
            {
                Min = Min is float min ? Math.Min(min, v) : v;
                Max = Max is float max ? Math.Max(max, v) : v;
            }
        }
    }
}
