/*
 * Lifecycle contract for plugins, plus the numeric log levels sent to the host.
 */
namespace Evritra.Plugin
{
	public interface IPluginV1
	{
		void Init();
		string OnNotification(string command, string data);
		void Stop();
	}

	public enum LogSeverity
	{
		Off = 0,
		Error = 1,
		Warning = 2,
		Info = 3,
		Debug = 4
	}
}
