namespace ThinkKBDAddin.Entry.Agents
{
    /// <summary>
    /// The MuteMethod values under the MicMute key; values between the two ends are valid too.
    /// </summary>
    enum MicMuteActionType
    {
        HotKeyDisabled = 0,
        HotKeyEnabled = 1,
        HotKeyAndLEDEnabled = 2
    }
}
