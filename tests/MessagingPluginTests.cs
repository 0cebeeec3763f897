/*
 * Calls the messaging plug-in directly rather than through the host. Toasts are read back from
 * captured console output, and clicks are raised with ToastNotificationManagerCompat.Activate. The
 * digest file beside the plug-in's assembly is swapped, so that other digests can be tried. The
 * tests cover showing a message, which button clicks may launch an application, and a digest that
 * is not JSON.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Evritra.MessagingPlugin;
using Microsoft.Toolkit.Uwp.Notifications;
using Xunit;

namespace PluginTests
{
    public class MessagingPluginTests
    {
        private const string WelcomeId = "{\"message_id\": \"welcome\"}";
        private static readonly string DigestPath = Path.Combine(
            Path.GetDirectoryName(typeof(MessagingPlugin).Assembly.Location), "message_digest.en.json");

        [Fact]
        public void ShowMessageDisplaysTheDigestsDialogAndAnswersNotFoundForAnythingElse()
        {
            var host = new RecordingHost();
            var plugin = StartPlugin(host, null);

            var toast = ShowWelcome(plugin);
            Assert.Contains("[toast] duration: Long", toast);
            Assert.Contains("[toast] text: Welcome", toast);
            Assert.Contains("[toast] text: Your device is ready. See what it can do.", toast);
            Assert.Contains("[toast] button: Open argument: ", toast);
            Assert.Contains("[toast] button: Not now argument: ", toast);

            // An unknown id and text that is not JSON both get the same not-found reply, which
            // echoes the raw data.
            foreach (var data in new[] { "{\"message_id\": \"unknown\"}", "not json" })
            {
                Assert.Equal("Action template not found for id : " + data, plugin.OnNotification("showmessage", data));
            }
            // Any command other than showmessage gets an empty reply.
            Assert.Equal("", plugin.OnNotification("other", WelcomeId));

            plugin.Stop();
            Assert.True(host.Logged("4 Stop message received by MessagingPlugin"));
        }

        [Fact]
        public void ClickLaunchesOnlyAnApplicationThatAShownToastOfferedAndDismissLogs()
        {
            // A fresh folder holds two shell scripts, each of which creates its own path plus
            // ".ran" when run, so a launch shows up as a file.
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            var offered = WriteScript(dir, "offered");
            var other = WriteScript(dir, "other");
            var host = new RecordingHost();
            // Replacing the digest's "hostname" string with the offered script's path makes that
            // script the application the welcome toast's Open button launches.
            var plugin = StartPlugin(host, File.ReadAllText(DigestPath).Replace("\"hostname\"", "\"" + offered + "\""));
            var toast = ShowWelcome(plugin);

            // This is a hand-built, URL-encoded launch argument for the script that no shown toast
            // offered, so the plug-in must refuse it and log the refusal.
            ToastNotificationManagerCompat.Activate(Uri.EscapeDataString("id=open_button|action=launchApp|application=" + other + "|param="));
            Assert.True(host.Logged("1 Application not offered by any displayed notification"));

            ToastNotificationManagerCompat.Activate(ButtonArgument(toast, "Not now"));
            Assert.True(host.Logged("4 Notification dismissed"));

            // The script runs as its own process, so the test polls for its marker file and only
            // then checks that the other script never ran.
            ToastNotificationManagerCompat.Activate(ButtonArgument(toast, "Open"));
            RecordingHost.WaitFor(() => File.Exists(offered + ".ran"));
            Assert.False(File.Exists(other + ".ran"));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void InitWithADigestThatIsNotJsonLogsTheErrorAndFindsNothing()
        {
            var host = new RecordingHost();
            // This is a truncated digest: Init has to log the parse error rather than throw, and
            // afterwards no id is found.
            var plugin = StartPlugin(host, "{ \"action_templates\": [");

            Assert.Contains(host.Logs, log => log.StartsWith("1 Exception thrown in json parse"));
            Assert.Equal("Action template not found for id : " + WelcomeId, plugin.OnNotification("showmessage", WelcomeId));
        }

        /// <summary>
        /// Creates and starts the plug-in as the host does; a given digest stands beside the
        /// plug-in's assembly while Init reads it, and the shipped one is put back after.
        /// </summary>
        private static MessagingPlugin StartPlugin(RecordingHost host, string digest)
        {
            var plugin = new MessagingPlugin(host);
            var shipped = File.ReadAllText(DigestPath);
            File.WriteAllText(DigestPath, digest ?? shipped);
            try
            {
                plugin.Init();
            }
            finally
            {
                File.WriteAllText(DigestPath, shipped);
            }
            return plugin;
        }

        private static string ShowWelcome(MessagingPlugin plugin)
        {
            // Output is redirected only while OnNotification runs, so the returned text holds just
            // this toast; finally restores the console even if the assertion fails.
            var console = Console.Out;
            var toast = new StringWriter();
            Console.SetOut(toast);
            try
            {
                Assert.Equal("Notification displayed for id: " + WelcomeId, plugin.OnNotification("showmessage", WelcomeId));
            }
            finally
            {
                Console.SetOut(console);
            }
            return toast.ToString();
        }

        private static string ButtonArgument(string toast, string content)
        {
            // Takes the run of non-space characters after the named button's "argument:", which is
            // already URL-encoded as Show wrote it; an unmatched button yields an empty string.
            return Regex.Match(toast, @"\[toast\] button: " + content + " argument: (\\S+)").Groups[1].Value;
        }

        private static string WriteScript(string dir, string name)
        {
            var script = Path.Combine(dir, name);
            // chmod makes the script executable, so these tests need sh and chmod on the machine.
            File.WriteAllText(script, "#!/bin/sh\ntouch '" + script + ".ran'\n");
            System.Diagnostics.Process.Start("chmod", "+x " + script).WaitForExit();
            return script;
        }
    }
}
