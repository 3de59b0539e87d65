/*
 * Gives access to stored message preferences by forwarding each call to the MessagePreferenceTable
 * instance obtained at construction. The constructor gets that instance and calls CreateTable
 * before any other method can run. Every public method returns the table's result unchanged, and
 * queries and removals filter either by app id or by preference type.
 */
using System.Collections.Generic;
using GenericMessagingPlugin.Services.Repositories.SQLite;
using Evritra.Modern.Utilities.Services.Logging;
namespace GenericMessagingPlugin.Services.Repositories.Preference
{
    public class MessagePreferenceRepository : IMessagePreferenceAgent
    {
        private MessagePreferenceTable _messagePreferenceTable;

        public MessagePreferenceRepository() 
        {
            // The forwarding methods use _messagePreferenceTable without a null check, so the
            // table must be set up here.
            Initialize();
        }

        //Initialize sqlite table & create it if not exist.
        private void Initialize()
        {
            _messagePreferenceTable = MessagePreferenceTable.GetInstance(); 
            _messagePreferenceTable.CreateTable();
            
            Logger.Log(Logger.LogSeverity.Info, $"{nameof(MessagePreferenceRepository)} : Message preference has sucessfully initialized.");
        }

        public bool AddToPreference(PreferenceItem item) => _messagePreferenceTable.AddToPreference(item);

        public IEnumerable<PreferenceItem> GetAllPreferences() => _messagePreferenceTable.GetAllPreferences();

        /// <summary>
        /// Selects preferences for one app id; GetPreferencesByType filters on the preference type
        /// instead.
        /// </summary>
        public IEnumerable<PreferenceItem> GetPreferencesByApp(string appID) => _messagePreferenceTable.GetPreferencesByApp(appID);

        public IEnumerable<PreferenceItem> GetPreferencesByType(string type) => _messagePreferenceTable.GetPreferencesByType(type);

        /// <summary>
        /// Removes all preferences for one app id, while RemoveFromPreferenceByType removes them by
        /// type; what the returned value means is decided by the table.
        /// </summary>
        public bool RemoveFromPreferenceByApp(string appID) => _messagePreferenceTable.RemoveFromPreferenceByApp(appID);

        public bool RemoveFromPreferenceByType(string type) => _messagePreferenceTable.RemoveFromPreferenceByType(type);
    }
}
