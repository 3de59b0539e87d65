/*
 * Reads the Fn state word from BaseUtilityAgent.GetFunctionState and splits it into three state
 * flags and three capability flags. The low bits carry the current state: 0x1 for Fn lock, 0x10
 * for sticky and 0x100 for primary F1–F12. The high bits 0x10000, 0x100000 and 0x1000000 carry the
 * matching capabilities. GetFnState and GetFnCapability each make their own call and fill only
 * their own half, and a failed call leaves that half as it was.
 */
namespace ThinkKBDAddin.Entry.Agents
{
    class FnStateAgent
    {
        private const uint FNSTATE_PRIMARY_F1F12KEYS = 0x00000100;
        private const uint FNSTATE_STICKY_ENABLED = 0x00000010;
        private const uint FNSTATE_FNLK_ON = 0x00000001;

        private const uint FNSTATECAPABILITY_FNLK = 0x00010000;        
        private const uint FNSTATECAPABILITY_STICKY = 0x00100000;
        private const uint FNSTATECAPABILITY_PRIMARY = 0x01000000;

        private bool _primaryFunction;
        private bool _fnStickKey;
        private bool _fnLock;

        private bool _primaryFunctionCapabilty;
        private bool _fnStickKeyCapability;
        private bool _fnLockCapability;

        public FnStateAgent()
        {
            _primaryFunction = false;
            _fnStickKey = false;
            _fnLock = false;

            _primaryFunctionCapabilty = false;
            _fnStickKeyCapability = false;
            _fnLockCapability = false;
        }

        public bool GetFnState()
        {
            bool bRet = false;
            uint state = uint.MaxValue;

            BaseUtilityAgent baseUtilityAgent = new BaseUtilityAgent();
            if (baseUtilityAgent.GetFunctionState(ref state))
            {
                // Worked example: state 0x01100011 sets FnLock and FnStickKey true and
                // FnPrimaryFunction false. GetFnCapability on the same word would report sticky
                // and primary capability but not Fn lock, since 0x10000 is clear.
                FnPrimaryFunction = ((state & FNSTATE_PRIMARY_F1F12KEYS) != 0);
                FnStickKey = ((state & FNSTATE_STICKY_ENABLED) != 0);
                FnLock = ((state & FNSTATE_FNLK_ON) != 0);
                bRet = true;
            }

            return bRet;
        }

        public bool GetFnCapability()
        {
            bool bRet = false;
            uint state = uint.MaxValue;

            BaseUtilityAgent baseUtilityAgent = new BaseUtilityAgent();
            if (baseUtilityAgent.GetFunctionState(ref state))
            {
                FnPrimaryFunctionCapability = ((state & FNSTATECAPABILITY_PRIMARY) != 0);
                FnStickKeyCapability = ((state & FNSTATECAPABILITY_STICKY) != 0);
                FnLockCapability = ((state & FNSTATECAPABILITY_FNLK) != 0);
                bRet = true;
            }

            return bRet;
        }

        public bool RestartMachine()
        {
            // Uses a fresh BaseUtilityAgent like the other methods and returns its bool unchanged.
            BaseUtilityAgent baseUtilityAgent = new BaseUtilityAgent();
            return baseUtilityAgent.RestartMachine();
        }

        /// <summary>
        /// Setters change only the cached flags; nothing is written to the keyboard.
        /// </summary>
        public bool FnPrimaryFunctionCapability { get => _primaryFunctionCapabilty; set => _primaryFunctionCapabilty = value; }
        public bool FnStickKeyCapability { get => _fnStickKeyCapability; set => _fnStickKeyCapability = value; }
        public bool FnLock { get => _fnLock; set => _fnLock = value; }
        public bool FnPrimaryFunction { get => _primaryFunction; set => _primaryFunction = value; }
        public bool FnStickKey { get => _fnStickKey; set => _fnStickKey = value; }
        public bool FnLockCapability { get => _fnLockCapability; set => _fnLockCapability = value; }
    }
}
