/*
 * Two option enums numbered by declaration order, not by their names: Alert.Seven is 4,
 * Notification.Seven is 3.
 */
namespace BrivoRix.PayloadTypes
{
    public enum Alert
    {
        One,
        Five,
        Ten,
        UntilOnLookerLeaves,
        Seven
    }

    public enum Notification
    {
        One,
        Five,
        Ten,
        Seven
    }
}
