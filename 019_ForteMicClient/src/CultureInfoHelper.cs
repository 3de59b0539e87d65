using System.Globalization;

namespace FMUI
{
    /// <summary>
    /// The culture the microphone-effect labels are shown in: the user's UI culture.
    /// </summary>
    public static class CultureInfoHelper
    {
        public static CultureInfo GetCurrentCulture()
        {
            return CultureInfo.CurrentUICulture;
        }
    }
}
