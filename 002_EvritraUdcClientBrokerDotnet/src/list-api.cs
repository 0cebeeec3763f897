/*
 * Defines plain data carriers for a client broker: connection details, notifications, error
 * information, message context and results. Each parameterless constructor fills its string fields
 * with empty strings instead of null. NotificationBaseWrapper holds an unmanaged notification
 * pointer and static callback slots, and releases the pointer through ReleaseInstance when
 * disposed. Its delegates come in pairs: internal ones take raw native pointers, while public ones
 * take the managed Notification and Result classes.
 */
using System;

namespace Evritra.Udc.ClientBroker.Dotnet
{
    public class ConnectionDetails
    {
        public string name;
        public ConnectionMethod method;
        public ExtensionType type;
        public Elevation elevation;
        public string extensionId;
        public string extensionName;
        public string extensionVersion;
        public string sdkVersion;
        public string sdkLanguage;

        /// <summary>
        /// Defaults are method AFUnix, type App, elevation User, and an empty string for every text
        /// field.
        /// </summary>
        public ConnectionDetails()
        {
            name = "";
            method = ConnectionMethod.AFUnix;
            type = ExtensionType.App;
            elevation = Elevation.User;
            extensionId = "";
            extensionName = "";
            extensionVersion = "";
            sdkVersion = "";
            sdkLanguage = "";
        }
    }

    public class Notification
    {
        public string command;
        public string data;
        public string targetId;
        public string targetName;

        public Notification(string command, string data, string targetId, string targetName)
        {
            this.command = command;
            this.data = data;
            this.targetId = targetId;
            this.targetName = targetName;
        }

        /// <summary>
        /// For notifications without a target, targetId and targetName are set to empty strings
        /// rather than left null.
        /// </summary>
        public Notification(string command, string data)
        {
            this.command = command;
            this.data = data;
            targetId = "";
            targetName = "";
        }

        public Notification()
        {
            command = "";
            data = "";
            targetId = "";
            targetName = "";
        }
    }

    public class ErrorInformation
    {
        public int errorCode;
        public string errorSource;
        public string errorMessage;

        public ErrorInformation(int code, string src, string msg)
        {
            errorCode = code;
            errorSource = src;
            errorMessage = msg;
        }

        public ErrorInformation()
        {
            errorSource = "";
            errorMessage = "";
            errorCode = 0;
        }
    }

    public class MessageContext
    {
        public string originType;
        public string extensionId;
        public string extensionName;
        public string extensionType;
        public string elevationType;

        /// <summary>
        /// The parameter order differs from the field order: elevationType comes before
        /// extensionType, so positional callers must follow this signature.
        /// </summary>
        public MessageContext(string originType, string elevationType, string extensionType, string extensionId, string extensionName)
        {
            this.originType = originType;
            this.elevationType = elevationType;
            this.extensionType = extensionType;
            this.extensionId = extensionId;
            this.extensionName = extensionName;
        }

        public MessageContext()
        {
            originType = "";
            elevationType = "";
            extensionType = "";
            extensionId = "";
            extensionName = "";
        }
    }

    public class Result
    {
        public bool isSuccess;
        public Message cppCliMessage;

        /// <summary>
        /// isSuccess stays false, so a new Result reads as a failure until it is set; cppCliMessage
        /// is allocated so it is not null after construction.
        /// </summary>
        public Result()
        {
            cppCliMessage = new Message();
        }
    }

    public partial class NotificationBaseWrapper : IDisposable
    {
        /// <summary>
        /// Each wrapper owns one native pointer, which Dispose frees through ReleaseInstance.
        /// </summary>
        private unsafe INotificationBase* notificationInstance;
        /// <summary>
        /// These callback fields are static, so every wrapper instance shares them, and assigning
        /// one through any instance changes it for all.
        /// </summary>
        public static InternalNotificationCallback internalCallback;
        public static NotificationCallback _callback;
        public static bool _callbackSet;
        public static InternalNotificationCallbackResult internalCallbackResult;
        public static NotificationResultCallback _callbackResult;
        public static bool _callbackSetResult;

        protected virtual void Dispose(bool disposing)
        {
            // Release happens only on the disposing path; with false, nothing is freed.
            if (disposing)
            {
                ReleaseInstance();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Called after the release so no finalization pass repeats the cleanup.
            GC.SuppressFinalize(this);
        }

        public unsafe delegate void InternalNotificationCallback(global::Evritra.Udc.ClientBroker.Notification* item);

        /// <summary>
        /// Receives the native result and notification pointers and returns a native result
        /// pointer.
        /// </summary>
        public unsafe delegate global::Evritra.Udc.ClientBroker.Result* InternalNotificationCallbackResult(global::Evritra.Udc.ClientBroker.Result* result, global::Evritra.Udc.ClientBroker.Notification* item);

        public delegate void NotificationCallback(Notification item);

        /// <summary>
        /// The managed counterpart returns the managed Result.
        /// </summary>
        public delegate Result NotificationResultCallback(Notification item);
    }
}
