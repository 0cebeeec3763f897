/*
 * Turns action templates into Windows toast notifications and handles clicks on their buttons.
 * ShowToast builds a toast only for Dialog templates and encodes each button's matching
 * interaction as a pipe-delimited argument. It also records every launchApp target in a
 * case-insensitive set. When a toast is activated, OnLaunchedOrActivated decodes that argument and
 * starts an application only if a toast built earlier offered it; dismissView is only logged. The
 * set is the state shared between building and activation, so both sides go through one lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Web;
using Evritra.Plugin;
using Microsoft.Toolkit.Uwp.Notifications;

namespace Evritra.MessagingPlugin
{
	internal class DisplayNotification
	{
		private readonly PluginHostInvokerV1 _host;
		/// <summary>
		/// Allow-list of applications offered by built toasts; entries are only ever added, and
		/// lookups ignore case, so "App.exe" matches "app.exe".
		/// </summary>
		private readonly HashSet<string> _launchableApplications = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		private readonly object _launchableApplicationsLock = new object();

		public DisplayNotification(PluginHostInvokerV1 host)
		{
			_host = host;
			// Subscribing to the static event keeps this instance reachable for the life of the
			// process, and every toast activation reaches this handler.
			ToastNotificationManagerCompat.OnActivated += OnLaunchedOrActivated;
		}

		public void ShowToast(ActionTemplate template)
		{
			if (template == null)
			{
				_host.LogMessage((int)LogSeverity.Error, "Received null template");
				return;
			}


			if (template.ActionType == "Dialog")
			{
				_host.LogMessage((int)LogSeverity.Debug, "Received toast for :" + template.Id);
				BuildToastFromTemplate(template).Show();
			}
		}


		private ToastContentBuilder BuildToastFromTemplate(ActionTemplate template)
		{
			var duration = GetToastDuration(template.ActionData.Duration);

			var toast = new ToastContentBuilder()
				.SetToastDuration(duration)
				.AddText(template.ActionData.Title)
				.AddText(GetUiText(template.ActionData));

			AddButtons(template.ActionData, toast);
			return toast;
		}
		private ToastDuration GetToastDuration(string duration)
		{
			// Only the exact lowercase string "long" gives a long toast; "Long", empty or null all
			// fall back to short.
			if (duration == "long")
			{
				return ToastDuration.Long;
			}
			return ToastDuration.Short;
		}

		private string GetUiText(ActionData actionData)
		{
			if (actionData == null)
			{
				_host.LogMessage((int)LogSeverity.Error, "Received null actionData");
				return "";
			}

			// Yields the Title of the first textView element, or null when there is none.
			return actionData.UiElements.Where(ui => ui.Type == "textView").Select(ui => ui.Title).FirstOrDefault();
		}

		private void AddButtons(ActionData actionData, ToastContentBuilder toast)
		{
			foreach (var uiElement in actionData.UiElements)
			{
				var action = "";
				var application = "";
				var param = "";
				if (uiElement.Type == "button")
				{
					// The first interaction whose UiElementId matches wins; a button with no match
					// keeps an empty action, application and param.
					foreach (var intr in actionData.Interactions)
					{
						if (intr.UiElementId == uiElement.Id)
						{
							action = intr.Action;
							application = intr.Application;
							param = intr.Param;
							break;

						}
					}
					if (action == "launchApp" && !string.IsNullOrEmpty(application))
					{
						lock (_launchableApplicationsLock)
						{
							_launchableApplications.Add(application);
						}
					}

					// Example: button b1 linked to launchApp for app.exe with no param gives
					// "id=b1|action=launchApp|application=app.exe|param=".
					var actionString = "id=" + uiElement.Id +
					  "|action=" + action +
					  "|application=" + application +
					  "|param=" + param;

					toast.AddButton(new ToastButton().SetContent(uiElement.Title).AddArgument(actionString));

				}
			}
		}

		private void OnLaunchedOrActivated(ToastNotificationActivatedEventArgsCompat e)
		{
			var argument = HttpUtility.UrlDecode(e.Argument);
			_host.LogMessage((int)LogSeverity.Debug, "OnLaunchedOrActivated for " + argument);
			Dictionary<string, string> queryParameters = SplitArguments(argument);
			string action;
			// A missing key leaves action null, which matches neither branch, so the activation is
			// ignored.
			queryParameters.TryGetValue("action", out action);
			if (action == "launchApp")
			{
				string application;
				queryParameters.TryGetValue("application", out application);
				// Only applications registered by AddButtons can be started, which limits
				// Process.Start to targets that some built toast offered.
				if (!IsLaunchableApplication(application))
				{
					_host.LogMessage((int)LogSeverity.Error, "Application not offered by any displayed notification");
					return;
				}
				Process.Start(application);
			}
			else if (action == "dismissView")
			{
				_host.LogMessage((int)LogSeverity.Debug, "Notification dismissed");
			}
		}

		private bool IsLaunchableApplication(string application)
		{
			if (string.IsNullOrEmpty(application))
			{
				return false;
			}
			lock (_launchableApplicationsLock)
			{
				return _launchableApplications.Contains(application);
			}
		}

		private static Dictionary<string, string> SplitArguments(string args)
		{
			// Example: "id=b1|action=dismissView|param=" gives id, action and an empty param.
			// Segments without "=" are dropped, a value keeps only the text up to its next "=",
			// and a repeated key makes ToDictionary throw.
			Dictionary<string, string> queryParameters = (args ?? "")
				.Split('|')
				.Select(pair => pair.Split('='))
				.Where(pair => pair.Length > 1)
				.ToDictionary(pair => pair[0], pair => pair[1]);
			return queryParameters;
		}
	}
}
