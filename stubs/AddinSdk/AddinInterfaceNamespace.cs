// The SDK namespace GarneVel.AddinInterface, imported by 020's MeetContract with no member used:
// one empty marker class.
namespace GarneVel.AddinInterface
{
    public static class AddinInterfaceNamespace
    {
    }
}
