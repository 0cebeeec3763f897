/*
 * Plugin entry point that wires the host bridge, the digest reader and the toast display together.
 * Init loads the English digest from beside the plugin assembly and must run before
 * OnNotification, which resolves a showmessage payload's message_id to a template and shows it as
 * a toast.
 */
using System.IO;
using System.Reflection;
using Evritra.Plugin;

namespace Evritra.MessagingPlugin
{
	public class MessagingPlugin : IPluginV1
	{
		private PluginHostInvokerV1 _pluginHost;
		private MessageDigestReader _messageDigestReader;
		private DisplayNotification _notification;
		private readonly string manifestPath;
		private readonly string SHOWMESSAGE = "showmessage";
		private readonly string EN_MESSAGE_DIGEST = "message_digest.en.json";

		public MessagingPlugin(object pluginHost)
		{
			_pluginHost = new PluginHostInvokerV1(pluginHost);
			_messageDigestReader = new MessageDigestReader(_pluginHost);
			_notification = new DisplayNotification(_pluginHost);

			manifestPath = Path.Combine(

			Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
				EN_MESSAGE_DIGEST);
		}

		public void Init()
		{
			_pluginHost.Send("Get-UdcStatus", "dummy-data");
			// A missing or unreadable digest file throws out of Init; a file with bad JSON is only
			// logged by the reader.
			_messageDigestReader.Init(File.ReadAllText(manifestPath));
		}

		public string OnNotification(string command, string data)
		{
			var responseData = "";
			_pluginHost.LogMessage((int)LogSeverity.Debug, "Received Command:" + command + " Data:" + data);

			// Commands are compared case-sensitively, and any other command returns an empty
			// string.
			if (command == SHOWMESSAGE)
			{
				ActionTemplate template = _messageDigestReader.GetActionTemplateForId(MessageDigestReader.GetMessageId(data));
				if (template != null)
				{
					_notification.ShowToast(template);
					// The reply echoes the whole payload, not just the extracted id.
					responseData = "Notification displayed for id: " + data;
				}
				else
				{
					responseData = "Action template not found for id : " + data;
					_pluginHost.LogMessage((int)LogSeverity.Debug, "Action template not found");
				}
			}

			return responseData;
		}

		public void Stop()
		{
			_pluginHost.LogMessage((int)LogSeverity.Debug, "Stop message received by MessagingPlugin");
		}

	}

}
