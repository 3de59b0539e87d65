/*
 * Validates and normalizes the command line in three steps that ParserArguments calls in order.
 * PreVerify checks the first argument, PreProcess rewrites the raw tokens into the form the
 * CommandLineParser library expects, and PostVerify checks the parsed Options. The parsed object
 * lives in the options field, which every failure path sets to null; a help request also leaves it
 * null after printing help. ParserArguments must run before GetOptions, and a true result with a
 * null GetOptions means help was shown and nothing else should run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommandLine;
using Microsoft.Win32;

namespace SUHelper
{
    public class Parser
    {
        /// <summary>
        /// PrintHelp prints this through the single-argument Console.WriteLine, which applies no
        /// formatting, so the braced numbers appear literally.
        /// </summary>
        static readonly string Help = @"Starts a new instance of the Contoso System Update Addin command interpreter

SUHELPER [-autoupdate] [-include [string]] [-exclude [string]] 
    [-packagetype [string]] [-reboottype [string]] [-allowdefer] [-help]

-autoupdate		Required parameter. Triggers an Auto Update process by the
			System Update Addin. Additional parameters may be passed
			which will filter the updates to be applied. If used alone,
			any group policies that are set to filter the System
			Updates will be applied. Otherwise, the command line
			filters will take priority over the group policies.
-include [string]   	Optional. Specifies list of one or more package IDs,
			separated by comma ("",""). When this parameter is
			specified, these are the only packages that should be
			installed if they are applicable to this device.
-exclude [string]	Optional. Specifies list of one or more package IDs,
			separated by comma ("",""). When this parameter is specified
			these updates will NOT be installed even if they are
			applicable. The -include and -exclude parameters cannot be
			used in the same command. This would trigger an error
			return code for bad parameters. Once a package ID has been
			added to the database file, subsequent scheduled auto
			update sessions of the System Update Addin will NOT install
			this update either. If a later command is executed with the
			-include parameter specifying a package ID that is in the
			exclude list, the package ID will be removed from the 
			exclude list and will be installed if applicable.
-packagetype [string]   Optional. Specifies a list of one or more numbers, 
			separated by comma ("",""). When this parameter is 
			specified, only updates that correspond to the 
			specified package type number will be installed if 
			applicable. Package type numbers must be from the 
			following list:
			{0} : Others
			{1} : Application
			{2} : Driver
			{3} : Bios
			{4} : Firmware
-reboottype [string]	Optional. Specifies a list of one or more numbers,
			separated by comma ("",""). When this parameter is 
			specified, only updates that have the corresponding 
			reboot type will be installed if applicable. Reboot 
			type numbers must be from the following list:
			{0} : No reboot required
			{1} : Forced reboot by the update itself
			{3} : Requires reboot
			{4} : Forces shutdown by update itself
			{5} : Delayed forced reboot within 5 minutes
-allowdefer     	Optional. When this parameter is specified, then any group
			policy set allowing the end-user to defer the updates will
			be applied. Otherwise, the default operation is that the
			applicable updates will be installed without an option for
			the user to defer updating.
-help or /?         	Optional.  Displays this help text.
        

NOTE: -packagetype and -reboottype parameters can both be specified in the same
command and will be ANDed together so the resulting set of updates applied will
be the intersection of both filters.

NOTE: If a command line is executed on a device where the System Update Addin 
is already running an update session, then the command will terminate with a
return code that specifies the System Update Addin is in use.

Possible return codes:
0 = Success

1 = Error in parameters

2 = System Update Addin is busy

3 = Unexpected error occurred

Examples of command line:
suhelper.exe -autoupdate -include n3uj12w, n3jcd08w
suhelper.exe -autoupdate -exclude n3jrg03w
suhelper.exe -autoupdate -packagetype 2,3 -reboottype 0,3 -allowdefer
suhelper.exe -help";

        /// <summary>
        /// PreVerify reads only indices 0, 5 and 6, so reordering this list changes which first
        /// arguments are accepted.
        /// </summary>
        static readonly List<string> Parameters = new List<string>
        {
            "-autoupdate",
            "-include",
            "-packagetype",
            "-reboottype",
            "-allowdefer",
            "-help",
            "/?"
        };

        /// <summary>
        /// Allowed numbers for -packagetype and -reboottype, matching the lists in the help text.
        /// PostVerify uses Contains, so order does not matter.
        /// </summary>
        static readonly List<int> PackageTypes = new List<int> { 0, 1, 2, 3, 4 };
        static readonly List<int> RebootType = new List<int> { 0, 3, 5, 1, 4 };

        /// <summary>
        /// Result of the last ParserArguments call; null after any failure or help request.
        /// </summary>
        private Options options;

        public Parser()
        {
        }

        /// <summary>
        /// Returns true only when the first argument is accepted, the library parses the
        /// preprocessed tokens and PostVerify passes. Example: -autoupdate -reboottype 0,2 parses,
        /// but 2 is not an allowed reboot type, so it returns false.
        /// </summary>
        public bool ParserArguments(string[] input)
        {
            var result = false;
            if (PreVerify(input)) 
            {
                var newInput = PreProcess(input);
                if (newInput != null && newInput.Length > 0)
                {
                    try
                    {
                        new CommandLine.Parser(config =>
                        {
                            // HelpWriter null keeps the library from printing its own help or
                            // error text. CaseSensitive false lets -AutoUpdate, which PreVerify
                            // accepts, become --AutoUpdate and still match.
                            config.HelpWriter = null;
                            config.CaseSensitive = false;
                        })
                        .ParseArguments<Options>(newInput)
                        .WithParsed<Options>(opts => { options = opts; })
                        .WithNotParsed(errs =>
                        {
                            options = null;
                        });

                    }
                    catch
                    {
                        // Any exception from the library is treated like a parse failure, which
                        // PostVerify turns into false.
                        options = null;
                    }

                    // Runs even after a failed parse; the null options field makes it return
                    // false.
                    result = PostVerify();
                }
            }

            return result;
        }

        /// <summary>
        /// Rewrites raw arguments. A token starting with a dash gets its dashes doubled, -help and
        /// /? become --helpme, and every other token is split on commas and spaces into separate
        /// values. Example: -include n3uj12w, n3jcd08w gives --include, n3uj12w, n3jcd08w.
        /// </summary>
        private string[] PreProcess(string[] args)
        {
            var resultParameter = new List<string>();
            
            for(int index = 0; index < args.Length; index ++)
            {
                var inputPara = args[index];
                if (args[index].StartsWith("-"))
                {
                    // Checked first because plain dash doubling would give --help, not the
                    // --helpme name the Options property uses.
                    if (args[index] == "-help") 
                    {
                        inputPara = "--helpme";
                    }
                    else 
                    {
                        // Every dash in the token is doubled, e.g. -autoupdate becomes
                        // --autoupdate.
                        inputPara = args[index].Replace("-", "--");
                    }
                }
                else if (args[index] == "/?")
                {
                    inputPara = "--helpme";
                }
                else 
                {
                    
                    // Splitting on spaces as well handles a quoted list such as "2, 3" arriving as
                    // one argument. Empty pieces from trailing commas are dropped.
                    var valueParameter = args[index].Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (valueParameter != null && valueParameter.Length > 0)
                    {
                        for (int i = 0; i < valueParameter.Length; i++)
                        {
                            resultParameter.Add(valueParameter[i]);
                        }
                    }
                    // Skips the add below, since the split pieces were already added.
                    continue;
                }
                resultParameter.Add(inputPara);
            }
            
            return resultParameter.ToArray();
        }

        /// <summary>
        /// Accepts only input whose first argument is -autoupdate in any case, or exactly /? or
        /// -help. An empty array returns false before any indexing.
        /// </summary>
        private bool PreVerify(string[] input)
        {
            var result = false;
            if (input.Length > 0)
            {
                if (input[0].ToLower() == Parameters[0]
                    || input[0] == Parameters[6]
                    || input[0] == Parameters[5])
                {
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns false when parsing failed, when help is combined with any other option, or when
        /// a reboot or package type number is outside its allowed list, and it clears options in
        /// each of these cases. Help alone prints the help text and still returns true.
        /// </summary>
        private bool PostVerify()
        {
            var result = true;
            if (options != null)
            {
                if (options.Help)
                {
                    if ((options.Include != null && options.Include.Count() > 0) || 
                        (options.Exclude != null && options.Exclude.Count() > 0) ||
                        options.AllowDefer ||
                        (options.Reboottype != null && options.Reboottype.Count() > 0) ||
                        (options.Packagetype != null && options.Packagetype.Count() > 0) ||
                        options.AutoUpdate)
                    { 
                        result = false; //if users input -help and -other parameters, we will do nothing.
                    }
                    else 
                    {
                        PrintHelp();
                    }

                    // Cleared in both help branches so that GetOptions returns null and no update
                    // is started.
                    options = null;
                }
                else if(options != null)
                {
                    // The first disallowed reboot type clears options and stops the loop; package
                    // types are checked only if every reboot type passed.
                    foreach (var reboot in options.Reboottype)
                    {
                        if (!RebootType.Contains(reboot))
                        {
                            options = null;
                            result = false;
                            break;
                        }
                    }

                    if (options != null) 
                    {
                        foreach (var package in options.Packagetype)
                        {
                            if (!PackageTypes.Contains(package))
                            {
                                options = null;
                                result = false;
                                break;
                            }
                        }
                    }
                }
            }
            else 
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Null unless the last ParserArguments call succeeded without a help request.
        /// </summary>
        public Options GetOptions() 
        {
            return options;        
        }

        /// <summary>
        /// Restores the previous console colour after printing so later output is unaffected.
        /// </summary>
        void PrintHelp() 
        {
            var currentTextContext = Console.ForegroundColor;
            Console.ForegroundColor = ConsoleColor.Blue;
            Console.WriteLine(Help);
            Console.ForegroundColor = currentTextContext;
        }
    }
}
