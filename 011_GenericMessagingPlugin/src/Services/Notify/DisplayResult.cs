namespace GenericMessagingPlugin.Services.Notify
{
	/// <summary>
	/// DisplayResult indicates the result and responsiveness after we try to display a notification.
	/// </summary>
	public enum DisplayResult
	{
		/// <summary>
		///  An unknown error result.
		/// </summary>
		Unknown,

		/// <summary>
		/// A validation or formatting error such as invalid XML, incompatible format version, etc.
		/// </summary>
		Invalid,

		/// <summary>
		/// The message was successfully displayed.
		/// </summary>
		Displayed,

		/// <summary>
		/// The message was successfully displayed until the user actively clicked on it.
		/// </summary>
		DisplayedAndClicked,

		/// <summary>
		/// The message was successfully displayed until it timed out or was dismissed.
		/// </summary>
		DisplayedAndDismissed,

		/// <summary>
		/// An error occurred while displaying the notification.
		/// </summary>
		Error,

		/// <summary>
		/// Display display results show user operation on the message. Cancel means no reaction from user.
		/// </summary>
		Canceled
	}
}
