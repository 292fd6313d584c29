/*
 * Tests OpenRgbService against the OpenRGB server that OpenRgbStandIn starts, in two modes. In
 * external mode a server is already listening on 6742 and the service follows its colour. In
 * embedded mode the service's own OpenRGB answers on 6743 and is gone once the service is
 * disposed. OpenRGB writes get no reply, so every colour written here is confirmed by polling
 * reads until it shows.
 */
using N90.Shared.Services;
using Xunit;

namespace N90.Tests
{
    public class OpenRgbServiceTests
    {
        private const int ExternalPort = 6742;
        private const int EmbeddedPort = 6743;

        [Fact]
        public async Task ExternalModeFollowsTheColourThatOpenRgbHolds()
        {
            var external = OpenRgbStandIn.Start(ExternalPort);
            using var service = new OpenRgbService();
            try
            {
                OpenRgbStandIn.SetColor(ExternalPort, 12, 34, 56);
                await OpenRgbStandIn.WaitFor(() => OpenRgbStandIn.ReadFirstColor(ExternalPort) == (12, 34, 56));
                Assert.True(await service.InitializeAsync());
                Assert.True(service.IsExternalMode);
                Assert.Equal(LanguageService.GetString("OpenRgbConnectedExternal"), service.CurrentStatusMessage);
                Assert.Equal(((byte)12, (byte)34, (byte)56), await service.GetSyncColorAsync());

                // In external mode the service's own SetColorAsync leaves OpenRGB's colour
                // untouched, so the next read still gives 12,34,56.
                await service.SetColorAsync(1, 2, 3);
                Assert.Equal(((byte)12, (byte)34, (byte)56), OpenRgbStandIn.ReadFirstColor(ExternalPort));
                OpenRgbStandIn.SetColor(ExternalPort, 200, 100, 0);
                await OpenRgbStandIn.WaitFor(() => OpenRgbStandIn.ReadFirstColor(ExternalPort) == (200, 100, 0));
                Assert.Equal(((byte)200, (byte)100, (byte)0), await service.GetSyncColorAsync());
            }
            finally
            {
                OpenRgbStandIn.Stop(external);
            }

            // With the external server stopped, the next colour read leaves the service
            // disconnected and pending an external retry.
            await service.GetSyncColorAsync();
            Assert.False(service.IsConnected);
            Assert.True(service.IsPendingExternalRetry);
        }

        [Fact]
        public async Task EmbeddedModeStartsTheBundledOpenRgbAndSetsItsColour()
        {
            using (var service = new OpenRgbService())
            {
                Assert.True(await service.InitializeAsync());
                Assert.False(service.IsExternalMode);
                Assert.Equal(LanguageService.GetString("OpenRgbConnectedEmbedded"), service.CurrentStatusMessage);

                await service.SetColorAsync(10, 20, 30);
                await OpenRgbStandIn.WaitFor(() => OpenRgbStandIn.ReadFirstColor(EmbeddedPort) == (10, 20, 30));
                Assert.Equal(((byte)10, (byte)20, (byte)30), await service.GetSyncColorAsync());
            }
            // Disposing the service takes the embedded server down, so opening a connection to
            // 6743 throws.
            Assert.ThrowsAny<Exception>(() => OpenRgbStandIn.ReadFirstColor(EmbeddedPort));
        }

        [Fact]
        public async Task DisabledEmbeddedWaitsForTheExternalOpenRgb()
        {
            using var service = new OpenRgbService();
            var raised = 0;
            service.StatusChanged += (_, _, _) => raised++;
            // With embedded OpenRGB disabled and nothing on 6742, the call returns false and
            // raises StatusChanged at least once. TryReconnectAsync then succeeds only once an
            // external server is up.
            Assert.False(await service.SetEmbeddedOpenRgbDisabledAsync(true));
            Assert.False(service.IsConnected);
            Assert.True(service.IsPendingExternalRetry);
            Assert.Equal(LanguageService.GetString("OpenRgbNotConnected"), service.CurrentStatusMessage);
            Assert.True(raised > 0);
            Assert.False(await service.TryReconnectAsync());

            var external = OpenRgbStandIn.Start(ExternalPort);
            try
            {
                Assert.True(await service.TryReconnectAsync());
                Assert.True(service.IsConnected);
                Assert.True(service.IsExternalMode);
                Assert.False(service.IsPendingExternalRetry);
            }
            finally
            {
                OpenRgbStandIn.Stop(external);
            }
        }
    }
}
