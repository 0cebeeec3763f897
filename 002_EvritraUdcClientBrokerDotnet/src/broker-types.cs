namespace Evritra.Udc.ClientBroker.Dotnet
{
    public enum ConnectionMethod
    {
        AFUnix
    }

    public enum ExtensionType
    {
        App
    }

    public enum Elevation
    {
        User
    }

    public class Message
    {
        public Notification response;

        public Message()
        {
            response = new Notification();
        }
    }

    public partial class NotificationBaseWrapper
    {
        /// <summary>
        /// The native side owns the instance; the wrapper only lets go of its pointer, so a second
        /// Dispose does nothing.
        /// </summary>
        private unsafe void ReleaseInstance()
        {
            notificationInstance = null;
        }
    }
}
