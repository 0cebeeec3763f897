/*
 * Keeps the parsed digest and looks up templates by message id. Init must succeed before lookups
 * can return anything; otherwise every lookup logs and returns null.
 */
using System;
using Evritra.Plugin;
using Newtonsoft.Json.Linq;

namespace Evritra.MessagingPlugin
{
	internal class MessageDigestReader
	{
		private PluginHostInvokerV1 _host;
		private MessageDigestRootObject _rootObject;

		public MessageDigestReader(PluginHostInvokerV1 host)
		{
			_host = host;
		}
		public void Init(string manifestFile)
		{
			try
			{
				// On failure the exception is logged and _rootObject keeps its previous value,
				// which is null before any successful load.
				_rootObject = MessageDigestRootObject.Deserialize(manifestFile);
			}
			catch (Exception ex)
			{
				_host.LogMessage((int)LogSeverity.Error, "Exception thrown in json parse " + ex.Message);
			}
		}

		public static string GetMessageId(string messagePayload)
		{
			try
			{
				JObject parsedMessage = JObject.Parse(messagePayload);
				return (string)parsedMessage["message_id"];
			}
			catch (Newtonsoft.Json.JsonReaderException ex)
			{
				return ex.Message;
			}
		}

		public ActionTemplate GetActionTemplateForId(string id)
		{
			try
			{
				// Linear search, so with duplicate ids the first template wins. A null _rootObject
				// throws here and is caught below.
				foreach (var elem in _rootObject.ActionTemplates)
				{
					if (elem.Id == id)
					{
						return elem;
					}
				}
			}
			catch (Exception ex)
			{
				_host.LogMessage((int)LogSeverity.Error, "Exception thrown in json deserialize " + ex.Message);
			}

			_host.LogMessage((int)LogSeverity.Debug, "Id not found in digest");
			return null;
		}
	}
}
