/*
 * Starts the built client service under mono as its own process with all three plug-in assemblies,
 * writes one line to its standard input and then searches the captured console output for each
 * plug-in's load and Stop lines and for the messaging reply.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace PluginTests
{
    public class HostStartTests
    {
        [Fact]
        public void HostLoadsAndInitsEachPluginAndStopsThemAtTheEndOfInput()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            // GetTempFileName creates an empty file, which is passed as the host's device config
            // policy argument and deleted once the process has exited.
            var policy = Path.GetTempFileName();
            var start = new ProcessStartInfo("mono",
                "ClientService.exe " + policy + " Evritra.CoreTelemetryPlugin.dll Evritra.MessagingPlugin.dll Evritra.SystemNotificationPlugin.dll")
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            string output;
            using (var host = Process.Start(start))
            {
                host.StandardInput.WriteLine("MessagingPlugin showmessage {\"message_id\": \"welcome\"}");
                // Closing standard input ends the host's read loop, which then stops every plug-in
                // and exits; without it ReadToEnd would never return.
                host.StandardInput.Close();
                output = host.StandardOutput.ReadToEnd();
                host.WaitForExit();
            }
            File.Delete(policy);

            foreach (var plugin in new[] { "CoreTelemetryPlugin", "MessagingPlugin", "SystemNotificationPlugin" })
            {
                Assert.Contains("[host] loaded Evritra." + plugin + "." + plugin + ", calling Init", output);
                Assert.Contains("Stop message received by " + plugin, output);
            }
            Assert.Contains("[send] Get-UdcStatus 1234", output);
            Assert.Contains("[reply] Notification displayed for id: {\"message_id\": \"welcome\"}", output);
        }
    }
}
