/*
 * Calls a host object's Send, SendToTarget and LogMessage by reflection, so plugins need no
 * compile-time reference to the host type; each method is looked up by name once in the
 * constructor and invoked later with the caller's arguments.
 */
using System.Reflection;

namespace Evritra.Plugin
{
    internal class PluginHostInvokerV1
    {
        private readonly object _pluginHost;
        private readonly MethodInfo _sendMethod;
        private readonly MethodInfo _logMessageMethod;
        private readonly MethodInfo _sendToTargetMethod;

        public PluginHostInvokerV1(object pluginHost)
        {
            _pluginHost = pluginHost;

            var pluginHostType = _pluginHost?.GetType();

            // A null host or a missing method leaves the field null, and GetMethod throws if the
            // host has several overloads with that name.
            _sendMethod = pluginHostType?.GetMethod("Send");   
            _sendToTargetMethod = pluginHostType?.GetMethod("SendToTarget");
            _logMessageMethod = pluginHostType?.GetMethod("LogMessage");

        }

        public void LogMessage(int logSeverity, string msg)
        {
            var parameters = new object[] { logSeverity, msg };

            _logMessageMethod?.Invoke(_pluginHost, parameters);
        }

        public string Send(string command, string data)
        {
             
            var parameters = new string[] { command, data };
            

            // If Send was not found, the null-conditional call yields null, and the cast returns
            // that null to the caller.
            return (string)_sendMethod?.Invoke(_pluginHost, parameters);

           
        }
        
        public string SendToTarget(string send_command, string send_data, string targetId, string targetName)
        {
            var parameters = new string[] { send_command, send_data, targetId, targetName };

            return (string)_sendToTargetMethod?.Invoke(_pluginHost, parameters);
        }
    }
}
