/*
 * Tests the client's HardwareDataManager against one in-process worker that every test in the
 * class shares through an xunit class fixture. The fixture starts the service and then polls until
 * the singleton manager reports a pipe connection. Each test drives the manager and checks the
 * effect in the device file or through the manager's events. Handlers are removed in finally, so
 * the shared singleton keeps no handler from an earlier test.
 */
using N90.Client.Services;
using N90.Shared;
using N90.Shared.Communication;
using Xunit;

namespace N90.Tests
{
    /// <summary>
    /// One service for the client's link: HardwareDataManager is a singleton that connects once.
    /// </summary>
    public sealed class ClientLinkFixture : IAsyncLifetime
    {
        internal RunningService Service { get; private set; } = null!;
        public HardwareDataManager Manager => HardwareDataManager.Instance;

        public async Task InitializeAsync()
        {
            Service = await RunningService.StartAsync();
            // Nothing here asks the manager to connect, so the loop only waits for that: at most
            // 100 polls of 100 ms. The assert after it fails the fixture, and so every test in the
            // class, if no connection came.
            for (int waited = 0; waited < 10000 && !Manager.IsServiceConnected; waited += 100) await Task.Delay(100);
            Assert.True(Manager.IsServiceConnected);
        }

        public async Task DisposeAsync() => await Service.DisposeAsync();
    }

    public class ClientLinkTests : IClassFixture<ClientLinkFixture>
    {
        private readonly ClientLinkFixture link;

        public ClientLinkTests(ClientLinkFixture link) => this.link = link;

        [Fact]
        public async Task CustomTextFromTheClientReachesTheDevice()
        {
            int mark = link.Service.Device.Mark();
            await link.Manager.SendCustomStringUpdate("hello");
            // The expected report is 00-00-70-05 followed by the ASCII bytes of hello (68 65 6C 6C
            // 6F), so 05 is the text length. The mark skips reports that were written before the
            // send.
            await link.Service.Device.WaitFor("00-00-70-05-68-65-6C-6C-6F", mark);
        }

        [Fact]
        public async Task StatusQueryRaisesOpenRgbStatusUpdated()
        {
            var updated = new TaskCompletionSource<OpenRgbStatusMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
            Action<OpenRgbStatusMessage> handler = s => updated.TrySetResult(s);
            link.Manager.OpenRgbStatusUpdated += handler;
            try
            {
                await link.Manager.RequestOpenRgbStatusAsync();
                var status = await updated.Task.WaitAsync(TimeSpan.FromSeconds(15));
                Assert.True(status.DisableEmbeddedOpenRgb);
                Assert.False(status.IsConnected);
            }
            finally
            {
                link.Manager.OpenRgbStatusUpdated -= handler;
            }
        }

        [Fact]
        public async Task DataUpdatedMakesTheClientPublishDataJsonsReadings()
        {
            var updated = new TaskCompletionSource<HardwareData>(TaskCreationOptions.RunContinuationsAsynchronously);
            string? firstTime = null;
            Action<HardwareData> handler = d =>
            {
                // The first event fixes the time seen. Only an event with a different time
                // completes the task, so the asserts run on a reading taken after the handler was
                // added.
                firstTime ??= d.Time.value;
                if (d.Time.value != firstTime) updated.TrySetResult(d);
            };
            link.Manager.HardwareDataUpdated += handler;
            try
            {
                var data = await updated.Task.WaitAsync(TimeSpan.FromSeconds(15));
                Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), data.Date.value);
                Assert.False(string.IsNullOrEmpty(data.CPUModel.value));
                Assert.True(data.RAMUsage.value > 0);
            }
            finally
            {
                link.Manager.HardwareDataUpdated -= handler;
            }
        }
    }
}
