/*
 * Command-line options read by the CommandLineParser library. Parser first turns each single-dash
 * argument into the double-dash form these long names expect and maps -help and /? to helpme. It
 * then checks the parsed object: help must stand alone, and reboot and package type numbers must
 * be in fixed lists. After those checks pass, Program and AutoUpdateOptions read the values.
 */
using CommandLine;
using System.Collections.Generic;

namespace SUHelper
{
    public class Options
    {
        [Option("autoupdate", Required = false, HelpText = "trigger an autoupdate process by the ContosoSystemUpdateAddin.")]
        public bool AutoUpdate { get; set; }

        /// <summary>
        /// Include and exclude belong to different sets, so the library reports an error when both
        /// are given, and Parser then rejects the arguments.
        /// </summary>
        [Option("include", Required = false, Separator = ',', SetName = "inc", HelpText = "Specifies list of one or more package IDs, separated by comma (\",\"). When this parameter is specified, these are the only packages that should be installed if they are applicable to this device.")]
        public IEnumerable<string> Include { get; set; }

        [Option("exclude", Required = false, Separator = ',', SetName = "exc", HelpText = "Specifies list of one or more package IDs, separated by comma (\",\"). When this parameter is specified these updates will NOT be installed even if they are applicable.")]
        public IEnumerable<string> Exclude { get; set; }

        [Option("packagetype", Separator = ',',Required = false, HelpText = "Specifies a list of one or more numbers, separated by comma (\",\"). When this parameter is specified, only updates that correspond to the specified package type number will be installed if applicable. Package type numbers follow the XML Packaging Specification")]
        public IEnumerable<int> Packagetype { get; set; }

        [Option("reboottype", Separator = ',', Required = false, HelpText = "Specifies a list of one or more numbers, separated by comma (\",\"). When this parameter is specified, only updates that have the corresponding reboot type will be installed if applicable. Reboot type numbers follow the XML Packaging Specification")]
        public IEnumerable<int> Reboottype { get; set; }

        [Option("allowdefer", Required = false, HelpText = " When this parameter is specified, then any group policy set allowing the end-user to defer the updates will be applied. Otherwise, the default operation is that the applicable updates will be installed without an option for the user to defer updating.")]
        public bool AllowDefer { get; set; }

        /// <summary>
        /// Named helpme rather than help; Parser rewrites -help and /? to --helpme before parsing.
        /// </summary>
        [Option("helpme", Required = false, HelpText = "disply the help screen.")]
        public bool Help { get; set; } 
    }
}
