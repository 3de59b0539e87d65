/*
 * Outcome of evaluating a message: unknown, passed, failed or not supported.
 */
namespace GenericMessagingPlugin.Services.Evaluation 
{
	public enum EvaluationResult
	{
		Unknown,
		Pass,
		Fail,
		NotSupported
	}
}
