/*
 * Declares the plugin contract: start, answer a string notification, and stop.
 */
namespace Evritra.Plugin
{
    public interface IPluginV1
    {
        void Init();
        string OnNotification(string command, string data);
        void Stop();
    }
}
