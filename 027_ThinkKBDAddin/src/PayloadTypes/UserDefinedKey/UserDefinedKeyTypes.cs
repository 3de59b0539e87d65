using System.Collections.Generic;

namespace ThinkKBDAddin.PayloadTypes
{
    /// <summary>
    /// The action a user-defined key runs; stored as its number in the type's Action value.
    /// </summary>
    public enum UserDefinedKeyOptionEnum
    {
        INPUT_TEXT,
        OPEN_WEB,
        SEND_KEY_SEQUENCE,
        LAUNCH_APP
    }

    /// <summary>
    /// How a launch-app file was validated; stored as its number in the file's ValidationType
    /// value, where a missing value reads as None.
    /// </summary>
    public enum SecurtityType
    {
        None,
        DigitalSignature,
        TrustedInstaller,
        Others,
        UserConsent,
        UAP
    }

    public enum SelectApplicationMethod
    {
        None,
        ApplicationDialog
    }

    public enum AppType
    {
        Desktop,
        UAP
    }

    /// <summary>
    /// A file or app chosen for a LAUNCH_APP key. FileID is the GUID subkey it is stored under.
    /// </summary>
    public class SelectFileInfo
    {
        public string DisplayName { get; set; }
        public string FileID { get; set; }
        public string FilePath { get; set; }
        public string FullName { get; set; }
        public bool IsApplication { get; set; }
        public AppType Type { get; set; }
        public string VerificationType { get; set; }
        public SelectApplicationMethod SelectApplicationMethod { get; set; }
    }

    public class Setting
    {
        public string key { get; set; }
        public string value { get; set; }
    }

    public class SettingList
    {
        public List<Setting> Items { get; set; } = new List<Setting>();
    }

    /// <summary>
    /// One launch-app file: key is its GUID, value its display name or path, type "0" (file) or
    /// "1" (app).
    /// </summary>
    public class FileSetting
    {
        public string key { get; set; }
        public string value { get; set; }
        public string type { get; set; }
    }

    public class FileList
    {
        public List<FileSetting> Items { get; set; } = new List<FileSetting>();
    }

    public class UDKType
    {
        public List<SettingList> UDKSettingsList { get; set; }
        public List<FileList> UDKFileList { get; set; }
    }

    public class UDKTypeList
    {
        public List<UDKType> Items { get; set; } = new List<UDKType>();
    }

    /// <summary>
    /// The setting keys of the user-defined key payloads.
    /// </summary>
    public sealed class KBDManagerContractConstants
    {
        private static KBDManagerContractConstants _contractConstants;

        public string UserDefinedKeyType { get; } = "UserDefinedKeyType";
        public string UserDefinedKeyActionType { get; } = "UserDefinedKeyActionType";
        public string UserDefinedKeyText { get; } = "UserDefinedKeyText";
        public string UserDefinedKeyWebURL { get; } = "UserDefinedKeyWebURL";
        public string UserDefinedKeyKeySequence { get; } = "UserDefinedKeyKeySequence";

        public static KBDManagerContractConstants Get
        {
            get
            {
                if (_contractConstants == null)
                {
                    _contractConstants = new KBDManagerContractConstants();
                }
                return _contractConstants;
            }
        }
    }
}
