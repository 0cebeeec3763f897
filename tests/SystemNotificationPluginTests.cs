/*
 * Tests the system notification plug-in's time-based trigger with policies built by Policy. With
 * oobeproximity "true" the trigger sends its command to the named target after the one-second
 * delay. A "false" value or a policy that cannot be parsed sends nothing at all. Around each test
 * the fixture changes a machine-wide registry value.
 */
using System;
using System.Threading;
using Evritra.SystemNotificationPlugin;
using Microsoft.Win32;
using Xunit;

namespace PluginTests
{
    /// <summary>
    /// Sets AuditBoot in Mono's registry, so that the first run is now, and puts it back after each
    /// test.
    /// </summary>
    public class SystemNotificationPluginTests : IDisposable
    {
        /// <summary>
        /// This holds the value from before the test, or null if there was none, so that Dispose
        /// deletes the value rather than leaving it behind.
        /// </summary>
        private readonly object _auditBoot;

        public SystemNotificationPluginTests()
        {
            using (var status = SetupStatusKey())
            {
                _auditBoot = status.GetValue("AuditBoot");
                status.SetValue("AuditBoot", 1);
            }
        }

        public void Dispose()
        {
            using (var status = SetupStatusKey())
            {
                if (_auditBoot == null)
                {
                    status.DeleteValue("AuditBoot");
                }
                else
                {
                    status.SetValue("AuditBoot", _auditBoot);
                }
            }
        }

        [Fact]
        public void TimeBasedTriggerSendsItsCommandToTheTargetAfterTheDelayAndStopLogs()
        {
            var host = new RecordingHost { ConfigPolicy = Policy("true") };
            var plugin = new SystemNotificationPlugin(host);

            plugin.Init();
            // Init sends exactly these two requests in this order; the second is answered with the
            // host's ConfigPolicy.
            Assert.Equal(new[] { "Get-UdcStatus dummy-data", "Get-DeviceConfig dummy-data" }, host.Sent);
            // The targeted send comes only after the delay, so the test waits for the plug-in to
            // log the reply "shown" from RecordingHost.
            RecordingHost.WaitFor(() => host.Logged("4 Response from TargetId: messaging-plugin response: shown"));
            Assert.Equal(new[] { "showmessage {\"message_id\":\"welcome\"} messaging-plugin MessagingPlugin" }, host.SentToTarget);

            plugin.Stop();
            Assert.True(host.Logged("4 Stop message received by SystemNotificationPlugin"));
        }

        [Fact]
        public void NothingIsSentWhenOobeProximityIsNotTrueOrThePolicyCannotBeRead()
        {
            var notTrue = new RecordingHost { ConfigPolicy = Policy("false") };
            var unreadable = new RecordingHost { ConfigPolicy = "{ \"udc_config\": " };

            new SystemNotificationPlugin(notTrue).Init();
            new SystemNotificationPlugin(unreadable).Init();

            // Both plug-ins run at the same time, and the test waits until each has logged why it
            // armed no trigger.
            RecordingHost.WaitFor(() => notTrue.Logged("4  Oobe value false") && unreadable.Logged("1 GetTimeBasedTrigger:: Trigger not found"));
            Assert.Contains(unreadable.Logs, log => log.StartsWith("1 ConfigParseToJson::exception thrown while parsing"));
            // Past the policy's delay, so a trigger armed by mistake would have been sent.
            Thread.Sleep(1500);
            Assert.Empty(notTrue.SentToTarget);
            Assert.Empty(unreadable.SentToTarget);
        }

        private static string Policy(string oobeProximity)
        {
            // The policy has one time-based trigger with an ISO 8601 delay of PT1S, which is one
            // second, and an action that names the target and the showmessage command; only
            // oobeproximity varies between tests.
            return "{\"udc_config\": {\"config_policy\": {\"app_settings\": [{\"application_id\": \"7465B7C2-BECF-4079-B110-05862C08067B\", " +
                "\"settings\": {\"triggers\": [{\"trigger_type\": \"timebased\", " +
                "\"trigger_param\": {\"oobeproximity\": \"" + oobeProximity + "\", \"delay\": \"PT1S\"}, " +
                "\"trigger_action\": {\"cmd_param\": {\"targetId\": \"messaging-plugin\", \"targetName\": \"MessagingPlugin\", " +
                "\"command\": \"showmessage\", \"data\": {\"message_id\": \"welcome\"}}}}]}}]}}}";
        }

        private static RegistryKey SetupStatusKey()
        {
            // Opens the 64-bit view of HKLM\SYSTEM\Setup\Status and creates the key if it is
            // absent, which needs write access to the machine registry.
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).CreateSubKey(@"SYSTEM\Setup\Status");
        }
    }
}
