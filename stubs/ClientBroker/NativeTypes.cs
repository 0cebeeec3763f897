// Stand-in for the native client broker, which is not part of this project: its three types that
// NotificationBaseWrapper points at, as plain structs with no members.
namespace Evritra.Udc.ClientBroker
{
    public struct INotificationBase
    {
    }

    public struct Notification
    {
    }

    public struct Result
    {
    }
}
