/*
 * Runs the service worker in-process for tests. DeviceFile points N90_HID_DEVICE at a new temp
 * file whose lines are the reports written; tests find the reports through its mark and wait
 * helpers. StartAsync first saves Celsius, zh_CN and the settings file, then builds and starts the
 * worker and connects its own pipe client. It returns only after the first 00-00-82-01 report
 * appears, and disposal stops the worker and deletes the settings file.
 */
using System.Text.Json;
using N90.Service;
using N90.Service.Models;
using N90.Shared;
using N90.Shared.Communication;
using N90.Shared.Services;
using Xunit;

namespace N90.Tests
{
    /// <summary>
    /// The file that plays the N90 device (N90_HID_DEVICE): its lines are the reports written.
    /// </summary>
    internal sealed class DeviceFile
    {
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"n90-device-{Guid.NewGuid():N}.txt");

        public DeviceFile()
        {
            File.WriteAllText(Path, "");
            // The variable is process-wide, so the last DeviceFile created is the one seen by any
            // code that reads it afterwards.
            Environment.SetEnvironmentVariable("N90_HID_DEVICE", Path);
        }

        public string[] Lines() => File.Exists(Path) ? File.ReadAllLines(Path) : Array.Empty<string>();

        /// <summary>
        /// A mark is a line count: WaitFor and Since skip every line that existed when the mark was
        /// taken.
        /// </summary>
        public int Mark() => Lines().Length;

        /// <summary>
        /// Waits for a report that starts with the prefix after the mark, and returns it.
        /// </summary>
        public async Task<string> WaitFor(string prefix, int after = 0, int timeoutMs = 15000)
        {
            for (int waited = 0; waited < timeoutMs; waited += 100)
            {
                // The file is read again on every 100 ms poll. The match is a prefix of the whole
                // line, so 00-00-82-01-10 matches a report whose first data byte is 10.
                var line = Lines().Skip(after).FirstOrDefault(l => l.StartsWith(prefix));
                if (line != null) return line;
                await Task.Delay(100);
            }
            throw new Xunit.Sdk.XunitException($"No report {prefix} after line {after}; last: {string.Join(" | ", Lines().TakeLast(5))}");
        }

        public string[] Since(int mark, string prefix) => Lines().Skip(mark).Where(l => l.StartsWith(prefix)).ToArray();
    }

    /// <summary>
    /// The worker joined as Program's console mode joins it, against the device file, with its own
    /// pipe client.
    /// </summary>
    internal sealed class RunningService : IAsyncDisposable
    {
        public static readonly string DataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BELVILIX", "N70");

        public DeviceFile Device { get; } = new DeviceFile();
        public HardwareData Data { get; } = new HardwareData();
        public N90ServiceWorker Worker { get; }
        public NamedPipeClient Pipe { get; } = new NamedPipeClient("N90_Pipe");
        public CancellationTokenSource Shutdown { get; } = new();

        private RunningService()
        {
            Worker = new N90ServiceWorker(new HardwareReader(), new HidSender(0x5131, 0x2007), new HardwareDisplayService(),
                new TemperatureUnitService(), new LanguageService(), Data, null, () => Shutdown.Cancel());
        }

        public static void WriteSettings(Action<ServiceAppSettings> change)
        {
            // Every settings file starts with embedded OpenRGB disabled and light mode 1, and the
            // change runs afterwards, so a test can override either.
            var settings = new ServiceAppSettings { DisableEmbeddedOpenRgb = true };
            settings.Lighting.LightMode = 1;
            change(settings);
            File.WriteAllText(ServiceAppSettings.GetSettingsPath(),
                JsonSerializer.Serialize(settings, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase }));
        }

        public static async Task<RunningService> StartAsync(Action<ServiceAppSettings>? settings = null)
        {
            var temperatureUnit = new TemperatureUnitService { UseFahrenheit = false };
            temperatureUnit.SaveTemperatureUnitSetting();
            new LanguageService().SetLanguage(Language.zh_CN);
            WriteSettings(settings ?? (_ => { }));
            var service = new RunningService();
            await service.Worker.StartAsync(service.Shutdown.Token);
            Assert.True(await service.Pipe.ConnectAsync(5000));
            // Tests send their messages only after this first selection report has been written.
            await service.Device.WaitFor("00-00-82-01-");
            return service;
        }

        public Task Send(MessageType type, string data) => Pipe.SendMessageAsync(new IpcMessage { Type = type, Data = data });

        public async ValueTask DisposeAsync()
        {
            await Worker.StopAsync(CancellationToken.None);
            // Deleting the settings file makes the next start write its own file from the defaults
            // above.
            File.Delete(ServiceAppSettings.GetSettingsPath());
        }
    }
}
