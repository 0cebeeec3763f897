/*
 * Schedules a one-time command from the device configuration policy. Init asks the host for the
 * device config, and ConfigPolicyParser takes the app_settings array out of its nested JSON. A
 * background task then finds this plugin's own entry by its GUID. If that entry's timebased
 * trigger has oobeproximity true, its delay is added to a first-run date taken from the registry
 * or a profile folder, and a System.Timers.Timer waits until then. When the timer fires, the
 * trigger's command and serialized data go to the configured target through the host, and Stop
 * cancels the watcher and disposes the timer under a shared lock.
 */
namespace Evritra.SystemNotificationPlugin
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using Plugin;
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Threading;
    using System.Timers;
    using System.Xml;

    /// <summary>
    /// Mirrors one element of app_settings. Json.NET fills it by the JsonProperty names, and
    /// GetTriggersForId builds it only for the entry that matches.
    /// </summary>
    public class AppSetting
    {
        [JsonProperty("application_id")]
        public string ApplicationId { get; set; }

        [JsonProperty("settings")]
        public Settings Settings { get; set; }
    }

    public class Settings
    {
        [JsonProperty("triggers")]
        public List<Trigger> Triggers { get; set; }
    }

    public class Trigger
    {
        [JsonProperty("trigger_type")]
        public string TriggerType { get; set; }

        [JsonProperty("trigger_param")]
        public TriggerParam TriggerParam { get; set; }

        [JsonProperty("trigger_action")]
        public TriggerAction TriggerAction { get; set; }
    }

    /// <summary>
    /// Every parameter stays a string: isOobeSet parses Oobeproximity with bool.TryParse, and
    /// GetDelayInMiliseconds parses Delay as an xs:duration.
    /// </summary>
    public class TriggerParam
    {
        [JsonProperty("oobeproximity")]
        public string Oobeproximity { get; set; }

        [JsonProperty("delay")]
        public string Delay { get; set; }

        [JsonProperty("dataset_id")]
        public string DatasetId { get; set; }

        [JsonProperty("dbType")]
        public string DbType { get; set; }

        [JsonProperty("attribute")]
        public string Attribute { get; set; }

        [JsonProperty("operator")]
        public string Operator { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }
    }

    public class TriggerAction
    {
        [JsonProperty("cmd")]
        public string Cmd { get; set; }

        [JsonProperty("cmd_type")]
        public string CmdType { get; set; }

        [JsonProperty("cmd_param")]
        public CmdParam CmdParam { get; set; }
    }

    public class CmdParam
    {
        [JsonProperty("targetId")]
        public string TargetId { get; set; }

        [JsonProperty("targetName")]
        public string TargetName { get; set; }

        [JsonProperty("command")]
        public string Command { get; set; }

        [JsonProperty("data")]
        public Data Data { get; set; }
    }

    /// <summary>
    /// Only message_id is carried, so SerializeData yields a one-key object such as
    /// {"message_id":"m1"}.
    /// </summary>
    public class Data
    {
        [JsonProperty("message_id")]
        public string MessageId { get; set; }
    }

    /// <summary>
    /// Holds the raw app_settings array from the last successful parse and a per-application cache
    /// of deserialized entries. A lookup that finds nothing logs an error and returns null.
    /// </summary>
    internal class ConfigPolicyParser
    {
        private JArray _appSettings;
        private readonly PluginHostInvokerV1 _pluginHost;

        /// <summary>
        /// Filled lazily by GetTriggersForId and never cleared, so a later ConfigParseToJson does
        /// not replace entries that are already cached.
        /// </summary>
        private Dictionary<string, AppSetting> _appSettingsDict = new Dictionary<string, AppSetting>();
        public ConfigPolicyParser(PluginHostInvokerV1 pluginHost)
        {
            _pluginHost = pluginHost;
        }

        /// <summary>
        /// The policy is JSON nested inside strings. The host reply deserializes to a Result whose
        /// cppCliMessage.response.data is JSON text. Its configPolicy value is JSON text again, and
        /// that text holds udc_config.config_policy.app_settings. A missing level or bad text is
        /// caught and logged, and _appSettings keeps its old value, which is null before the first
        /// success.
        /// </summary>
        public void ConfigParseToJson(string configPolicy)
        {
            try
            {
                var result = JsonConvert.DeserializeObject<Evritra.Udc.ClientBroker.Dotnet.Result>(configPolicy);
                var jObj = JObject.Parse(result.cppCliMessage.response.data);
                var configPolicyValue = jObj["configPolicy"].Value<string>();
                var jObjConfigPolicy = JObject.Parse(configPolicyValue);
                _appSettings = jObjConfigPolicy["udc_config"]["config_policy"]["app_settings"].ToObject<JArray>();
            }
            catch (Exception e)
            {
                _pluginHost.LogMessage((int)LogSeverity.Error, MethodBase.GetCurrentMethod().Name + "::exception thrown while parsing  : " + e.Message);
            }
        }

        /// <summary>
        /// Returns the first trigger whose trigger_type is exactly "timebased", compared
        /// case-sensitively. A null or empty list, or no match, logs an error and yields null.
        /// </summary>
        public Trigger GetTimeBasedTrigger(List<Trigger> triggers)
        {
            if (triggers != null && triggers.Count > 0)
            {
                foreach (Trigger trigger in triggers)
                {
                    if (trigger.TriggerType == "timebased")
                    {
                        return trigger;
                    }
                }
            }
            _pluginHost.LogMessage((int)LogSeverity.Error, MethodBase.GetCurrentMethod().Name + ":: Trigger not found");
            return null;
        }

        /// <summary>
        /// When the app id is missing, GetTriggersForId logs a miss and then the list overload logs
        /// another, so one lookup gives two error lines.
        /// </summary>
        public Trigger GetTimeBasedTrigger(string appId)
        {
            return GetTimeBasedTrigger(GetTriggersForId(appId));
        }


        /// <summary>
        /// Null data gives an empty string rather than JSON null, and HandleTimer passes that
        /// string on to SendToTarget.
        /// </summary>
        public string SerializeData(Data data)
        {
            if (data != null)
            {
                return JsonConvert.SerializeObject(data);
            }
            _pluginHost.LogMessage((int)LogSeverity.Error, MethodBase.GetCurrentMethod().Name + ":: unable to serialize data");
            return "";

        }

        /// <summary>
        /// Checks the cache first. Otherwise it scans app_settings in order and deserializes only
        /// the first element whose application_id equals appId, caching it under that id. With no
        /// parsed policy or no match, it logs and returns null.
        /// </summary>
        public List<Trigger> GetTriggersForId(string appId)
        {
            _pluginHost.LogMessage((int)LogSeverity.Debug, "GetTriggersForId : " + appId);
            if (_appSettings != null)
            {

                if (_appSettingsDict.TryGetValue(appId, out AppSetting value))
                {
                    return value.Settings.Triggers;
                }
                //search for the application id , once we have it , return the triggers
                foreach (JToken jtoken in _appSettings)
                {

                    JObject appSettingJson = (JObject)jtoken;
                    // ToString on a string token gives its bare text, so this is an exact,
                    // case-sensitive match.
                    if (appSettingJson["application_id"].ToString() == appId)
                    {
                        var appSetting = JsonConvert.DeserializeObject<AppSetting>(appSettingJson.ToString());
                        _appSettingsDict[appId] = appSetting;
                        return appSetting.Settings.Triggers;
                    }
                }
            }

            _pluginHost.LogMessage((int)LogSeverity.Error, MethodBase.GetCurrentMethod().Name + ":: appId not found");

            return null;
        }

        public string GetOobeForId(string appId)
        {
            // Null when the app has no timebased trigger or no trigger_param.
            return GetTimeBasedTrigger(GetTriggersForId(appId))?.TriggerParam?.Oobeproximity;

        }
    }

    /// <summary>
    /// Wraps the host object once for reflection calls and shares that wrapper with its
    /// ConfigPolicyParser, so both log through the same host.
    /// </summary>
    public class SystemNotificationPlugin : IPluginV1
    {
        /// <summary>
        /// Passed as the appId that selects this plugin's own app_settings entry.
        /// </summary>
        private readonly string SYSTEM_PLUGIN_GUID = "7465B7C2-BECF-4079-B110-05862C08067B";
        private readonly PluginHostInvokerV1 _pluginHost;

        private ConfigPolicyParser _configPolicy;

        /// <summary>
        /// Only Stop cancels it, and it is never replaced, so a watcher started by a later Init
        /// returns at its first token check.
        /// </summary>
        private readonly CancellationTokenSource cts = new CancellationTokenSource();
        private System.Timers.Timer _timer;
        /// <summary>
        /// Guards _timer between setDelay and Stop. setDelay can run on a timer thread when a long
        /// delay is chained, and Stop runs on the caller's thread.
        /// </summary>
        private readonly object _timerLock = new object();

        public SystemNotificationPlugin(object pluginHost)
        {
            _pluginHost = new PluginHostInvokerV1(pluginHost);
            _configPolicy = new ConfigPolicyParser(_pluginHost);
        }

        public void Init()
        {
            // The status reply is discarded. The second reply is the text that ConfigParseToJson
            // unpacks.
            _pluginHost.Send("Get-UdcStatus", "dummy-data");
            var configPolicy = _pluginHost.Send("Get-DeviceConfig", "dummy-data");
            try
            {
                _configPolicy.ConfigParseToJson(configPolicy);
                // The watcher runs off the host's thread so Init returns at once. The task is never
                // awaited, so its exceptions are logged by a continuation.
                System.Threading.Tasks.Task.Run(() => InitiateOOBEWatcher(SYSTEM_PLUGIN_GUID, cts.Token))
                    .ContinueWith(t => _pluginHost.LogMessage((int)LogSeverity.Error, "exception occured in OOBE watcher: " + t.Exception.InnerException.Message),
                        System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
            }
            catch (Exception e)
            {
                _pluginHost.LogMessage((int)LogSeverity.Error, "exception occured while initializing: " + e.Message);
            }
        }

        /// <summary>
        /// Notifications are ignored, and every command gets an empty string back.
        /// </summary>
        public string OnNotification(string command, string data)
        {
            return "";
        }

        /// <summary>
        /// Cancellation is checked before the timer is armed; a timer already armed is disposed.
        /// </summary>
        public void Stop()
        {
            cts.Cancel();
            lock (_timerLock)
            {
                // _timer is still null when no delay was ever armed, for example when
                // oobeproximity is not true.
                _timer?.Dispose();
            }
            _pluginHost.LogMessage((int)LogSeverity.Debug, "Stop message received by SystemNotificationPlugin");
        }

        /// <summary>
        /// Runs on a pool thread. It reads the OOBE flag first, then the first-run date and the
        /// delay, and passes the target time to sendTrigger. The token is checked between these
        /// steps. Each trigger lookup after the first is served from the parser's cache.
        /// </summary>
        private void InitiateOOBEWatcher(string appId, CancellationToken token)
        {
            _pluginHost.LogMessage((int)LogSeverity.Debug, " InitiateOOBEWatcher");
            if (isOobeSet(appId))
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }
                DateTime firstRunDate = GetFirstRunDate();
                _pluginHost.LogMessage((int)LogSeverity.Debug, "First run date :" + firstRunDate.ToString());
                // Example: a first run at 10:00 with delay "PT2H" gives a target of 12:00. A
                // failed date lookup leaves DateTime's default at year 1, so the target lies in
                // the past.
                DateTime expectedTriggerDateTime = firstRunDate.AddMilliseconds(GetDelayInMiliseconds(appId));

                if (token.IsCancellationRequested)
                {
                    return;
                }
                sendTrigger(expectedTriggerDateTime, _configPolicy.GetTimeBasedTrigger(appId));
            }

        }

        /// <summary>
        /// Clamps a past target to zero. Example: a 12:00 target at 11:30 waits 1,800,000 ms, while
        /// a 09:00 target at 11:30 gives 0.
        /// </summary>
        private void sendTrigger(DateTime expectedTriggerTime, Trigger trigger)
        {
            var durationToWait = expectedTriggerTime - DateTime.Now;
            double miliseconds = 0;
            if (durationToWait.TotalMilliseconds > 0)
            {
                miliseconds = durationToWait.TotalMilliseconds;
            }
            setDelay(miliseconds, trigger);
        }


        private bool isOobeSet(string appId)
        {
            string oobe = _configPolicy.GetOobeForId(appId);
            _pluginHost.LogMessage((int)LogSeverity.Debug, " Oobe value " + oobe);
            // bool.TryParse accepts "true" or "false" in any letter case. Null, empty or other
            // text counts as false, and then the watcher does nothing.
            if (bool.TryParse(oobe, out var result))
            {
                return result;
            }
            return false;

        }

        private double GetDelayInMiliseconds(string appId)
        {
            Trigger trigger = _configPolicy.GetTimeBasedTrigger(appId);
            // This runs only after isOobeSet found oobeproximity on this same timebased trigger,
            // so trigger and TriggerParam are present here. Example: "P1D" gives 86,400,000 ms.
            _pluginHost.LogMessage((int)LogSeverity.Debug, " delay in policy :" + trigger.TriggerParam.Delay);
            // XmlConvert throws FormatException for anything that is not an xs:duration. That
            // exception ends the watcher task, and its continuation logs it.
            return XmlConvert.ToTimeSpan(trigger.TriggerParam.Delay).TotalMilliseconds;
        }
        /// <summary>
        /// Replaces any existing timer with a one-shot timer. The swap happens under _timerLock, so
        /// Stop sees either the old timer or the new one.
        /// </summary>
        private void setDelay(double delayInMiliseconds, Trigger trigger)
        {
            _pluginHost.LogMessage((int)LogSeverity.Debug, "waiting for delay : " + delayInMiliseconds.ToString() + " miliseconds");
            try
            {
                lock (_timerLock)
                {
                    if (_timer != null)
                    {
                        // If a timer is already running, stop and dispose it
                        _timer.Stop();
                        _timer.Dispose();
                    }
                    // A delay of exactly zero, which sendTrigger passes whenever the target is not
                    // in the future, arms no timer, so HandleTimer is not called for it.
                    if (delayInMiliseconds != 0)
                    {
                        // System.Timers.Timer rejects intervals above Int32.MaxValue ms, about
                        // 24.8 days, so a longer delay is waited out in parts.
                        double interval = Math.Min(delayInMiliseconds, int.MaxValue);
                        _timer = new System.Timers.Timer(interval);
                        _timer.AutoReset = false;
                        _timer.Elapsed += (object sender, ElapsedEventArgs e) =>
                        {
                            // Example: 30 days is 2,592,000,000 ms. The first timer runs
                            // 2,147,483,647 ms, then setDelay is called again with the remaining
                            // 444,516,353 ms, and that part fits in one timer.
                            if (delayInMiliseconds > interval)
                            {
                                setDelay(delayInMiliseconds - interval, trigger);
                                return;
                            }
                            HandleTimer(trigger);
                        };
                        _timer.Start();
                    }
                }
            }
            catch (Exception e)
            {
                _pluginHost.LogMessage((int)LogSeverity.Error, "Error during setting timer: " + e.Message);
            }
        }

        /// <summary>
        /// Runs on a timer thread and sends the trigger's command, with its data serialized to
        /// JSON, to the named target. A failing host call is logged and leaves response empty, so
        /// the closing debug line still runs.
        /// </summary>
        private void HandleTimer(Trigger trigger)
        {
            _pluginHost.LogMessage((int)LogSeverity.Debug, "invoking command " + trigger.TriggerAction.CmdParam.Command);
            var response = "";

            try
            {
                response = _pluginHost.SendToTarget(
                    trigger.TriggerAction.CmdParam.Command,
                    _configPolicy.SerializeData(trigger.TriggerAction.CmdParam.Data),
                    trigger.TriggerAction.CmdParam.TargetId,
                    trigger.TriggerAction.CmdParam.TargetName);
            }
            catch (Exception invokeException)
            {
                _pluginHost.LogMessage((int)LogSeverity.Error,
                    "Error while sending command to host : " + invokeException.Message);
            }

            _pluginHost.LogMessage((int)LogSeverity.Debug,
                "Response from TargetId: " + trigger.TriggerAction.CmdParam.TargetId + " response: " + response);

        }

        // Info on how this works here: https://superuser.com/questions/1407812/folder-created-date-changes-on-each-boot-up
        private DateTime GetFirstRunDate()
        {
            // This default value, year 1, is returned when the registry or directory lookup
            // throws.
            DateTime firstRunDate = new DateTime();
            try
            {
                // During audit boot the current time is used, so the delay counts from now.
                // Otherwise the creation time of the default profile folder marks the first run.
                if (IsWindowsInAuditBoot())
                {
                    firstRunDate = DateTime.Now;
                }
                else
                {
                    firstRunDate = System.IO.Directory.GetCreationTime(GetDefaultUserDocumentsPath());
                }
            }
            catch (Exception e)
            {
                _pluginHost.LogMessage((int)LogSeverity.Error, "Exception thrown getting the first run date: " + e.Message);
            }

            return firstRunDate;
        }

        /// <summary>
        /// Read the registry value to check If Windows currently imaging OS or first time entering desktop or OOBE
        /// </summary>
        /// <returns></returns>
        private static bool IsWindowsInAuditBoot()
        {
            int auditBoot = 0;

            try
            {

                // The 64-bit view makes a 32-bit process read the same key as a 64-bit one.
                using (Microsoft.Win32.RegistryKey hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
                using (Microsoft.Win32.RegistryKey setupStatus = hklm.OpenSubKey(@"SYSTEM\Setup\Status"))
                {
                    if (setupStatus != null)
                    {
                        // GetValue returns a DWORD as an int, so any nonzero value means audit
                        // boot. Any registry error, including a value of another type, is
                        // swallowed and read as not in audit boot.
                        auditBoot = (int)setupStatus.GetValue("AuditBoot", 0);

                    }
                }
            }
            catch (Exception) { }

            return auditBoot != 0;
        }

        /// <summary>
        /// Get the full path to the default user, but exclude Administrator
        /// </summary>
        /// <returns></returns>
        private static string GetDefaultUserDocumentsPath()
        {
            string profilePath = string.Empty;

            try
            {

                string defaultProfilePath = string.Empty;
                using (Microsoft.Win32.RegistryKey hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
                using (Microsoft.Win32.RegistryKey userProfilePath = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList"))
                {
                    if (userProfilePath != null)
                    {
                        // GetValue expands environment variables in an expandable-string value by
                        // default.
                        defaultProfilePath = userProfilePath.GetValue("Default").ToString();
                    }
                }

                // On 64-bit Windows the Documents subfolder is used, and otherwise the profile
                // folder itself. Any exception leaves the result empty.
                if (Environment.Is64BitOperatingSystem)
                {
                    profilePath = System.IO.Path.Combine(defaultProfilePath, "Documents");
                }
                else
                {
                    profilePath = defaultProfilePath;
                }
            }
            catch (Exception) { }

            return profilePath;
        }
    }
}
