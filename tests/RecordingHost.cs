/*
 * Gives the plug-in tests a host whose calls can be inspected afterwards: each call appends one
 * formatted line to a list, and WaitFor polls for effects that arrive after a plug-in call
 * returns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Evritra.ClientService;
using Xunit;

namespace PluginTests
{
    /// <summary>
    /// A host object as the client service hands it to a plug-in: it records each call that the
    /// plug-in makes by reflection and answers Send through the client service's own PluginHost.Send.
    /// </summary>
    public class RecordingHost
    {
        public readonly List<string> Logs = new List<string>();
        public readonly List<string> Sent = new List<string>();
        public readonly List<string> SentToTarget = new List<string>();
        public string ConfigPolicy = "";

        public void LogMessage(int severity, string msg)
        {
            // Calls may come from threads other than the test's, so each list is written under a
            // lock on itself, and Logged takes the same lock.
            lock (Logs)
            {
                Logs.Add(severity + " " + msg);
            }
        }

        public string Send(string command, string data)
        {
            lock (Sent)
            {
                Sent.Add(command + " " + data);
            }
            // A new PluginHost is built on every call, so Get-DeviceConfig answers with whatever
            // ConfigPolicy holds at that moment.
            return new PluginHost(ConfigPolicy).Send(command, data);
        }

        public string SendToTarget(string command, string data, string targetId, string targetName)
        {
            lock (SentToTarget)
            {
                SentToTarget.Add(string.Join(" ", command, data, targetId, targetName));
            }
            return "shown";
        }

        public bool Logged(string msg)
        {
            lock (Logs)
            {
                return Logs.Contains(msg);
            }
        }

        public static void WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            // Polls every 50 ms for up to ten seconds, then asserts the condition once more, so a
            // timeout fails the test.
            while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(10))
            {
                Thread.Sleep(50);
            }
            Assert.True(condition());
        }
    }
}
