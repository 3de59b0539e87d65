/*
 * A plain mutable value type holding an application ID, a preference type and an integer enabled
 * flag; the constructor sets all three fields.
 */
namespace GenericMessagingPlugin.Services.Repositories.Preference
{
    /// <summary>
    /// Message preference information to datastore
    /// </summary>
    public struct PreferenceItem
    {
        public string AppID;
        public string Type;
        public int IsEnabled;

        public PreferenceItem(string AppID, string Type, int IsEnabled)
        {
            this.AppID = AppID;
            this.Type = Type;
            this.IsEnabled = IsEnabled;
        }
    }
}
