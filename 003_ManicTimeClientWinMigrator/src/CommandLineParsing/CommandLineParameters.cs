/*
 * Declares the fixed set of switches the migrator recognizes, each with its name and whether it
 * takes a value.
 */
namespace ManicTime.Client.Win.Migrator.CommandLineParsing
{
    public static class CommandLineParameters
    {
        public static readonly CommandLineParameter DataDir = new CommandLineParameter("datadir", true);
        public static readonly CommandLineParameter LogsDir = new CommandLineParameter("logsdir", true);
        public static readonly CommandLineParameter TempDir = new CommandLineParameter("tempdir", true);
        /// <summary>
        /// The only switch without a value; when present the parser records it with an empty
        /// string.
        /// </summary>
        public static readonly CommandLineParameter Profiler = new CommandLineParameter("profiler", false);
        public static readonly CommandLineParameter Password = new CommandLineParameter("password", true);
        public static readonly CommandLineParameter SourceDatabaseFile = new CommandLineParameter("sourcedatabasefile", true);
        /// <summary>
        /// Passing this array as the parser's params argument makes every switch here acceptable.
        /// </summary>
        public static readonly CommandLineParameter[] All = new[] { DataDir, LogsDir, TempDir, Profiler, Password, SourceDatabaseFile };
    }
}
