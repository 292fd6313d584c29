/*
 * Tests the service end to end through the device file. Two tests run N90.Service.dll as a
 * separate dotnet process, once in console mode and once with --service; the others use the
 * in-process RunningService, send pipe messages and wait for the hex reports that should follow. A
 * mark taken before an action stops a wait from matching a report written earlier. One test calls
 * HidSender directly to check the value ceiling and the time parsing.
 */
using System.Diagnostics;
using System.Text.Json;
using N90.Service;
using N90.Shared;
using N90.Shared.Communication;
using N90.Shared.Services;
using Xunit;

namespace N90.Tests
{
    public class ServiceTests
    {
        private static Process StartServiceProcess(DeviceFile device, params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, WorkingDirectory = AppContext.BaseDirectory };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "N90.Service.dll"));
            foreach (var arg in args) start.ArgumentList.Add(arg);
            // Set explicitly, so the child writes to this test's file even if a later DeviceFile
            // has changed the variable in this process.
            start.Environment["N90_HID_DEVICE"] = device.Path;
            // A machine whose own time separator is not ':' (Finnish uses '.').
            start.Environment["LC_ALL"] = "fi_FI.UTF-8";
            return Process.Start(start)!;
        }

        private static HardwareData ReadDataJson() =>
            JsonSerializer.Deserialize<HardwareData>(File.ReadAllText(Path.Combine(RunningService.DataFolder, "data.json")))!;

        [Fact]
        public async Task ConsoleModeWritesReadingsEachSecondAndStopsOnCtrlC()
        {
            RunningService.WriteSettings(_ => { });
            var device = new DeviceFile();
            using var process = StartServiceProcess(device);
            var output = process.StandardOutput.ReadToEndAsync();

            // After the two startup reports, the mark makes the 00-00-01-03 wait match only a
            // report written later, which shows that the service keeps writing after it has
            // started.
            await device.WaitFor("00-00-00-04-");
            await device.WaitFor("00-00-14-");
            int mark = device.Mark();
            await device.WaitFor("00-00-01-03-", mark);
            var data = ReadDataJson();
            Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), data.Date.value);
            Assert.False(string.IsNullOrEmpty(data.CPUModel.value));
            Assert.True(data.RAMUsage.value > 0);

            // kill -INT sends the same SIGINT as Ctrl+C, so the process must stop through its own
            // shutdown path and print the stopping line.
            Process.Start("kill", $"-INT {process.Id}")!.WaitForExit();
            Assert.True(process.WaitForExit(15000));
            Assert.Contains("Service Worker stopping", await output);
        }

        [Fact]
        public void ReadingsKeepHighPowerAtTheCeilingAndAnUnreadableTimeFailsTheCaller()
        {
            var device = new DeviceFile();
            var sender = new HidSender(0x5131, 0x2007);
            var data = new HardwareData();
            data.GPUPower.show = true;
            data.GPUPower.value = 400;
            // The device file was created just above, so this is the only report written. A GPU
            // power of 400 comes out as FF-7F, which read little-endian is 0x7FFF = 32767, the
            // largest signed 16-bit value.
            sender.SendData(data, 0);
            Assert.Equal("00-00-22-02-FF-7F", device.Lines().Single());

            data.Time.show = true;
            data.Time.value = "13.05.09";
            // A time written with dots cannot be parsed, and SendData throws FormatException to
            // its caller.
            Assert.Throws<FormatException>(() => sender.SendData(data, 0));
        }

        [Fact]
        public async Task ServiceModeRunsThroughTheHostAndStopsOnShutdownRequest()
        {
            RunningService.WriteSettings(_ => { });
            var device = new DeviceFile();
            // With --service, the process here stops on a ShutdownServiceRequested message sent
            // over the pipe.
            using var process = StartServiceProcess(device, "--service");
            var output = process.StandardOutput.ReadToEndAsync();
            await device.WaitFor("00-00-00-04-");

            var pipe = new NamedPipeClient("N90_Pipe");
            Assert.True(await pipe.ConnectAsync(5000));
            await pipe.SendMessageAsync(new IpcMessage { Type = MessageType.ShutdownServiceRequested, Data = "" });
            Assert.True(process.WaitForExit(15000));
            Assert.Contains("Service Worker stopping", await output);
        }

        [Fact]
        public async Task SettingsApplyAtStartOnEditAndOnConfigurationChanged()
        {
            await using var service = await RunningService.StartAsync(s => s.DisplaySelectionValue = 0x10);
            await service.Device.WaitFor("00-00-82-01-10");
            // 00-00-10-03 is the temperature unit report: 00 here matches the Celsius that
            // StartAsync saved, and 01 later follows Fahrenheit.
            await service.Device.WaitFor("00-00-10-03-00");

            // Only the file is edited, with no message sent, yet the new selection 0x11 and the
            // red value 7 (91-03-07-00-00) both reach the device.
            RunningService.WriteSettings(s => { s.DisplaySelectionValue = 0x11; s.Lighting.LightColorR = 7; });
            await service.Device.WaitFor("00-00-82-01-11");
            await service.Device.WaitFor("00-00-91-03-07-00-00");

            int mark = service.Device.Mark();
            RunningService.WriteSettings(s => { s.DisplaySelectionValue = 0x11; s.Lighting.LightColorR = 7; s.Fahrenheit = true; });
            // This time the file change is followed by ConfigurationChanged, and the mark keeps
            // the earlier 10-03-00 from matching.
            await service.Send(MessageType.ConfigurationChanged, "");
            await service.Device.WaitFor("00-00-10-03-01", mark);
        }

        [Fact]
        public async Task CustomTextReachesTheDeviceAtOnceInSixtyByteSegments()
        {
            await using var service = await RunningService.StartAsync();
            int mark = service.Device.Mark();
            await service.Send(MessageType.CustomStringChanged, new string('a', 70));

            // 70 letters split into 60 and 10. The first report, 70-3C, carries 0x3C = 60 bytes,
            // so it has 4 + 60 = 64 hex fields. The second has 01 as its second byte and carries
            // 0x0A = 10 bytes of 0x61, the letter a.
            var first = await service.Device.WaitFor("00-00-70-3C-", mark);
            Assert.Equal(64, first.Split('-').Length);
            Assert.Equal("00-01-70-0A-" + string.Join("-", Enumerable.Repeat("61", 10)), await service.Device.WaitFor("00-01-70-", mark));
        }

        [Fact]
        public async Task LightingMessagesAreClampedNormalisedAndSentOnlyWhenChanged()
        {
            await using var service = await RunningService.StartAsync();
            await service.Device.WaitFor("00-00-91-03-00-00-00");

            await service.Send(MessageType.BrightnessChanged, "150");
            await service.Send(MessageType.LightColorChanged, "1, 2, 3");
            await service.Send(MessageType.LightEffectChanged, "12");
            int mark = service.Device.Mark();
            // Brightness 150 arrives clamped to 100 (0x64), the colour text with spaces is read as
            // 1,2,3, and effect 12 goes out as 0x0C.
            await service.Device.WaitFor("00-00-81-01-64", mark);
            await service.Device.WaitFor("00-00-91-03-01-02-03", mark);
            await service.Device.WaitFor("00-00-92-01-0C", mark);

            await service.Send(MessageType.LightEffectChanged, "200");
            // Effect 200 goes out as 00, while 255 goes through as FF.
            await service.Device.WaitFor("00-00-92-01-00", mark);
            await service.Send(MessageType.LightEffectChanged, "255");
            await service.Device.WaitFor("00-00-92-01-FF", mark);

            mark = service.Device.Mark();
            // 1,2,3 repeats the current colour, 9,9,9,9 has four parts and bright is not a number,
            // so no 91 or 81 report may follow. Two more 00-00-00-04 reports are awaited first, to
            // give the worker time to act on all three messages.
            await service.Send(MessageType.LightColorChanged, "1,2,3");
            await service.Send(MessageType.LightColorChanged, "9,9,9,9");
            await service.Send(MessageType.BrightnessChanged, "bright");
            await service.Device.WaitFor("00-00-00-04-", mark);
            await service.Device.WaitFor("00-00-00-04-", service.Device.Mark());
            Assert.Empty(service.Device.Since(mark, "00-00-91-"));
            Assert.Empty(service.Device.Since(mark, "00-00-81-"));
        }

        [Fact]
        public async Task DisplaySelectionIsMaskedAndFallsBackForHiddenOrUnknownItems()
        {
            await using var service = await RunningService.StartAsync();
            int mark = service.Device.Mark();
            await service.Send(MessageType.DisplaySelectionChanged, "272");
            // 272 is 0x110, and only the low byte 0x10 reaches the device.
            await service.Device.WaitFor("00-00-82-01-10", mark);

            service.Data.CPUTemperature.show = false;
            // Hiding the CPU temperature reading in the shared HardwareData turns selection 0x10
            // into FF.
            await service.Device.WaitFor("00-00-82-01-FF", mark);

            mark = service.Device.Mark();
            await service.Send(MessageType.DisplayPreferencesChanged, "");
            await service.Device.WaitFor("00-00-82-01-10", mark);

            await service.Send(MessageType.DisplaySelectionChanged, "21");
            // 21 is 0x15 and falls back to FF. The older mark still works here because no FF
            // report has been written since it was taken.
            await service.Device.WaitFor("00-00-82-01-FF", mark);
        }

        [Fact]
        public async Task TemperatureUnitAndLanguageMessagesChangeWhatTheDeviceGets()
        {
            await using var service = await RunningService.StartAsync();
            new TemperatureUnitService { UseFahrenheit = true }.SaveTemperatureUnitSetting();
            new LanguageService().SetLanguage(Language.en_US);
            int mark = service.Device.Mark();
            await service.Send(MessageType.TemperatureUnitChanged, "");
            await service.Send(MessageType.LanguageChanged, "");

            await service.Device.WaitFor("00-00-10-03-01", mark);
            await service.Device.WaitFor("00-00-00-04-", service.Device.Mark());
            // After LanguageChanged with en_US saved, data.json holds the English DayOfWeek name.
            // The extra 00-00-00-04 report gives the worker a cycle to write the file again.
            Assert.Equal(DateTime.Now.DayOfWeek.ToString(), ReadDataJson().Weekday.value);
            // The saved language is set back to the zh_CN that StartAsync uses.
            new LanguageService().SetLanguage(Language.zh_CN);
        }

        [Fact]
        public async Task ClientsGetDataUpdatedAndOpenRgbStatusReportsAsModesSwitch()
        {
            await using var service = await RunningService.StartAsync();
            var dataUpdated = new TaskCompletionSource<IpcMessage>();
            var reports = new List<OpenRgbStatusMessage>();
            service.Pipe.MessageReceived += m =>
            {
                if (m.Type == MessageType.DataUpdated) dataUpdated.TrySetResult(m);
                // The pipe event can run on another thread, so the list is only touched under its
                // lock, here and in WaitForReport.
                if (m.Type == MessageType.OpenRgbStatusReport) lock (reports) reports.Add(JsonSerializer.Deserialize<OpenRgbStatusMessage>(m.Data)!);
            };
            Assert.Contains("data.json", (await dataUpdated.Task.WaitAsync(TimeSpan.FromSeconds(15))).Data);

            await service.Send(MessageType.OpenRgbStatusQuery, "");
            var report = await WaitForReport(reports, r => !r.IsConnected);
            Assert.True(report.DisableEmbeddedOpenRgb);

            await service.Send(MessageType.DisableEmbeddedOpenRgbChanged, "false");
            // Once embedded OpenRGB is enabled again, the service connects in embedded mode, so
            // the connected report is not external.
            report = await WaitForReport(reports, r => r.IsConnected);
            Assert.False(report.IsExternalMode);
            Assert.False(report.DisableEmbeddedOpenRgb);
        }

        private static async Task<OpenRgbStatusMessage> WaitForReport(List<OpenRgbStatusMessage> reports, Func<OpenRgbStatusMessage, bool> match)
        {
            for (int waited = 0; waited < 15000; waited += 100)
            {
                lock (reports)
                {
                    // Takes the newest matching report, polling every 100 ms for up to 15 s.
                    var found = reports.LastOrDefault(match);
                    if (found != null) return found;
                }
                await Task.Delay(100);
            }
            throw new Xunit.Sdk.XunitException("No such OpenRGB status report");
        }

        [Fact]
        public async Task SyncModeSendsTheColourOfTheUsersOpenRgb()
        {
            var external = OpenRgbStandIn.Start(6742);
            try
            {
                OpenRgbStandIn.SetColor(6742, 9, 8, 7);
                await using var service = await RunningService.StartAsync();
                // The user's OpenRGB already holds 9,8,7 when the service starts. Light mode 1
                // from the settings shows as 90-01-01, and switching to 0 makes the worker send
                // OpenRGB's colour as 91-03-09-08-07.
                await service.Device.WaitFor("00-00-90-01-01");
                await service.Send(MessageType.LightModeChanged, "0");
                await service.Device.WaitFor("00-00-90-01-00");
                await service.Device.WaitFor("00-00-91-03-09-08-07");
            }
            finally
            {
                OpenRgbStandIn.Stop(external);
            }
        }

        [Fact]
        public async Task ADeviceFoundAgainAfterAFailedWriteGetsOneFullReplay()
        {
            await using var service = await RunningService.StartAsync();
            await service.Device.WaitFor("00-00-91-03-");

            // A directory at the file's path makes every write fail for 2.5 s. The file that
            // appears afterwards holds only reports written since then. The replay must bring the
            // selection, text, 80-01 and colour reports again, and a single 82 report after two
            // more data cycles shows the replay ran once.
            File.Delete(service.Device.Path);
            Directory.CreateDirectory(service.Device.Path);
            await Task.Delay(2500);
            Directory.Delete(service.Device.Path);

            await service.Device.WaitFor("00-00-82-01-FF");
            await service.Device.WaitFor("00-00-70-00");
            await service.Device.WaitFor("00-00-80-01-00");
            await service.Device.WaitFor("00-00-91-03-00-00-00");
            await service.Device.WaitFor("00-00-00-04-", service.Device.Mark());
            await service.Device.WaitFor("00-00-00-04-", service.Device.Mark());
            Assert.Single(service.Device.Since(0, "00-00-82-"));
        }
    }
}
