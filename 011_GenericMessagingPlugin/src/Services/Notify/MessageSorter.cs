/*
 * Declares an empty class whose only member is a constructor that does nothing.
 */
namespace GenericMessagingPlugin.Services.Notify
{
    class MessageSorter
    {
        public MessageSorter()
        {
        }
    }
}
