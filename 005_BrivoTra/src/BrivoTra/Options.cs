/*
 * Declares the switches that Parser.Default fills in Notifier.UpdateLogon. Every switch is
 * optional, so UpdateLogon checks for empty values itself. The VHD switches arrive as strings that
 * UpdateLogon converts and writes over the matching settings.
 */
using CommandLine;
using CommandLine.Text;

namespace BrivoTra
{
    /// <summary>
    /// Command line application options.
    /// </summary>
    internal class Options
    {
        [Option('s', "sid", Required = false, HelpText = "User's SID required in order to broadcast login information.")]
        public string UserSid { get; set; }

        [Option('u', "user", Required = false, HelpText = "Name of user who is logging on.")]
        public string UserName { get; set; }

        [Option('l', "logoff", Required = false, HelpText = "Send a log off message vs. log on.")]
        public bool Logoff { get; set; }

        /// <summary>
        /// When set, UpdateLogon replaces the SID with S-1-5-18 and the user name with the local
        /// machine name, whatever -s and -u gave.
        /// </summary>
        [Option('m', "machinelevel", Required = false, HelpText = "The message indicates a machine level event. User SID information will be ignored.")]
        public bool MachineLevel { get; set; }

        [Option('v', "vhdpath", Required = false, HelpText = "Specify VHD path for user on the command line.")]
        public string VhdPath { get; set; }
        
        /// <summary>
        /// Converted with Convert.ToInt32, so a non-numeric value throws instead of being skipped.
        /// </summary>
        [Option('q', "vhdsize", Required = false, HelpText = "Specify VHD size in GB")]
        public string VhdSize { get; set; }

        /// <summary>
        /// Only 'Fixed', compared without case, adds /f at disk creation; any other value gives an
        /// expandable disk.
        /// </summary>
        [Option('f', "vhdformat", Required = false, HelpText = "Specify VHD format 'Expandable' or 'Fixed'")]
        public string VhdFormat { get; set; }

        /// <summary>
        /// Parsed with bool.TryParse; on failure a warning is logged and the setting is left
        /// unchanged.
        /// </summary>
        [Option('c', "vhdcompression", Required = false, HelpText = "Specify VHD compression 'True' or 'False'")]
        public string VhdCompression { get; set; }
        
        /// <summary>
        /// The parser fills this with its errors, which DefaultParsingErrorsHandler adds to the
        /// help text.
        /// </summary>
        [ParserState]
        public IParserState LastParserState { get; set; }

        /// <summary>
        /// Automatically create help text.
        /// </summary>
        /// <returns>Auto-generated usage.</returns>
        [HelpOption]
        public string GetUsage()
        {
            return HelpText.AutoBuild(this,
                current => HelpText.DefaultParsingErrorsHandler(this, current));
        }
        
    }
}
