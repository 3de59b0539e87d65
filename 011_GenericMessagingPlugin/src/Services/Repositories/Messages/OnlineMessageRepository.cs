/*
 * Declares OnlineMessageRepository, an internal class with no members.
 */
namespace GenericMessagingPlugin.Services.Repositories.Messages
{
    internal class OnlineMessageRepository
    {
    }
}
