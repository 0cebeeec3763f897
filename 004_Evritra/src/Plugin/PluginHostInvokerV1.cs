/*
 * Wraps an untyped host object and calls its Send, SendToTarget and LogMessage methods by
 * reflection, looking each one up by name once in the constructor. When the host is null or lacks
 * a method, the matching call does nothing, and Send or SendToTarget returns null.
 */
namespace Evritra.Plugin
{
    using System;

    internal class PluginHostInvokerV1
    {
        private readonly object _pluginHost;
        private readonly System.Reflection.MethodInfo _sendMethod;
        private readonly System.Reflection.MethodInfo _logMessageMethod;
        private readonly System.Reflection.MethodInfo _sendToTargetMethod;

        public PluginHostInvokerV1(object pluginHost)
        {
            _pluginHost = pluginHost;
            // The null-conditional chain leaves every MethodInfo null for a null host instead of
            // throwing.
            Type type = _pluginHost?.GetType();
            _sendMethod = type?.GetMethod("Send");
            _sendToTargetMethod = type?.GetMethod("SendToTarget");
            _logMessageMethod = type?.GetMethod("LogMessage");
        }

        /// <summary>
        /// <see cref="LogSeverity"/>
        /// </summary>
        /// <param name="logSeverity"><seealso cref="LogSeverity"/></param>
        public void LogMessage(int logSeverity, string msg)
        {
            object[] logParams = { logSeverity, msg };
            _logMessageMethod?.Invoke(_pluginHost, logParams);
        }

        public string Send(string command, string data)
        {
            string[] paramsArray = { command, data };
            // MethodInfo.Invoke reports a failure inside the host method to the caller as a
            // TargetInvocationException.
            return (string)_sendMethod?.Invoke(_pluginHost, paramsArray);
        }

        public string SendToTarget(string send_command, string send_data, string targetId, string targetName)
        {
            string[] paramsArray = { send_command, send_data, targetId, targetName };
            return (string)_sendToTargetMethod?.Invoke(_pluginHost, paramsArray);
        }
    }
}
