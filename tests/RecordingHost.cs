using System.Collections.Generic;

namespace PluginTests
{
    /// <summary>
    /// A host object as the client service hands it to a plug-in: it records each call that the
    /// plug-in makes by reflection.
    /// </summary>
    public class RecordingHost
    {
        public readonly List<string> Logs = new List<string>();
        public readonly List<string> Sent = new List<string>();

        public void LogMessage(int severity, string msg)
        {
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
            return "";
        }
    }
}
