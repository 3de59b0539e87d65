// Stand-in for the WinRT namespace Windows.Media.Capture, imported by 020's Mep with no member
// used: one empty marker class.
namespace Windows.Media.Capture
{
    internal static class NamespaceMarker
    {
    }
}
