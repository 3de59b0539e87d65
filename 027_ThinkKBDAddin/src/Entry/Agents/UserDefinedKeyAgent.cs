/*
 * Manages user-defined key settings stored under a per-user registry node. Each key type is a
 * subkey named by its type that holds an Action number, a Parameter value and an optional
 * LaunchAppFile subtree with one GUID-named subkey per file or application to launch. Callers
 * reach one shared instance through Instance. Reads go through GetUDKTypeList, which flattens
 * every type subkey into settings and file lists. Writes go through UpdateUDKTypeList, which
 * routes each action to a string parameter, a binary key sequence or a new launch-file entry.
 * Initialize prunes launch entries that no longer belong to a LAUNCH_APP action, and the last
 * added launch file is cached in _launchFilInfo.
 */
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Native;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using ThinkKBDAddin.Entry.Utils;
using ThinkKBDAddin.PayloadTypes;

namespace ThinkKBDAddin.Entry.Agents
{
    internal class UserDefinedKeyAgent
    {
        private readonly string HotKeyPressedEventName = "HotKeyPressed_38B75D20-C133-4368-8860-51AD2F0F9C69";
        /// <summary>
        /// Relative to HKEY_CURRENT_USER; every registry path in this class is built from this
        /// node, with type subkeys directly beneath it.
        /// </summary>
        private readonly string KBDMgrUDKRegistryNode = @"SOFTWARE\\Evritra\\Evritra Settings KBDMgr\\UserDefinedKey";
        private readonly string BaseUtilityRegistryNode = @"SYSTEM\\ControlSet001\\Control\\Class\\{4d36e97d-e325-11ce-bfc1-08002be10318}";

        private readonly string ActionKey = "Action";
        private readonly string ParameterKey = "Parameter";
        private readonly string DisplayNameKey = "DisplayName";
        private readonly string FilePathKey = "FilePath";
        private readonly string ValidationTypeKey = "ValidationType";
        private readonly string FullName = "FullName";
        /// <summary>
        /// Type codes reported for launch entries: "0" marks a plain file and "1" an application,
        /// as chosen in GetFileInfo.
        /// </summary>
        private readonly string FileTypeValue = "0";
        private readonly string AppTypeValue = "1";
        private readonly string LinkFileTypeExt = @".lnk";
        private readonly string DriverVersionKey = "DriverVersion";
        private readonly string DriverDecryptVersionValue = "10.6.5.0";
        private readonly string DriverNameKey = "DriverDesc";
        private readonly string DriverNameValue = "Evritra Fn and function keys";

        /// <summary>
        /// Type subkey names that Initialize walks; the constructor fills it with "0" through "3".
        /// </summary>
        private List<string> udkTypeValues = new List<string>();
        /// <summary>
        /// Set only by InitForAppSelectorDlg, and only after the process-wide dialog setup
        /// succeeds.
        /// </summary>
        private bool _bAppSelectorInit = false;
        private string _actionType;
        private string _currentUDKType;
        /// <summary>
        /// Cache of the last launch file written by UpdateLaunchAppFileSettings (its display name
        /// and GUID id), exposed as UpdatedSelectFileInfo and cleared by ResetLaunchFileInfo.
        /// </summary>
        private SelectFileInfo _launchFilInfo;

        public bool InitializedForAppSelector => _bAppSelectorInit;

        /// <summary>
        /// Writes Action and Parameter directly on the root node rather than on a type subkey. The
        /// type is stored as a DWORD and the value as a string, and false means the write threw.
        /// </summary>
        public bool DefineKey(int type, string value)
        {
            return UpdateUDKRegistry(KBDMgrUDKRegistryNode, type, value);
        }

        /// <summary>
        /// True only if the root node exists and holds an Action value, which is the value
        /// DefineKey writes.
        /// </summary>
        public bool IsUDKDefined()
        {
            return IsRegistryValueAvailable(KBDMgrUDKRegistryNode, ActionKey);
        }
        
        /// <summary>
        /// Prepares this process for the application selector dialog by turning on per-monitor DPI
        /// awareness and visual styles.
        /// </summary>
        public void InitForAppSelectorDlg()
        {
            try
            {
                NativeMethods.SetProcessDpiAwareness(NativeMethods.PROCESS_PER_MONITOR_DPI_AWARE);
                Application.EnableVisualStyles();
                // WinForms rejects this call once any window exists in the process, so a late call
                // lands in the catch and leaves the flag false.
                Application.SetCompatibleTextRenderingDefault(false);
                _bAppSelectorInit = true;
            }
            catch (Exception)
            {
                _bAppSelectorInit = false;
            }
        }

        /// <summary>
        /// Removes stale launch-file entries for each known type. A type with no Action value loses
        /// its LaunchAppFile tree only if entries remain in it. A type whose Action is anything
        /// other than LAUNCH_APP loses the tree unconditionally.
        /// </summary>
        public bool Initialize()
        {
            bool ret = true;
            try
            {
                foreach (String udktype in udkTypeValues)
                {
                    String udkCfgRegisteryNode = KBDMgrUDKRegistryNode + "\\" + udktype;

                    if (!IsRegistryValueAvailable(udkCfgRegisteryNode, ActionKey))
                    {
                        // In case of upgrade case check launch app file is available delete all the files.
                        FileList fileList1 = new FileList();

                        // The boolean result is ignored and only the count matters; a missing
                        // LaunchAppFile subkey leaves the list empty, so nothing is deleted.
                        GetLaunchAppFileSettings(udktype, ref fileList1, true);

                        if (0 < fileList1.Items.Count)
                        {
                            DeleteAllLaunchAppFiles(udktype);
                        }
                    }
                    else
                    {
                        int action = int.MaxValue;
                        string strParams = string.Empty;

                        // readParam is false because only the Action number is needed here; if the
                        // read fails, the type's files are left alone.
                        if (GetUDKTypeRegistryValues(udkCfgRegisteryNode, ref action, ref strParams, false))
                        {
                            if (action != (Int32)UserDefinedKeyOptionEnum.LAUNCH_APP)
                            {
                                DeleteAllLaunchAppFiles(udktype);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Stops a process by id. An id with no running process makes GetProcessById throw, and
        /// that, like a refused Kill, yields false.
        /// </summary>
        public bool EndSpecialKeyMonitor(int processId)
        {
            Boolean retVal = false;
            try
            {
                Process UDKProcessInstance = Process.GetProcessById(processId);
                if (UDKProcessInstance != null)
                {
                    UDKProcessInstance.Kill();
                    retVal = true;
                }
            }
            catch (Exception)
            {
                retVal = false;
            }

            return retVal;

        }

        /// <summary>
        /// Collects every type subkey into one UDKType. All settings go into its single SettingList
        /// and launch files into its single FileList, and that same object is added to udkTypeList.
        /// </summary>
        public bool GetUDKTypeList(ref UDKTypeList udkTypeList)
        {
            bool ret = true;
            var udkKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
            if (udkKey != null)
            {
                try
                {
                    udkKey = udkKey.OpenSubKey(KBDMgrUDKRegistryNode);
                    if (udkKey != null)
                    {
                        UDKType udkType = new UDKType();
                        SettingList setting = new SettingList();
                        FileList fileList = new FileList();
                        udkType.UDKSettingsList = new List<SettingList>();
                        udkType.UDKFileList = new List<FileList>();
                        udkType.UDKSettingsList.Add(setting);
                        udkType.UDKFileList.Add(fileList);

                        // Read the settings of each UDK type
                        String[] UDKSubKeyNames = udkKey.GetSubKeyNames();
                        // Each type first contributes a type-name setting, even if reading its
                        // values later fails. On a successful read it then adds an action-type
                        // setting, followed by either its file list or its parameter setting.
                        foreach (String subKeyName in UDKSubKeyNames)
                        {
                            String udkCfgRegisteryNode = KBDMgrUDKRegistryNode + "\\" + subKeyName;

                            // GetUDKTypeRegistryValues still succeeds when the subkey has no
                            // Action value, so such a type is reported with int.MaxValue as its
                            // action.
                            int action = int.MaxValue;
                            string strParams = string.Empty;

                            Setting udkTypeSetting = new Setting();
                            udkTypeSetting.key = KBDManagerContractConstants.Get.UserDefinedKeyType;
                            udkTypeSetting.value = subKeyName;
                            udkType.UDKSettingsList[0].Items.Add(udkTypeSetting);

                            if (GetUDKTypeRegistryValues(udkCfgRegisteryNode, ref action, ref strParams))
                            {
                                Setting udkActionTypeSetting = new Setting();
                                udkActionTypeSetting.key = KBDManagerContractConstants.Get.UserDefinedKeyActionType;
                                UserDefinedKeyOptionEnum udkActionType = (UserDefinedKeyOptionEnum)action;
                                udkActionTypeSetting.value = action.ToString();
                                udkType.UDKSettingsList[0].Items.Add(udkActionTypeSetting);

                                if ((Int32)udkActionType == (Int32)UserDefinedKeyOptionEnum.LAUNCH_APP)
                                {
                                    FileList fileList1 = new FileList();
                                    if (GetLaunchAppFileSettings(subKeyName, ref fileList1))
                                    {
                                        // Replaces the shared file list, so when several types use
                                        // LAUNCH_APP the caller sees the list from the last one
                                        // read.
                                        udkType.UDKFileList[0] = fileList1;
                                    }
                                }
                                else
                                {
                                    Setting udkActionSetting = new Setting();
                                    // The setting key is the enum name, e.g. INPUT_TEXT, not a
                                    // contract constant.
                                    udkActionSetting.key = udkActionType.ToString();
                                    if (udkActionType == UserDefinedKeyOptionEnum.SEND_KEY_SEQUENCE)
                                    {
                                        // Expects the dash-separated hex text that
                                        // GetUDKTypeRegistryValues produces from a binary
                                        // Parameter and turns it into space-separated decimal
                                        // codes; any other text yields an empty value.
                                        udkActionSetting.value = GetVirtualKeySeqence(strParams);
                                    }
                                    else
                                    {
                                        udkActionSetting.value = strParams;
                                    }
                                    udkType.UDKSettingsList[0].Items.Add(udkActionSetting);
                                }
                                // Keeps the shared udkType from being added again on later
                                // iterations of the loop.
                                if (!udkTypeList.Items.Contains(udkType))
                                {
                                    udkTypeList.Items.Add(udkType);
                                }
                            }
                        }

                    }
                    if (udkKey != null)
                    {
                        udkKey.Close();
                    }

                }
                catch (Exception)
                {
                    // Closing here covers failures partway through the loop; the caller gets false
                    // along with any entries already added.
                    if (udkKey != null)
                    {
                        udkKey.Close();
                    }

                    ret = false;
                }
            }

            return ret;
        }

        /// <summary>
        /// Appends one FileSetting per GUID subkey under the type's LaunchAppFile node. The key is
        /// the subkey name, and the value is the display name or, when displayName is false, the
        /// file path. The type is the "0"/"1" code from GetFileInfo. The list is not cleared first,
        /// and a missing node returns true with nothing added.
        /// </summary>
        public Boolean GetLaunchAppFileSettings(String type, ref FileList fileList, Boolean displayName = true)
        {
            Boolean ret = true;
            var udkKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);

            try
            {
                // For example, type "1" reads the root's 1\LaunchAppFile subkey, whose subkeys are
                // the braced GUID ids written by UpdateLaunchAppFileSettings.
                String launchAppCfgRegisteryNode = KBDMgrUDKRegistryNode + "\\" + type + "\\" + "LaunchAppFile";
                if (udkKey != null)
                {
                    udkKey = udkKey.OpenSubKey(launchAppCfgRegisteryNode);
                    if (udkKey != null)
                    {
                        // Read the file list
                        String[] fileIds = udkKey.GetSubKeyNames();
                        foreach (String subKeyName in fileIds)
                        {
                            String fileRegisteryNode = launchAppCfgRegisteryNode + "\\" + subKeyName;

                            String strFileDisplayName = string.Empty;
                            String strFilePath = string.Empty;
                            String strFileType = string.Empty;

                            // Entries whose values can't be read are skipped instead of failing
                            // the whole list.
                            if (GetFileInfo(fileRegisteryNode, ref strFileDisplayName, ref strFilePath, ref strFileType))
                            {
                                FileSetting fileSetting = new FileSetting();
                                fileSetting.key = subKeyName;
                                if (displayName == true)
                                {
                                    fileSetting.value = strFileDisplayName;
                                }
                                else
                                {
                                    fileSetting.value = strFilePath;
                                }
                                fileSetting.type = strFileType;
                                fileList.Items.Add(fileSetting);
                            }
                        }
                    }
                }

                if (udkKey != null)
                {
                    udkKey.Close();
                }
            }
            catch (Exception)
            {
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Reads DisplayName, FilePath and ValidationType from one launch-file subkey and
        /// classifies the entry. A missing DisplayName or FilePath value makes ToString throw, so
        /// the entry reports false.
        /// </summary>
        public Boolean GetFileInfo(String regPath, ref String fileDisplayName, ref String filePath, ref String fileType)
        {
            bool ret = false;
            var udkKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);

            string fileExtension = string.Empty;
            string retFileType = string.Empty ;

            try
            {
                if (udkKey != null)
                {
                    udkKey = udkKey.OpenSubKey(regPath);
                    if (udkKey != null)
                    {
                        fileDisplayName = udkKey.GetValue(DisplayNameKey).ToString();
                        filePath = udkKey.GetValue(FilePathKey).ToString();
                        // Only an unvalidated entry can be a plain file; any other validation type
                        // is treated as an application.
                        if (Convert.ToInt32(udkKey.GetValue(ValidationTypeKey)) == (Int32)SecurtityType.None)
                        {
                            retFileType = FileTypeValue; // file type
                            fileExtension = System.IO.Path.GetExtension(filePath);
                            // The comparison is ordinal and case-sensitive, so "app.lnk" counts as
                            // an application while "APP.LNK" stays a file.
                            if (!string.IsNullOrEmpty(fileExtension) && fileExtension.Equals(LinkFileTypeExt))
                            {
                                retFileType = AppTypeValue; // app type 
                            }
                        }
                        else
                        {
                           retFileType = AppTypeValue; // app type 
                        }
                        // By this point retFileType is always "0" or "1". fileType is therefore
                        // always overwritten, and the check below succeeds whenever both values
                        // were read.
                        if(!string.IsNullOrEmpty(retFileType))
                        {
                            fileType = retFileType;
                        }
                        if(!string.IsNullOrEmpty(fileDisplayName) 
                            || !string.IsNullOrEmpty(filePath)
                            || !string.IsNullOrEmpty(fileType))
                        {
                            ret = true;
                        }
                    }
                }
                if (udkKey != null)
                {
                    udkKey.Close();
                }
            }
            catch (Exception)
            {
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Reads a type subkey's Action as an int and, when readParam is true, its Parameter as
        /// text. Missing values leave the ref arguments unchanged, and a missing subkey still
        /// returns true.
        /// </summary>
        private bool GetUDKTypeRegistryValues(String registryNode, ref int type, ref string parameters, bool readParam = true)
        {
            bool ret = true;
            var udkKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
            if (udkKey != null)
            {
                try
                {
                    udkKey = udkKey.OpenSubKey(registryNode);
                    if (udkKey != null)
                    {
                        // GetValue gives null for a missing Action; Convert.ToInt32 accepts the
                        // DWORD written by DefineKey or UpdateUDKType as well as numeric strings.
                        Object action = udkKey.GetValue(ActionKey);
                        if (action != null)
                        {
                            type = Convert.ToInt32(action);
                        }

                        if (readParam == true)
                        {
                            // GetValueKind throws when Parameter doesn't exist, so a type that has
                            // an Action but no Parameter fails this read unless readParam is
                            // false.
                            if (udkKey.GetValueKind(ParameterKey) == RegistryValueKind.Binary)
                            {
                                byte[] binaryvalue = (byte[])udkKey.GetValue(ParameterKey);

                                // A binary value holding the bytes 0x41 0x42 0x0D becomes
                                // "41-42-0D", the form GetVirtualKeySeqence parses.
                                parameters = BitConverter.ToString(binaryvalue);
                            }
                            else
                            {
                                Object parameter = udkKey.GetValue(ParameterKey);
                                if (parameter != null)
                                {
                                    parameters = Convert.ToString(parameter);
                                }
                            }
                        }
                    }

                    if (udkKey != null)
                    {
                        udkKey.Close();
                    }
                }
                catch (Exception)
                {
                    if (udkKey != null)
                    {
                        udkKey.Close();
                    }
                    ret = false;
                }
            }


            return ret;
        }

        /// <summary>
        /// CreateSubKey opens the node or creates it, so this both adds and overwrites the
        /// root-level Action and Parameter.
        /// </summary>
        private bool UpdateUDKRegistry(String registryNode, int type, String parameters)
        {
            Boolean ret = false;
            try
            {
                RegistryKey udkKey = Registry.CurrentUser.CreateSubKey(registryNode);

                if (udkKey != null)
                {
                    udkKey.SetValue(ActionKey, type);
                    udkKey.SetValue(ParameterKey, parameters);
                    udkKey.Close();
                    ret = true;
                }
            }
            catch (Exception)
            {
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Does the same read as GetUDKTypeRegistryValues, but always reads Parameter through
        /// Convert.ToString with no binary handling.
        /// </summary>
        private bool GetUDKRegistryValues(String registryNode, ref int type, ref String parameters)
        {
            bool ret = true;
            var udkKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
            if (udkKey != null)
            {
                try
                {
                    udkKey = udkKey.OpenSubKey(registryNode);
                    if (udkKey != null)
                    {
                        Object action = udkKey.GetValue(ActionKey);
                        if (action != null)
                        {
                            type = Convert.ToInt32(action);
                        }

                        Object parameter = udkKey.GetValue(ParameterKey);
                        if (parameter != null)
                        {
                            parameters = Convert.ToString(parameter);
                        }
                    }

                    if (udkKey != null)
                    {
                        udkKey.Close();
                    }
                }
                catch (Exception)
                {
                    if (udkKey != null)
                    {
                        udkKey.Close();
                    }
                    ret = false;
                }
            }

            return ret;
        }

        /// <summary>
        /// Applies each UDKType in turn and passes the same launch file to all of them. Individual
        /// results are ignored, so any non-empty list returns true.
        /// </summary>
        public bool UpdateUDKTypeList(UDKTypeList udkTypeList, SelectFileInfo launchFileInfo = null)
        {
            bool ret = true;

            if (udkTypeList == null || udkTypeList.Items.Count == 0)
            {
                return false;
            }

            foreach (UDKType udkType in udkTypeList.Items)
            {
                UpdateUDKType(udkType, launchFileInfo);
            }

            return ret;
        }

        /// <summary>
        /// Clears the cached display name and path; the file id is set to the given value, or
        /// cleared when none is passed.
        /// </summary>
        public void ResetLaunchFileInfo(String fileId = null)
        {
            _launchFilInfo.DisplayName = String.Empty;
            if (String.IsNullOrEmpty(fileId))
            {
                _launchFilInfo.FileID = String.Empty;
            }
            else
            {
                _launchFilInfo.FileID = fileId;
            }

            _launchFilInfo.FilePath = String.Empty;
        }

        /// <summary>
        /// Writes one type from its settings and needs both a type-name setting, which names the
        /// subkey, and an action-type setting. The Action DWORD is written first. LAUNCH_APP then
        /// adds a launch-file entry, but only when launchFileInfo is given. Other actions write
        /// their parameter, or remove the type when the parameter is empty.
        /// </summary>
        private bool UpdateUDKType(UDKType udkType, SelectFileInfo launchFileInfo = null)
        {
            bool ret = false;

            if (udkType.UDKSettingsList == null || udkType.UDKSettingsList[0].Items.Count == 0)
            {
                return false;
            }

            try
            {
                // Settings are found by contract key rather than by position, so their order in
                // the list does not matter.
                Setting type = udkType.UDKSettingsList[0].Items.Find(x => x.key == KBDManagerContractConstants.Get.UserDefinedKeyType);
                if (type != null)
                {
                    Setting udkActionSetting = udkType.UDKSettingsList[0].Items.Find(x => x.key == KBDManagerContractConstants.Get.UserDefinedKeyActionType);
                    if (udkActionSetting != null)
                    {
                        // The type value is used verbatim as the subkey name, so "2" writes under
                        // the root's subkey 2.
                        string registryNode = KBDMgrUDKRegistryNode + "\\" + type.value;

                        RegistryKey udkKey = Registry.CurrentUser.CreateSubKey(registryNode);

                        if (udkKey != null)
                        {
                            // Update action
                            udkKey.SetValue(ActionKey, Convert.ToInt32(udkActionSetting.value));
                            // The action-type setting is a decimal string such as "1". A
                            // non-numeric value already throws on the line above, so the method
                            // returns false with the type subkey possibly just created.
                            UserDefinedKeyOptionEnum udkActionType = (UserDefinedKeyOptionEnum)Convert.ToInt32(udkActionSetting.value);
                            LogUtil.Logger.Info("udkActionType - "+ udkActionType.ToString() + "-udkActionSetting.value:" + udkActionSetting.value);
                            if ((Int32)udkActionType == (Int32)UserDefinedKeyOptionEnum.LAUNCH_APP)
                            {
                                if (launchFileInfo != null)
                                {
                                    UpdateLaunchAppFileSettings(type.value, launchFileInfo);
                                    // A launch-app type keeps its files under LaunchAppFile, so
                                    // its Parameter is emptied.
                                    udkKey.SetValue(ParameterKey, string.Empty);
                                }
                            }
                            else
                            {
                                String strParam = String.Empty;
                                if (GetUDKActionParams(udkType.UDKSettingsList[0], udkActionType, ref strParam))
                                {
                                    if (String.IsNullOrEmpty(strParam))
                                    {
                                        // An empty parameter deletes the type, which undoes the
                                        // Action just written. The whole subkey goes when it has
                                        // no launch files; otherwise only its Action and Parameter
                                        // values are removed.
                                        DeletUserDefinedKey(type.value);
                                    }
                                    else if ((Int32)udkActionType == (Int32)UserDefinedKeyOptionEnum.SEND_KEY_SEQUENCE)
                                    {
                                        // Space-separated decimal codes such as "17 65" become the
                                        // bytes 0x11 0x41, stored as REG_BINARY; an empty byte
                                        // list writes nothing.
                                        List<byte> virtualKeyBytes = GetVirtualKeyByteList(strParam);
                                        if (virtualKeyBytes.Count > 0)
                                        {
                                            udkKey.SetValue(ParameterKey, virtualKeyBytes.ToArray());
                                        }
                                    }
                                    else
                                    {
                                        udkKey.SetValue(ParameterKey, strParam);
                                    }
                                }
                            }
                            udkKey.Close();
                        }
                    }
                    // Reached whenever a type-name setting exists, even if the action-type setting
                    // was missing and nothing was written.
                    ret = true;
                }
            }
            catch (Exception)
            {
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Picks the setting that carries the parameter for the action: text for INPUT_TEXT, the
        /// URL for OPEN_WEB and the key sequence for SEND_KEY_SEQUENCE. Any other action, or a
        /// missing setting, leaves the parameter empty. The method always returns true.
        /// </summary>
        private Boolean GetUDKActionParams(SettingList settingsList, UserDefinedKeyOptionEnum actionType, ref String parameter)
        {
            Boolean ret = true;

            parameter = String.Empty;

            switch (actionType)
            {
                case UserDefinedKeyOptionEnum.INPUT_TEXT:
                    Setting textSetting = settingsList.Items.Find(x => x.key == KBDManagerContractConstants.Get.UserDefinedKeyText);
                    if (textSetting != null)
                    {
                        parameter = textSetting.value;
                    }
                    break;

                case UserDefinedKeyOptionEnum.OPEN_WEB:
                    Setting urlSetting = settingsList.Items.Find(x => x.key == KBDManagerContractConstants.Get.UserDefinedKeyWebURL);
                    if (urlSetting != null)
                    {
                        parameter = urlSetting.value;
                    }
                    break;

                case UserDefinedKeyOptionEnum.SEND_KEY_SEQUENCE:
                    Setting keySeqSetting = settingsList.Items.Find(x => x.key == KBDManagerContractConstants.Get.UserDefinedKeyKeySequence);
                    if (keySeqSetting != null)
                    {
                        parameter = keySeqSetting.value;
                    }
                    break;

                default:
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Adds a launch file under a freshly generated braced GUID id, so repeated calls with the
        /// same file create separate entries.
        /// </summary>
        public bool UpdateLaunchAppFileSettings(String type, SelectFileInfo launchAppInfo)
        {
            Boolean ret = true;
            try
            {
                String launchAppCfgRegisteryNode = KBDMgrUDKRegistryNode + "\\" + type + "\\" + "LaunchAppFile";

                Guid fileID = System.Guid.NewGuid();
                String fileRegistryNode = launchAppCfgRegisteryNode + "\\" + fileID.ToString("B");

                // Only a successful write updates the cache. A failed write still returns true,
                // because this method signals failure only through an exception of its own.
                if (UpdateUDKFileRegistry(fileRegistryNode, launchAppInfo))
                {
                    // Set Launch App info for later feature. To avoid repeatative lookup
                    _launchFilInfo.DisplayName = launchAppInfo.DisplayName;
                    // The id is cached in the same braced form as the subkey name, so it can be
                    // passed straight to DeleteLaunchAppFile.
                    _launchFilInfo.FileID = fileID.ToString("B");
                }
            }
            catch (Exception)
            {
                ret = false;
            }


            return ret;
        }

        /// <summary>
        /// Looks up a file path among the type's launch entries by exact string match. On a hit it
        /// returns the entry's subkey name as an id usable with DeleteLaunchAppFile.
        /// </summary>
        public Boolean IsLaunchAppFileExist(string type, String filePath, ref String fileId)
        {
            Boolean ret = false;
            try
            {
                FileList fileList = new FileList();
                // false asks for file paths instead of display names as the entry values.
                if (GetLaunchAppFileSettings(type, ref fileList, false))
                {
                    // If several entries share the path, only the first match is used.
                    FileSetting fileSetting = (fileList.Items.Where(x => x.value == filePath).ToList()).FirstOrDefault();
                    if (fileSetting != null)
                    {
                        fileId = fileSetting.key;
                        ret = true;
                    }
                }
            }
            catch (Exception)
            {
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Removes one launch entry. DeleteSubKey throws for an id that doesn't exist or for an
        /// entry with subkeys, and both cases are reported as false.
        /// </summary>
        public bool DeleteLaunchAppFile(String type, String fileID)
        {
            Boolean ret = true;
            try
            {
                RegistryKey regKey = Registry.CurrentUser.OpenSubKey(KBDMgrUDKRegistryNode + "\\" + type + "\\" + "LaunchAppFile", true);
                if (regKey != null)
                {
                    regKey.DeleteSubKey(fileID);
                    regKey.Close();
                }

            }
            catch (Exception)
            {
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Removes the type's whole LaunchAppFile tree. If that subkey is absent, DeleteSubKeyTree
        /// throws and the result is false.
        /// </summary>
        public bool DeleteAllLaunchAppFiles(String type)
        {
            Boolean ret = true;
            try
            {
                RegistryKey regKey = Registry.CurrentUser.OpenSubKey(KBDMgrUDKRegistryNode + "\\" + type, true);
                if (regKey != null)
                {
                    regKey.DeleteSubKeyTree("LaunchAppFile");
                    regKey.Close();
                }
            }
            catch (Exception)
            {
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Deletes the type outright when it lists no launch files. Otherwise it keeps
        /// LaunchAppFile and removes only Action and Parameter, and a missing Parameter value makes
        /// DeleteValue throw, giving false.
        /// </summary>
        public bool DeletUserDefinedKey(String type)
        {
            Boolean ret = true;
            try
            {
                FileList files = new FileList();
                GetLaunchAppFileSettings(type, ref files);
                if (files.Items.Count == 0)
                {
                    // Opened writable because deleting a subtree needs write access on the parent
                    // key.
                    RegistryKey regKey = Registry.CurrentUser.OpenSubKey(KBDMgrUDKRegistryNode, true);
                    if (regKey != null)
                    {
                        regKey.DeleteSubKeyTree(type);
                    }
                    if (regKey != null)
                    {
                        regKey.Close();
                    }
                }
                else
                {
                    RegistryKey regKey = Registry.CurrentUser.OpenSubKey(KBDMgrUDKRegistryNode + "\\" + type, true);
                    if (regKey != null)
                    {
                        regKey.DeleteValue(ActionKey);
                        regKey.DeleteValue(ParameterKey);
                    }
                    if (regKey != null)
                    {
                        regKey.Close();
                    }
                }
            }
            catch (Exception)
            {
                ret = false;
            }

            return ret;
        }
        /// <summary>
        /// Writes a launch entry's display name and path, then builds its security record.
        /// User-consent entries get a machine-key DPAPI blob, and other applications or
        /// dialog-picked entries get data read from the file. UAP apps also store FullName and set
        /// the security type last. The record is written through FileSecurityAgent onto the same
        /// key.
        /// </summary>
        private bool UpdateUDKFileRegistry(String registryNode, SelectFileInfo launchAppInfo)
        {
            Boolean ret = false;
            try
            {
                RegistryKey launchAppFileKey = Registry.CurrentUser.CreateSubKey(registryNode);

                if (launchAppFileKey != null)
                {
                    launchAppFileKey.SetValue(DisplayNameKey, launchAppInfo.DisplayName);
                    launchAppFileKey.SetValue(FilePathKey, launchAppInfo.FilePath);
                    SecurityInfo secInfo = new SecurityInfo();
                    FileSecurityAgent fileSecAgent = new FileSecurityAgent();
                    LogUtil.Logger.Info("launchAppInfo.IsApplication : " + launchAppInfo.IsApplication + ",launchAppInfo.Type:" + launchAppInfo.Type + ",launchAppInfo.VerificationType:" + launchAppInfo.VerificationType + ",launchAppInfo.FilePath:" + launchAppInfo.FilePath);
                    // Applications, user-consent entries and anything picked through the
                    // application dialog enter this branch; a plain file picked another way keeps
                    // a default SecurityInfo.
                    if (
                        launchAppInfo.IsApplication 
                        || launchAppInfo.VerificationType == SecurtityType.UserConsent.ToString()
                        || launchAppInfo.SelectApplicationMethod == SelectApplicationMethod.ApplicationDialog
                        )
                    {
                        if (launchAppInfo.VerificationType == SecurtityType.UserConsent.ToString())
                        {
                            //Set the dpapistatus value only for user consent apps
                            string secEpochTime = DateTime.Now.ToUniversalTime().Subtract(new DateTime(1970, 1, 1)).TotalSeconds.ToString("F0");
                            // The plaintext is whole seconds since the Unix epoch in UTC ("F0"
                            // drops the fraction), followed directly by the path with no
                            // separator.
                            byte[] encryptedbase64val = DPAPIHelper.Encrypt(DPAPIHelper.KeyType.MachineKey, secEpochTime + launchAppInfo.FilePath);
                            secInfo.DpApiValue = encryptedbase64val;
                            secInfo.Type = SecurtityType.UserConsent;
                        }
                        else
                        {
                            fileSecAgent.GetSecurityInfoFromFile(launchAppInfo.FilePath, ref secInfo);
                        }
                    }
                    // Checked after the branch above, so UAP replaces whatever security type was
                    // set there.
                    if (launchAppInfo.Type == AppType.UAP)
                    {
                        launchAppFileKey.SetValue(FullName, launchAppInfo.FullName);
                        //Storing the type of application symbolizes not only user consent for the application but also adds the validation of its compatibility
                        secInfo.Type = SecurtityType.UAP;
                    }
                    LogUtil.Logger.Info("launchAppInfo.SelectApplicationMethod : " + launchAppInfo.SelectApplicationMethod);
                    // Always recorded, even for entries that skipped both security branches.
                    secInfo.SelectApplicationMethod = launchAppInfo.SelectApplicationMethod;
                    fileSecAgent.WriteSecurityInfoToRegistry(ref launchAppFileKey, secInfo);
                    launchAppFileKey.Close();
                    ret = true;
                }
            }
            catch (Exception)
            {
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// True only when the subkey opens and the named value exists; a missing subkey, a missing
        /// value or an access error all give false.
        /// </summary>
        private Boolean IsRegistryValueAvailable(String registryNode, String registryKey)
        {
            try
            {
                using (RegistryKey udkKey = Registry.CurrentUser.OpenSubKey(registryNode))
                {
                    if (udkKey != null)
                    {
                        if (udkKey.GetValue(registryKey) != null)
                        {
                            return true;
                        }
                    }
                }
                
            }
            catch (Exception)
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Directory of the executing assembly, taken from its CodeBase URI with escapes such as
        /// %20 decoded back to spaces.
        /// </summary>
        public string AssemblyDirectory
        {
            get
            {
                UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                return Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
            }
        }

        /// <summary>
        /// Turns space-separated decimal codes into one byte each by keeping the first byte of the
        /// Int32, which is its low byte on little-endian machines. So 65 gives 0x41 and 300 gives
        /// 0x2C. A token that isn't a number, including the empty token from a double space, makes
        /// the whole result null.
        /// </summary>
        private List<byte> GetVirtualKeyByteList(string keySequence)
        {
            var virtualKey = new List<byte>();

            try
            {
                var virtualKeys = keySequence.Split(new char[] { ' ' });

                foreach (var key in virtualKeys)
                {
                    var byteckeyBytes = BitConverter.GetBytes(Convert.ToInt32(key));
                    if(byteckeyBytes.Count() > 0)
                    {
                        virtualKey.Add(byteckeyBytes[0]);
                    }
                }
            }
            catch (Exception)
            {
                virtualKey = null;
            }

            return virtualKey;
        }

        /// <summary>
        /// Reverses the binary form read from the registry: "41-42-0D" splits into hex tokens 41,
        /// 42 and 0D, giving "65 66 13". A bad token, including the empty text from an empty binary
        /// value, returns an empty string.
        /// </summary>
        private String GetVirtualKeySeqence(String parameter)
        {
            String strVirtualKeySeq = String.Empty;

            try
            {
                String[] tokens = parameter.Split(new char[] { '-' });
                foreach (string token in tokens)
                {
                    int hexNumber = int.Parse(token, System.Globalization.NumberStyles.HexNumber);
                    String decValue = Convert.ToInt32(hexNumber).ToString() + " ";
                    strVirtualKeySeq = strVirtualKeySeq + decValue;
                }
                strVirtualKeySeq = strVirtualKeySeq.Trim();
            }
            catch (Exception)
            {
                strVirtualKeySeq = String.Empty;
            }
            return strVirtualKeySeq;
        }

        /// <summary>
        /// Backing for the Instance singleton; instance is volatile so a thread that skips the lock
        /// sees a fully constructed agent.
        /// </summary>
        private static object syncRoot = new Object();
        private static volatile UserDefinedKeyAgent instance;

        // Properties
        public SelectFileInfo UpdatedSelectFileInfo
        {
            get { return _launchFilInfo; }
            set { _launchFilInfo = value; }
        }
        public string CurrentUDKType
        {
            get { return _currentUDKType; }
            set { _currentUDKType = value; }
        }
        public string ActionType
        {
            get { return _actionType; }
            set { _actionType = value; }
        }

        /// <summary>
        /// Private so Instance is the only way to obtain the agent. It seeds the four type names
        /// that Initialize walks and allocates the launch-file cache, so ResetLaunchFileInfo has an
        /// object to clear.
        /// </summary>
        private UserDefinedKeyAgent()
        {
            _launchFilInfo = new SelectFileInfo();
            udkTypeValues.Add(0.ToString());
            udkTypeValues.Add(1.ToString());
            udkTypeValues.Add(2.ToString());
            udkTypeValues.Add(3.ToString());
        }

        /// <summary>
        /// Double-checked locking: the outer test skips the lock once the agent exists, and the
        /// inner test stops two threads that both saw null from each creating an agent.
        /// </summary>
        public static UserDefinedKeyAgent Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                            instance = new UserDefinedKeyAgent();
                    }
                }

                return instance;
            }
        }
    }
}
