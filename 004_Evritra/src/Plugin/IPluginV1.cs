namespace Evritra.Plugin
{
	/// <summary>
	/// Interface definition for plugin. Each plugin should implement this interface.
	/// </summary>
	public interface IPluginV1
	{
		/// <summary>
		/// This is called after constructor. The dll should implement its initialization operation here and not in the constructor.
		/// </summary>
		void Init();

		/// <summary>
		/// OnNotification is called when notification is sent from app or UDC Client Service
		/// You can decide to process the data in either a blocking or background process/thread.
		/// </summary>
		/// <param name="command">Command</param>
		/// <param name="data">Data</param>
		/// <returns>string Success or Failure</returns>
		string OnNotification(string command, string data);

		/// <summary>
		/// Defines what to do when Client Service is shutting down
		/// </summary>
		void Stop();
	}

	/// <summary>
	/// LogSeverity default set to LogSeverity.Off. When user specify severity in the run configuration,
	/// severity with equal or higher ranking specified in the run configuration will be logged.
	/// For example, if LogSeverity.Info is specified, then all messages with LogSeverity.Info,
	/// LogSeverity.Warning, and LogSeverity.Error will be logged.
	/// </summary>
	public enum LogSeverity
	{
		/// <summary>
		/// No logging
		/// </summary>
		Off = 0,
		/// <summary>
		/// Logs all errors
		/// </summary>
		Error,
		/// <summary>
		/// Show all warnings
		/// </summary>
		Warning,
		/// <summary>
		/// Show general information messages
		/// </summary>
		Info,
		/// <summary>
		/// Show all debug messages
		/// </summary>
		Debug
	}
}
