namespace ThinkKBDAddin.Entry.Agents
{
    /// <summary>
    /// Tells whether the keyboard is one the keyboard features support: the driver must report
    /// the keyboard's version. Without the driver it is not supported.
    /// </summary>
    class KbdCapabilityAgent
    {
        public bool IsSupportKeyboardID()
        {
            uint version = uint.MaxValue;
            BaseUtilityAgent baseUtilityAgent = new BaseUtilityAgent();
            return baseUtilityAgent.GetKeyboardVersion(ref version);
        }
    }
}
