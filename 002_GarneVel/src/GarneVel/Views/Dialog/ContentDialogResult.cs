namespace GarneVel.Views.Dialog
{
    /// <summary>How a dialog ended: its primary or secondary button, closed without either (Close), or not shown (None).</summary>
    public enum ContentDialogResult
    {
        None,
        Primary,
        Secondary,
        Close
    }
}
