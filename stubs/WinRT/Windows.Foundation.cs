// Stand-in for the WinRT namespace Windows.Foundation (net48 has no WinRT projection here): the
// typed event handler delegate.
namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}
