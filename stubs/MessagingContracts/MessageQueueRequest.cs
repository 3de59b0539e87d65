// Stand-in for the maker's messaging contract (Evritra.Modern.CoreTypes.Contracts.Messaging.v2.Commands):
// a request to queue a message for an app, with its text substitutions.
namespace Evritra.Modern.CoreTypes.Contracts.Messaging.v2.Commands
{
    public class Substitution
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public class MessageQueueRequest
    {
        public string Id { get; set; }
        public string FileLocation { get; set; }
        public string AssociatedApp { get; set; }
        public string RequestingComponent { get; set; }
        public Substitution[] Resources { get; set; }
    }
}
