/*
 * Plugin entry class that reaches its host only through a reflection wrapper: on Init it sends one
 * command to the host and ignores the reply, it answers every notification with an empty string,
 * and it logs a debug message on Stop.
 */
using Evritra.Plugin;

namespace Evritra.CoreTelemetryPlugin
{
    public class CoreTelemetryPlugin
    {
        /***********************************************************/
        /************************* Fields **************************/
        /***********************************************************/
        private readonly PluginHostInvokerV1 _pluginHost;

        /***********************************************************/
        /******************** Construction  ************************/
        /***********************************************************/
        public CoreTelemetryPlugin(object pluginHost)
        {
            // The wrapper looks up the host's methods once here, so a null host, or a host without
            // those methods, makes later calls do nothing.
            _pluginHost = new PluginHostInvokerV1(pluginHost);
        }


        /***********************************************************/
        /********************** Public *****************************/
        /***********************************************************/
        public void Init()
        {
            _pluginHost.Send("Get-UdcStatus", "1234");
                      
        }

        public string OnNotification(string command, string data)
        {
            return "";
        }

        public void Stop()
        {
            _pluginHost.LogMessage((int)LogSeverity.Debug, "Stop message received by CoreTelemetryPlugin");
        }
    }
}
