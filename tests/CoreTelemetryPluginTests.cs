/*
 * Runs the core telemetry plug-in through Init, one notification and Stop against a RecordingHost,
 * checking that Init sends exactly one status request, the notification gets an empty reply and
 * Stop logs once.
 */
using Evritra.CoreTelemetryPlugin;
using Xunit;

namespace PluginTests
{
    public class CoreTelemetryPluginTests
    {
        [Fact]
        public void InitAsksForUdcStatusNotificationsGetEmptyAndStopLogsAtDebug()
        {
            var host = new RecordingHost();
            var plugin = new CoreTelemetryPlugin(host);

            plugin.Init();
            Assert.Equal(new[] { "Get-UdcStatus 1234" }, host.Sent);
            Assert.Equal("", plugin.OnNotification("showmessage", "{}"));

            plugin.Stop();
            Assert.Equal(new[] { "4 Stop message received by CoreTelemetryPlugin" }, host.Logs);
        }
    }
}
