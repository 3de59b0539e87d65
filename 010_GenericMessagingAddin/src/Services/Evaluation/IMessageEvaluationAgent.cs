using GenericMessagingAddin.Model;
using System.Threading.Tasks;

namespace GenericMessagingAddin.Services.Evaluation
{
    /// <summary>
    /// The agent that conducts tasks relative to the evaluation phase of the message lifecycle.
    /// </summary>
    public interface IMessageEvaluationAgent
    {      
        /// <summary>
        /// Performs evaluation on a given message.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="requestRequired"></param>
        /// <returns></returns>
        Task<MergedEvalResult> EvaluateMessageAsync( Message message, bool requestRequired);
    }
}
