/*
 * Decodes the Fn-as-Ctrl setting and reads or sets the Fn key position through BaseUtilityAgent,
 * creating a new agent for each call. Both getters read the same raw value: bit 0x1 sets FnAsCtrl
 * and bit 0x10000 sets FnAsCtrlCapability. For example, 0x10001 means capable and on, and 0x10000
 * means capable but off. The cached properties change only when a read succeeds, so after a failed
 * call they keep their earlier values, which are false on a new instance.
 */
namespace ThinkKBDAddin.Entry.Agents
{
    class FnCtrlAgent
    {
        private const uint FN_AS_CTRL_STATE_OFF = 0x000000;
        private const uint FN_AS_CTRL_STATE_ON = 0x000001;

        private const uint FN_AS_CTRL_CAPABILITY = 0x00010000;

        private bool _fnAsCtrlCapability;
        private bool _fnAsCtrl;

        public FnCtrlAgent()
        {
            _fnAsCtrlCapability = false;
            _fnAsCtrl = false;
        }

        /// Get the FnAsCtrl capability
        public bool GetFnAsCtrlCapability()
        {
            bool bRet = false;
            uint state = uint.MaxValue;

            BaseUtilityAgent baseUtilityAgent = new BaseUtilityAgent();
            if (baseUtilityAgent.GetFnAsCtrlSetting(ref state))
            {
                _fnAsCtrlCapability = ((state & FN_AS_CTRL_CAPABILITY) != 0);
                bRet = true;
            }

            return bRet;
        }

        /// Get current FnAsCtrl setting
        public bool GetFnAsCtrlSetting()
        {
            bool bRet = false;
            uint state = uint.MaxValue;

            BaseUtilityAgent baseUtilityAgent = new BaseUtilityAgent();
            if (baseUtilityAgent.GetFnAsCtrlSetting(ref state))
            {
                _fnAsCtrl = ((state & FN_AS_CTRL_STATE_ON) != 0);
                bRet = true;
            }

            return bRet;
        }

        /// Set FnAsCtrl setting
        public bool SetFnAsCtrlSetting(uint value)
        {
            bool bRet = false;
            // value is passed to the native setter unchanged, and the cached FnAsCtrl is not
            // updated; call GetFnAsCtrlSetting afterwards to refresh it.
            BaseUtilityAgent baseUtilityAgent = new BaseUtilityAgent();
            if (baseUtilityAgent.SetFnAsCtrlSetting(value))
            {
                bRet = true;
            }

            return bRet;
        }

        /// Get Fn key location
        /// if true, Fn key is located at left control.otherwise at alt.
        public bool GetFnKeyLocation(ref bool location)
        {
            bool bRet = false;
            BaseUtilityAgent baseUtilityAgent = new BaseUtilityAgent();
            // The temporary keeps location unchanged unless the call succeeds.
            bool tempLocation = false;
            if (baseUtilityAgent.GetFnKeyLocation(ref tempLocation))
            {
                location = tempLocation;
                bRet = true;
            }
            return bRet;
        }


        /// Set Fn key location
        /// True, Fn key is located at left control.otherwise at alt
        /// The flag to indicate if need to reboot machine
        public bool SetFnKeyLocation(ref bool location, ref bool reboot)
        {
            bool bRet = false;
            BaseUtilityAgent baseUtilityAgent = new BaseUtilityAgent();
            // reboot is copied back only on success; location is taken by ref but only read.
            bool tempReboot = false;

            if (baseUtilityAgent.SetFnKeyLocation(location, ref tempReboot))
            {
                reboot = tempReboot;
                bRet = true;
            }

            return bRet;
        }

        /// <summary>
        /// These setters change only the cached flags, never the keyboard.
        /// </summary>
        public bool FnAsCtrl { get => _fnAsCtrl; set => _fnAsCtrl = value; }
        public bool FnAsCtrlCapability { get => _fnAsCtrlCapability; set => _fnAsCtrlCapability = value; }
    }
}
