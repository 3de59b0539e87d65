// Stand-in for the add-in SDK namespace Evritra.VantageService.Utilities.Result, which 017 imports
// but of which it calls no member. A namespace exists for a referencing project only through a
// public type in it, so it holds one empty marker class.
namespace Evritra.VantageService.Utilities.Result
{
    public static class ResultNamespace
    {
    }
}
