// Stand-in for the client service that hosts the plug-ins, which is not part of this project.
// Usage: ClientService.exe <device config policy file> <plug-in DLL>...
// Each line of standard input is "<plug-in class name> <command> [<data>]", which calls that
// plug-in's OnNotification, or "click <argument>", which stands in for a click on a toast button.
// At the end of input every plug-in is stopped.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Evritra.Udc.ClientBroker.Dotnet;
using Microsoft.Toolkit.Uwp.Notifications;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Evritra.ClientService
{
    /// <summary>
    /// The host object handed to each plug-in; its public methods are the ones that the plug-ins'
    /// PluginHostInvokerV1 binds by name.
    /// </summary>
    public class PluginHost
    {
        private readonly string _configPolicy;
        internal readonly Dictionary<string, object> Plugins = new Dictionary<string, object>();

        public PluginHost(string configPolicy)
        {
            _configPolicy = configPolicy;
        }

        public void LogMessage(int severity, string msg)
        {
            Console.WriteLine("[log " + severity + "] " + msg);
        }

        public string Send(string command, string data)
        {
            Console.WriteLine("[send] " + command + " " + data);
            var result = new Result { isSuccess = true };
            if (command == "Get-DeviceConfig")
            {
                result.cppCliMessage.response.data = new JObject { ["configPolicy"] = _configPolicy }.ToString();
            }
            return JsonConvert.SerializeObject(result);
        }

        public string SendToTarget(string command, string data, string targetId, string targetName)
        {
            Console.WriteLine("[send to " + targetName + " " + targetId + "] " + command + " " + data);
            return Plugins.TryGetValue(targetName, out var plugin) ? Notify(plugin, command, data) : "";
        }

        internal static string Notify(object plugin, string command, string data)
        {
            return (string)Call(plugin, "OnNotification", command, data);
        }

        internal static object Call(object plugin, string method, params object[] args)
        {
            return plugin.GetType().GetMethod(method).Invoke(plugin, args);
        }
    }

    internal static class Program
    {
        private static void Main(string[] args)
        {
            var host = new PluginHost(File.ReadAllText(args[0]));
            foreach (var path in args.Skip(1))
            {
                Report(() =>
                {
                    var type = Assembly.LoadFrom(path).GetExportedTypes().First(IsPlugin);
                    var plugin = Activator.CreateInstance(type, (object)host);
                    host.Plugins[type.Name] = plugin;
                    Console.WriteLine("[host] loaded " + type.FullName + ", calling Init");
                    PluginHost.Call(plugin, "Init");
                });
            }

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var parts = line.Split(new[] { ' ' }, 3);
                Report(() =>
                {
                    if (parts[0] == "click")
                    {
                        ToastNotificationManagerCompat.Activate(parts.Length > 1 ? parts[1] : "");
                    }
                    else if (host.Plugins.TryGetValue(parts[0], out var plugin) && parts.Length > 1)
                    {
                        Console.WriteLine("[reply] " + PluginHost.Notify(plugin, parts[1], parts.Length > 2 ? parts[2] : ""));
                    }
                    else
                    {
                        Console.WriteLine("[host] expected '<plug-in class name> <command> [<data>]' or 'click <argument>'");
                    }
                });
            }

            foreach (var entry in host.Plugins)
            {
                Console.WriteLine("[host] stopping " + entry.Key);
                Report(() => PluginHost.Call(entry.Value, "Stop"));
            }
        }

        /// <summary>
        /// A plug-in is the public class with a constructor taking the host object and public Init,
        /// OnNotification and Stop, found by name since a plug-in need not declare IPluginV1.
        /// </summary>
        private static bool IsPlugin(Type type)
        {
            return type.IsClass && type.GetConstructor(new[] { typeof(object) }) != null
                && type.GetMethod("Init") != null && type.GetMethod("OnNotification") != null && type.GetMethod("Stop") != null;
        }

        private static void Report(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Console.WriteLine("[host] error: " + (e.InnerException ?? e).Message);
            }
        }
    }
}
