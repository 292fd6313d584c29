/*
 * Chooses how to run from the first argument. With "--service" it builds a generic host that runs
 * as a Windows service and resolves the worker and its helpers from singleton registrations.
 * Otherwise it builds the same worker by hand, using a HardwareData whose items are all created
 * and set to show, and runs it until Ctrl+C. Both paths start the worker with StartAsync and end
 * it with StopAsync. In console mode the worker also gets a callback that cancels the shared
 * token, so the worker can end the wait loop itself.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using N90.Service.Models;
using N90.Shared;
using N90.Shared.Services;

namespace N90.Service
{
    internal class Program
    {
        private static HardwareReader hardwareReader;
        private static HidSender hidSender;
        private static HardwareData hardwareData;
        private static HardwareDisplayService hardwareDisplayService;
        private static TemperatureUnitService temperatureUnitService;
        private static LanguageService languageService;

        // 每隔多少毫秒发送新数据
        private const int UPDATE_INTERVAL = 2000;

        /// <summary>
        /// Only an exact "--service" as the first argument selects the host, so "--Service", or
        /// "--service" in a later position, falls through to console mode.
        /// </summary>
        static async Task Main(string[] args)
        {
            Logger.LogInfo("BELVILIX N70 Service starting...");
            
            // Check if running as Windows Service or Console App
            if (args.Length > 0 && args[0] == "--service")
            {
                Logger.LogInfo("Running as Windows Service");
                // Running as Windows Service
                await CreateHostBuilder(args).Build().RunAsync();
            }
            else
            {
                Logger.LogInfo("Running as Console Application (development mode)");
                // Running as console app for development
                await RunAsConsole();
            }
            
            Logger.LogInfo("BELVILIX N70 Service shutdown complete");
        }

        /// <summary>
        /// Every helper is registered as a singleton, so the worker and any other consumer resolved
        /// from this container share one HidSender and one HardwareData for the life of the host.
        /// </summary>
        static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .UseWindowsService(options =>
                {
                    options.ServiceName = "BELVILIX N70 Service";
                })
                .ConfigureServices((hostContext, services) =>
                {
                    // Add the main worker service
                    services.AddHostedService<N90ServiceWorker>();
                    
                    // Add shared services
                    services.AddSingleton<HardwareReader>();
                    // HidSender needs a factory because its constructor takes the two ids;
                    // RunAsConsole passes the same two values, so a change here has to be repeated
                    // there.
                    services.AddSingleton<HidSender>(provider => new HidSender(0x5131, 0x2007));
                    services.AddSingleton<HardwareDisplayService>();
                    services.AddSingleton<TemperatureUnitService>();
                    services.AddSingleton<LanguageService>();
                    // The container builds HardwareData through its constructor alone, because
                    // InitHardwareData runs only on the console path.
                    services.AddSingleton<HardwareData>();
                });

        /// <summary>
        /// InitHardwareData has to run before the worker is constructed, since the worker receives
        /// the static hardwareData field and would otherwise be given null.
        /// </summary>
        private static async Task RunAsConsole()
        {
            Console.WriteLine("BELVILIX N70 Service starting in console mode...");
            Console.WriteLine("Press Ctrl+C to stop the service.");
            
            Logger.LogInfo("Console mode initialization started");
            
            InitHardwareData();

            // This one source is shared by the Ctrl+C handler, the worker's callback and the wait
            // loop below, so any of the first two ends the loop.
            var cancellationTokenSource = new CancellationTokenSource();

            // 创建并启动主循环
            var worker = new N90ServiceWorker(
                new HardwareReader(),
                new HidSender(0x5131, 0x2007),
                new HardwareDisplayService(),
                new TemperatureUnitService(),
                new LanguageService(),
                hardwareData,
                null, // 使用默认日志
                () => cancellationTokenSource.Cancel());

            Console.CancelKeyPress += (sender, e) =>
            {
                // Marking the event as handled keeps the process from exiting at once, so control
                // reaches the finally block and StopAsync still runs.
                e.Cancel = true;
                cancellationTokenSource.Cancel();
            };

            try
            {
                await worker.StartAsync(cancellationTokenSource.Token);
                
                // 等待取消信号
                while (!cancellationTokenSource.Token.IsCancellationRequested)
                {
                    // If cancellation arrives during the delay, it throws
                    // OperationCanceledException, which is caught below; the loop condition
                    // handles cancellation that happens between delays.
                    await Task.Delay(1000, cancellationTokenSource.Token);
                }
            }
            catch (OperationCanceledException)
            {
                // 正常取消
            }
            finally
            {
                // CancellationToken.None is passed because the shared token is already cancelled
                // here, and a cancelled token would tell StopAsync not to wait for a graceful
                // stop.
                await worker.StopAsync(CancellationToken.None);
                Console.WriteLine("BELVILIX N70 Service stopped.");
            }
        }

        /// <summary>
        /// Each call replaces the static field with a fresh HardwareData. Every item must be
        /// created before its show flag is set, because setting the flag on a null item throws.
        /// </summary>
        private static void InitHardwareData()
        {
            hardwareData = new HardwareData();
            hardwareData.Date = new Date();
            hardwareData.Time = new Time();
            hardwareData.Weekday = new Weekday();
            
            hardwareData.CPUTemperature = new CPUTemperature();

            hardwareData.CPUUsage = new CPUUsage();
            hardwareData.CPUPower = new CPUPower();
            hardwareData.CPUFanSpeed = new CPUFanSpeed();
            hardwareData.CPUModel = new CPUModel();
            
            hardwareData.GPUTemperature = new GPUTemperature();
            hardwareData.GPUMemoryUsage = new GPUMemoryUsage();
            hardwareData.GPUPower = new GPUPower();
            hardwareData.GPUModel = new GPUModel();
            
            hardwareData.RAMUsage = new RAMUsage();
            hardwareData.AvailableRAM = new AvailableRAM();
            
            hardwareData.CaseFan1Speed = new CaseFan1Speed();
            hardwareData.CaseFan2Speed = new CaseFan2Speed();
            hardwareData.HDDTemperature = new HDDTemperature();
            hardwareData.HDDUsage = new HDDUsage();
            
            hardwareData.UploadSpeed = new UploadSpeed();
            hardwareData.DownloadSpeed = new DownloadSpeed();
            hardwareData.CustomString = new CustomString();

            hardwareData.Date.show = true;
            hardwareData.Time.show = true;
            hardwareData.Weekday.show = true;
            hardwareData.CPUTemperature.show = true;
            hardwareData.CPUUsage.show = true;
            hardwareData.CPUPower.show = true;
            hardwareData.CPUFanSpeed.show = true;
            hardwareData.CPUModel.show = true;
            hardwareData.GPUTemperature.show = true;
            hardwareData.GPUMemoryUsage.show = true;
            hardwareData.GPUPower.show = true;
            hardwareData.GPUModel.show = true;
            hardwareData.RAMUsage.show = true;
            hardwareData.AvailableRAM.show = true;
            hardwareData.CaseFan1Speed.show = true;
            hardwareData.CaseFan2Speed.show = true;
            hardwareData.HDDTemperature.show = true;
            hardwareData.HDDUsage.show = true;
            hardwareData.UploadSpeed.show = true;
            hardwareData.DownloadSpeed.show = true;
            hardwareData.CustomString.show = true;
        }

        /// <summary>
        /// The language setting is reloaded on every call. Only the exact value "en-US" gives
        /// English names; any other value gives the Chinese ones. The default arm maps values
        /// outside the seven days, for example (DayOfWeek)7, to Monday.
        /// </summary>
        private static string GetWeekdayString(DayOfWeek dayOfWeek)
        {
            var currentLanguage = languageService.LoadLanguageSetting();

            return currentLanguage == "en-US"
                ? dayOfWeek switch
                {
                    DayOfWeek.Monday => "Monday",
                    DayOfWeek.Tuesday => "Tuesday",
                    DayOfWeek.Wednesday => "Wednesday",
                    DayOfWeek.Thursday => "Thursday",
                    DayOfWeek.Friday => "Friday",
                    DayOfWeek.Saturday => "Saturday",
                    DayOfWeek.Sunday => "Sunday",
                    _ => "Monday",
                }
                : dayOfWeek switch
                {
                    DayOfWeek.Monday => "星期一",
                    DayOfWeek.Tuesday => "星期二",
                    DayOfWeek.Wednesday => "星期三",
                    DayOfWeek.Thursday => "星期四",
                    DayOfWeek.Friday => "星期五",
                    DayOfWeek.Saturday => "星期六",
                    DayOfWeek.Sunday => "星期日",
                    _ => "星期一",
                };
        }
    }
}
