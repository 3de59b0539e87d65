namespace ObmeRio.Models
{
    /// <summary>
    /// LVF SDK information
    /// </summary>
    public static class LvfSdkModel
    {
        public static string SDK_Version = typeof(LvfSdkModel).Assembly.GetName().Version.ToString();
    }

    /// <summary>
    /// Status codes of the LVF SDK transport
    /// </summary>
    public enum LvfSdkErrorCode
    {
        Status_Success = 0
    }

    /// <summary>
    /// AWARE_GENERAL_STATE.StartToUse values
    /// </summary>
    public enum LvfStartToUse
    {
        LvfStartToUse_Disable = 0,
        LvfStartToUse_Enable = 1
    }

    /// <summary>
    /// Snooze time: 0:1 hour,1:4 hours,2:8 hours,3:Until a reboot
    /// </summary>
    public enum SnoozeTime
    {
        SnoozeTime_1Hour = 0,
        SnoozeTime_4Hours = 1,
        SnoozeTime_8Hours = 2,
        SnoozeTime_UntilReboot = 3
    }

    /// <summary>
    /// Privacy alert display time: 0:3 seconds,1:5 seconds,2:10 seconds,3:30 seconds,4:Until I move away
    /// </summary>
    public enum DisplayTime
    {
        DisplayTime_3Seconds = 0,
        DisplayTime_5Seconds = 1,
        DisplayTime_10Seconds = 2,
        DisplayTime_30Seconds = 3,
        DisplayTime_UntilIMoveAway = 4
    }

    /// <summary>
    /// Privacy alert display time after: 0:2 seconds, 1:4 seconds, 2:Until I move away, 3:None
    /// </summary>
    public enum DisplayTimeAfter
    {
        DisplayTimeAfter_2Seconds = 0,
        DisplayTimeAfter_4Seconds = 1,
        DisplayTimeAfter_UntilIMoveAway = 2,
        DisplayTimeAfter_None = 3
    }

    /// <summary>
    /// Virtual presenter background: 0:green, 1:white, 2:original colors
    /// </summary>
    public enum BackgroundType
    {
        BackgroundType_GreenBackground = 0,
        BackgroundType_WhiteBackground = 1,
        BackgroundType_Original = 2
    }

    /// <summary>
    /// Posture warning ranges: distance 30..90, reminder sensitivity 0..100
    /// </summary>
    public enum PostureWarningConstant
    {
        MinDistance = 30,
        MaxDistance = 90,
        MinReminderSensitivity = 0,
        MaxReminderSensitivity = 100
    }

    /// <summary>
    /// Aware state: 0: unknown, 1: left, 2: returned, 3: look away
    /// </summary>
    public enum AwareStateType
    {
        LBL_AWARE_UNKNOWN = 0,
        LBL_AWARE_LEFT = 1,
        LBL_AWARE_RETURNED = 2,
        LBL_AWARE_LOOKAWAY = 3
    }
}
