/*
 * Tests CommandLineParser.Parse: the first argument becomes the command, known parameter names are
 * matched against CommandLineParameters.All regardless of case and stored in lower case, and an
 * empty argument array yields null.
 */
using ManicTime.Client.Win.Migrator.CommandLineParsing;
using Xunit;

namespace Tests
{
    public class MigratorTests
    {
        [Fact]
        public void Parse_ReadsTheCommandAndTheKnownParameters()
        {
            var result = CommandLineParser.Parse(
                new[] { "migrate", "SourceDatabaseFile", "a.db", "unknown", "PROFILER", "sourcedatabasefile", "b.db", "DataDir" },
                CommandLineParameters.All);

            Assert.Equal("migrate", result.Command);
            // Only two entries: "unknown" is dropped, and the repeated source name keeps its first
            // value "a.db".
            Assert.Equal(2, result.Parameters.Count);
            Assert.Equal("a.db", result.Parameters["sourcedatabasefile"]);
            // "PROFILER" is followed by another parameter name, so it is stored with an empty
            // value.
            Assert.Equal("", result.Parameters["profiler"]);
        }

        [Fact]
        public void Parse_AnswersNothingWithoutArguments()
        {
            Assert.Null(CommandLineParser.Parse(new string[0], CommandLineParameters.All));
        }
    }
}
