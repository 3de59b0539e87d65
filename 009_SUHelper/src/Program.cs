/*
 * Entry point that parses the arguments and, when parsing yields Options with AutoUpdate set, runs
 * an auto-update through SUAgent over the RPC client. It prints the numeric result with its
 * description, e.g. "1, Error in parameters".
 */
using SUHelper.Enum;
using SUHelper.Utilities.RpcClients;
using System;
using System.Collections.Generic;

namespace SUHelper
{
    class Program
    {
        /// <summary>
        /// Holds an entry for every AutoUpdateResult value, so the lookup at the end cannot miss.
        /// </summary>
        static readonly Dictionary<SUHelper.Enum.AutoUpdateResult, string> ResultDescription = new Dictionary<SUHelper.Enum.AutoUpdateResult, string>()
        {
            [SUHelper.Enum.AutoUpdateResult.Success] = "Success",
            [SUHelper.Enum.AutoUpdateResult.ErrorInParameters] = "Error in parameters",
            [SUHelper.Enum.AutoUpdateResult.SUAddinIsBusy] = "SU Addin is busy",
            [SUHelper.Enum.AutoUpdateResult.UnexpectedError] = "Unexpected error occurred"
        };

        static void Main(string[] args)
        {
            AutoUpdateResult result;
            var parserHelper = new Parser();
            if (parserHelper.ParserArguments(args))
            {
                Options options = parserHelper.GetOptions();
                if (options != null && options.AutoUpdate)
                {
                    ISUAgent agent = new SUAgent(new SURpcClient());
                    result = agent.DoAutoUpdate(options);

                }
                else 
                {
                    // Reached after help was printed: options are null, so nothing further is
                    // written.
                    return;
                }
            }
            else 
            {
                // Any rejected argument list, including an empty one, reports code 1.
                result = AutoUpdateResult.ErrorInParameters;
            }

            Console.WriteLine(string.Format("{0}, {1}", (int)result, ResultDescription[result]));
        }
    }
}
