// Stand-in for the WinRT property set Windows.Foundation.Collections.ValueSet (string keys, boxed values).
using System.Collections.Generic;

namespace Windows.Foundation.Collections
{
    public sealed class ValueSet : Dictionary<string, object>
    {
    }
}
