namespace GenericMessagingPlugin.Model
{
	/// <summary>
	/// Source of the message.
	/// </summary>
	public enum MessageSourceType
	{
		/// <summary>
		/// The messages come from Universal Preference Engine (UPE).
		/// </summary>
		UPE,

		/// <summary>
		/// The messages are generated from senselib search result using pre-canned templates
		/// </summary>
		CMS,

		/// <summary>
		/// The messages are retrieved from senslib search result
		/// </summary>
		SearchSet,

		/// <summary>
		/// The messages are the recommendation (SLRecs) offers
		/// </summary>
		SLRecs,
	}
}
