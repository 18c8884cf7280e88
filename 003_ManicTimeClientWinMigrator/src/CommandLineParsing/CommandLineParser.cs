/*
 * Splits a raw argument array into a leading command and a dictionary of known switch values. The
 * first argument is always the command, and later arguments are matched against the given
 * switches. Unknown tokens are skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ManicTime.Client.Win.Migrator.CommandLineParsing
{
    public class CommandLineParser
    {
        public static CommandLineParserResult Parse(string[] args, params CommandLineParameter[] commandLineParameters)
        {
            // Returns null rather than an empty result, so callers must check for it.
            if (args.Length == 0)
                return null;

            string command = args[0];

            var parameters = new Dictionary<string, string>();

            for (var i = 1; i < args.Length; i += 1)
            {
                // A token must equal a switch name apart from case, and no leading dash or slash
                // is stripped.
                var parameter = commandLineParameters.FirstOrDefault(p => p.Name.Equals(args[i], StringComparison.InvariantCultureIgnoreCase));

                if (parameter == null)
                    continue;

                string value = null;

                if (parameter.HasValue)
                {
                    // Takes the next argument as the value even if it is a switch name, so
                    // "datadir logsdir" stores "logsdir". If no argument is left, value stays null
                    // and the switch is dropped.
                    i += 1;
                    if (args.Length > i)
                        value = args[i];
                }
                else
                    value = string.Empty;

                if (value == null)
                    continue;

                // Keys are lowercase and the first occurrence wins, so "datadir a DataDir b" keeps
                // "a".
                if (!parameters.ContainsKey(parameter.Name.ToLower()))
                    parameters[parameter.Name.ToLower()] = value;
            }

            return new CommandLineParserResult(command, parameters);
        }
    }
}
