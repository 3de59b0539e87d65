/*
 * Reason codes for an evaluation result, including Pass, Error and check names such as
 * DisplayDate.
 */
namespace GenericMessagingPlugin.Services.Evaluation
{
	public enum ReasonType
	{
		RequestRequired,
		IncompatibleFormatVersion,
		Revoked,
		AssociatedApp,
		Category,
		DisplayDate,
		Rules,
		AudienceTest,
		Pass,
		Error,
		MissingData,
		Duplicate,
		NotFound,
		EnqueueFailed
	}
}
