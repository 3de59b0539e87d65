/*
 * Stores message preferences for each app and type in a shared SQLite table. PreferenceItem holds
 * an app id, a type and an enabled flag, and the repository passes every add, query and remove
 * straight to the table. Rows can be found or removed either by app id or by type, and the table
 * is created when the repository is constructed.
 */
using GenericMessagingAddin.Services.Repositories.SQLite;
using Evritra.VantageService.Utilities;
using System;

namespace GenericMessagingAddin.Services.Repositories.Preference
{
    /// <summary>
    /// A mutable struct with public fields, so every item handed in or returned is a separate copy.
    /// </summary>
    public struct  PreferenceItem
    {
        public PreferenceItem(string appID, string type, int isEnabled)
        {
            AppID = appID;
            Type = type;
            IsEnabled = isEnabled;
        }

        public string AppID;
        public string Type;
        /// <summary>
        /// The enabled flag is stored as an int, not a bool, and is passed to the table as given.
        /// </summary>
        public int IsEnabled;
    }

    public class MessagePreferenceRepository : IMessagePreferenceAgent
    {
        private MessagePreferenceTable _messagePreferenceTable = null;

        public MessagePreferenceRepository()
        {
            Initialize();
        }

        public bool AddToPreference(PreferenceItem item)
        {
            return _messagePreferenceTable.AddToPreference(item);
        }

        public System.Collections.Generic.IEnumerable<PreferenceItem> GetAllPreferences()
        {
            return _messagePreferenceTable.GetAllPreferences();
        }

        /// <summary>
        /// Matches on app id only; use GetPreferencesByType to select by type instead.
        /// </summary>
        public System.Collections.Generic.IEnumerable<PreferenceItem> GetPreferencesByApp(string appID)
        {
            return _messagePreferenceTable.GetPreferencesByApp(appID);
        }

        public System.Collections.Generic.IEnumerable<PreferenceItem> GetPreferencesByType(string type)
        {
            return _messagePreferenceTable.GetPreferencesByType(type);
        }

        /// <summary>
        /// Removal by app id goes through the table's own app-id query, separately from removal by
        /// type below.
        /// </summary>
        public bool RemoveFromPreferenceByApp(string appID)
        {
            return _messagePreferenceTable.RemoveFromPreferenceByApp(appID);
        }

        public bool RemoveFromPreferenceByType(string type)
        {
            return _messagePreferenceTable.RemoveFromPreferenceByType(type);
        }

        #region Private Methods

        private void Initialize()
        {
            // The table object is shared through GetInstance, and CreateTable runs on each
            // construction, so the table is ready before any public call.
            _messagePreferenceTable = MessagePreferenceTable.GetInstance();
            _messagePreferenceTable.CreateTable();

            LogUtil.Logger.Info("MessagePreferenceRepository : Message preference has sucessfully initialized.");
        }

        #endregion
    }
}
