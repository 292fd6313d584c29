/*
 * Stand-in for LibreHardwareMonitorLib's Computer (not served here). It reads this machine for
 * real, each group only while it is enabled and the computer is open, refreshed by Update():
 * CPU model, load, package temperature and RAPL power from /proc and /sys; memory from
 * /proc/meminfo; one network hardware per interface from /proc/net/dev; one storage hardware per
 * mounted drive; fans from hwmon. What the machine lacks (a GPU, fans, a temperature) is absent.
 * Rates (load, power, network speeds) are measured over at least half a second: an update sooner
 * than that after the sample they were taken from leaves the readings and their baseline as they are.
 */
namespace LibreHardwareMonitor.Hardware
{
    public class Computer : IComputer
    {
        private readonly Dictionary<string, List<IHardware>> groups = new();
        private bool isOpen;

        public bool IsCpuEnabled { get; set; }
        public bool IsGpuEnabled { get; set; }
        public bool IsMemoryEnabled { get; set; }
        public bool IsMotherboardEnabled { get; set; }
        public bool IsControllerEnabled { get; set; }
        public bool IsNetworkEnabled { get; set; }
        public bool IsStorageEnabled { get; set; }

        /// <summary>
        /// The hardware of every enabled group, each group found the first time it is asked for.
        /// This machine has no GPU or fan controller that the stand-in can read.
        /// </summary>
        public IList<IHardware> Hardware
        {
            get
            {
                var hardware = new List<IHardware>();
                // Nothing is listed before Open or after Close. Groups are found on the first read
                // of this property and kept until Close, whereas LibreHardwareMonitor builds its
                // hardware in Open, or when a flag is set while open.
                if (!isOpen) return hardware;
                if (IsCpuEnabled) hardware.AddRange(Group("cpu", () => [Readers.Cpu()]));
                if (IsMemoryEnabled) hardware.AddRange(Group("memory", () => [Readers.Memory()]));
                if (IsMotherboardEnabled) hardware.AddRange(Group("motherboard", Readers.Motherboard));
                if (IsStorageEnabled) hardware.AddRange(Group("storage", Readers.Storage));
                if (IsNetworkEnabled) hardware.AddRange(Group("network", Readers.Network));
                return hardware;
            }
        }

        private List<IHardware> Group(string name, Func<List<IHardware>> find)
        {
            lock (groups)
            {
                if (!groups.TryGetValue(name, out var list))
                {
                    list = find();
                    foreach (var hardware in list) hardware.Update();
                    groups[name] = list;
                }
                return list;
            }
        }

        public void Open() => isOpen = true;

        public void Close()
        {
            isOpen = false;
            lock (groups) groups.Clear();
        }

        public void Accept(IVisitor visitor) => visitor.VisitComputer(this);

        public void Traverse(IVisitor visitor)
        {
            foreach (var hardware in Hardware) hardware.Accept(visitor);
        }
    }

    internal static class Readers
    {
        private static string? ReadText(string path)
        {
            try { return File.Exists(path) ? File.ReadAllText(path).Trim() : null; }
            catch (Exception) { return null; }
        }

        private static long? ReadLong(string path) => long.TryParse(ReadText(path), out var value) ? value : null;

        private static readonly TimeSpan MinimumSpan = TimeSpan.FromMilliseconds(500);

        private static bool TooSoon(DateTime? lastSample, DateTime now) => lastSample is DateTime time && now - time < MinimumSpan;

        public static IHardware Cpu()
        {
            var model = File.ReadLines("/proc/cpuinfo").FirstOrDefault(l => l.StartsWith("model name"))?.Split(':', 2)[1].Trim() ?? "CPU";
            var lastTimes = new Dictionary<string, (long Busy, long Total)>();
            string? temperaturePath = FindCpuTemperature();
            const string energyPath = "/sys/class/powercap/intel-rapl:0/energy_uj";
            (long Energy, DateTime Time)? lastEnergy = null;
            DateTime? lastLoadTime = null;

            return new Hardware(model, HardwareType.Cpu, cpu =>
            {
                // Load from the jiffies in /proc/stat since the previous sample (since boot the first time).
                var now = DateTime.UtcNow;
                if (!TooSoon(lastLoadTime, now))
                {
                    lastLoadTime = now;
                    foreach (var line in File.ReadLines("/proc/stat").Where(l => l.StartsWith("cpu")))
                    {
                        var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        var fields = parts.Skip(1).Select(long.Parse).ToArray();
                        long total = fields.Sum();
                        long idle = fields[3] + (fields.Length > 4 ? fields[4] : 0);
                        var last = lastTimes.GetValueOrDefault(parts[0]);
                        lastTimes[parts[0]] = (total - idle, total);
                        long totalDelta = total - last.Total;
                        float? load = totalDelta > 0 ? 100f * (total - idle - last.Busy) / totalDelta : null;
                        string name = parts[0] == "cpu" ? "CPU Total" : $"CPU Core #{int.Parse(parts[0][3..]) + 1}";
                        cpu.Set(SensorType.Load, name, load);
                    }
                }
                if (temperaturePath != null && ReadLong(temperaturePath) is long milliDegrees)
                {
                    cpu.Set(SensorType.Temperature, "CPU Package", milliDegrees / 1000f);
                }
                if (ReadLong(energyPath) is long energy && !TooSoon(lastEnergy?.Time, now))
                {
                    if (lastEnergy is var (lastMicroJoules, lastTime) && energy >= lastMicroJoules)
                    {
                        cpu.Set(SensorType.Power, "CPU Package", (float)((energy - lastMicroJoules) / 1e6 / (now - lastTime).TotalSeconds));
                    }
                    lastEnergy = (energy, now);
                }
            });
        }

        /// <summary>
        /// A CPU sensor from hwmon (coretemp, k10temp, zenpower), else the package thermal zone.
        /// </summary>
        private static string? FindCpuTemperature()
        {
            foreach (var dir in Directories("/sys/class/hwmon"))
            {
                if (ReadText(Path.Combine(dir, "name")) is "coretemp" or "k10temp" or "zenpower" && File.Exists(Path.Combine(dir, "temp1_input")))
                    return Path.Combine(dir, "temp1_input");
            }
            foreach (var dir in Directories("/sys/class/thermal"))
            {
                if (ReadText(Path.Combine(dir, "type")) is "x86_pkg_temp" or "cpu-thermal" or "cpu_thermal")
                    return Path.Combine(dir, "temp");
            }
            return null;
        }

        private static IEnumerable<string> Directories(string path) =>
            Directory.Exists(path) ? Directory.GetDirectories(path).Order() : Enumerable.Empty<string>();

        public static IHardware Memory()
        {
            return new Hardware("Generic Memory", HardwareType.Memory, memory =>
            {
                var info = File.ReadLines("/proc/meminfo")
                    .Select(l => l.Split(':', 2))
                    .ToDictionary(p => p[0], p => long.Parse(p[1].Trim().Split(' ')[0]));
                float totalKb = info["MemTotal"];
                float availableKb = info.GetValueOrDefault("MemAvailable", info["MemFree"]);
                const float KbPerGb = 1024f * 1024f;
                memory.Set(SensorType.Load, "Memory", 100f * (totalKb - availableKb) / totalKb);
                memory.Set(SensorType.Data, "Memory Used", (totalKb - availableKb) / KbPerGb);
                memory.Set(SensorType.Data, "Memory Available", availableKb / KbPerGb);
            });
        }

        /// <summary>
        /// The fans that hwmon reports, under one SuperIO chip a hwmon device; none, no motherboard.
        /// </summary>
        public static List<IHardware> Motherboard()
        {
            var chips = new List<IHardware>();
            foreach (var dir in Directories("/sys/class/hwmon"))
            {
                var fans = Directory.GetFiles(dir, "fan*_input").Order().ToArray();
                if (fans.Length == 0) continue;
                chips.Add(new Hardware(ReadText(Path.Combine(dir, "name")) ?? Path.GetFileName(dir), HardwareType.SuperIO, chip =>
                {
                    for (int i = 0; i < fans.Length; i++)
                        chip.Set(SensorType.Fan, $"Fan #{i + 1}", ReadLong(fans[i]));
                }));
            }
            // With no fans found the motherboard group is empty, whereas LibreHardwareMonitor
            // lists a motherboard whenever the group is enabled.
            if (chips.Count == 0) return new List<IHardware>();
            var name = ReadText("/sys/class/dmi/id/board_name") ?? "Motherboard";
            return [new Hardware(name, HardwareType.Motherboard, board => { foreach (var chip in board.SubHardware) chip.Update(); }) { SubHardware = chips.ToArray() }];
        }

        /// <summary>
        /// One hardware per block device mounted from /dev, named after the device.
        /// </summary>
        public static List<IHardware> Storage()
        {
            var drives = new List<IHardware>();
            var seen = new HashSet<string>();
            foreach (var line in File.ReadLines("/proc/mounts"))
            {
                var parts = line.Split(' ');
                if (!parts[0].StartsWith("/dev/") || !seen.Add(parts[0])) continue;
                string mountPoint = parts[1];
                // Named after the device file, such as sda1, with one hardware per mounted
                // partition; LibreHardwareMonitor names storage after the drive's model.
                drives.Add(new Hardware(Path.GetFileName(parts[0]), HardwareType.Storage, drive =>
                {
                    try
                    {
                        var info = new DriveInfo(mountPoint);
                        drive.Set(SensorType.Load, "Used Space", 100f * (info.TotalSize - info.AvailableFreeSpace) / info.TotalSize);
                    }
                    catch (Exception)
                    {
                        drive.Set(SensorType.Load, "Used Space", null);
                    }
                }));
            }
            return drives;
        }

        /// <summary>
        /// One hardware per interface (loopback aside) with its speeds in bytes per second between
        /// updates.
        /// </summary>
        public static List<IHardware> Network()
        {
            var adapters = new List<IHardware>();
            foreach (var name in ReadNetDev().Keys.Where(n => n != "lo"))
            {
                (long Rx, long Tx, DateTime Time)? last = null;
                adapters.Add(new Hardware(name, HardwareType.Network, adapter =>
                {
                    var now = DateTime.UtcNow;
                    if (TooSoon(last?.Time, now) || !ReadNetDev().TryGetValue(name, out var bytes)) return;
                    if (last is var (rx, tx, time))
                    {
                        double seconds = (now - time).TotalSeconds;
                        adapter.Set(SensorType.Throughput, "Upload Speed", (float)(Math.Max(0, bytes.Tx - tx) / seconds));
                        adapter.Set(SensorType.Throughput, "Download Speed", (float)(Math.Max(0, bytes.Rx - rx) / seconds));
                    }
                    last = (bytes.Rx, bytes.Tx, now);
                }));
            }
            return adapters;
        }

        private static Dictionary<string, (long Rx, long Tx)> ReadNetDev()
        {
            var result = new Dictionary<string, (long Rx, long Tx)>();
            foreach (var line in File.ReadLines("/proc/net/dev").Skip(2))
            {
                var halves = line.Split(':', 2);
                var fields = halves[1].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                result[halves[0].Trim()] = (long.Parse(fields[0]), long.Parse(fields[8]));
            }
            return result;
        }
    }
}
