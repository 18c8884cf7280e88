/*
 * Parses the arguments against all known parameters and prints the command, then each parameter as
 * key: value, returning 0. When parsing gives null, it prints a usage line, with valued parameters
 * as [name <value>] and switches as [name], and returns 1.
 */
using System;
using System.Linq;
using ManicTime.Client.Win.Migrator.CommandLineParsing;

namespace ManicTime.Client.Win.Migrator
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var result = CommandLineParser.Parse(args, CommandLineParameters.All);
            if (result == null)
            {
                Console.Error.WriteLine("usage: Migrator.exe <command> " +
                    string.Join(" ", CommandLineParameters.All.Select(p => p.HasValue ? $"[{p.Name} <value>]" : $"[{p.Name}]")));
                return 1;
            }

            Console.WriteLine($"command: {result.Command}");
            foreach (var parameter in result.Parameters)
                Console.WriteLine($"{parameter.Key}: {parameter.Value}");
            return 0;
        }
    }
}
