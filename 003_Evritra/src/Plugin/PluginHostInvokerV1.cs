/*
 * Calls the host's Send, SendToTarget and LogMessage methods by name through reflection, so the
 * plugin needs no compile-time reference to the host type. A null host, or a host lacking one of
 * these methods, makes that call do nothing and return null.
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
			// GetMethod with a name alone throws AmbiguousMatchException if the host overloads
			// that name.
			_sendMethod = pluginHostType?.GetMethod("Send");
			_sendToTargetMethod = pluginHostType?.GetMethod("SendToTarget");
			_logMessageMethod = pluginHostType?.GetMethod("LogMessage");
		}

		public void LogMessage(int logSeverity, string msg)
		{
			object[] parameters = { logSeverity, msg };
			_logMessageMethod?.Invoke(_pluginHost, parameters);
		}

		public string Send(string command, string data)
		{
			var parameterObj = new object[] { command, data };
			return (string)_sendMethod?.Invoke(_pluginHost, parameterObj);
		}

		public string SendToTarget(string send_command, string send_data, string targetId, string targetName)
		{
			var parameterObj = new object[] { send_command, send_data, targetId, targetName };
			return (string)_sendToTargetMethod?.Invoke(_pluginHost, parameterObj);
		}
	}
}
