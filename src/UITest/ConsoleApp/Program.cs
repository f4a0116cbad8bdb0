/*
 * Dispatches the first command-line token to one of the registered commands, held in a static
 * dictionary keyed by command name. Main asks the chosen command to parse the remaining trimmed
 * tokens into an ICommandOption, then passes that option to the command's Execute. Parse and
 * execution failures are written in red to standard error and end the process with the exception's
 * exit code, or ExitCode.Failed for other exceptions. With no command, or an unknown one, the list
 * of commands and their summaries is printed instead. The nested help command looks up another
 * command's syntax in the same dictionary.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using Xamarin.UITest.ConsoleApp.Exceptions;
using Xamarin.UITest.Shared.Logging;

namespace Xamarin.UITest.ConsoleApp
{
    /// <summary> Represents the entry point of the exe and its commands.</summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506: Avoid excessive class coupling.")]
    public static class Program
    {
        /// <summary> Maps each command name to its command object. </summary>
        static readonly Dictionary<string, ICommand> Commands;

        ///<summary> Initializes the <see cref="Program"/> class: registers the commands.</summary>
        static Program()
        {
            Commands = new Dictionary<string, ICommand>();

            var logger = new LoggerFacade(null);

            var commands = new ICommand[]
            {
                new HelpCommand(logger),
                new GenerateSigningInfoFileCommand(logger, null),
                new SubmitCommand(logger),
                new AnonymousSubmitCommand(logger),
            };

            // ToDictionary throws if two commands report the same CommandName, so each command
            // needs a distinct name. Lookups use the default case-sensitive comparer, so 'Help' is
            // not a command.
            Commands = commands.ToDictionary(c => c.CommandName, c => c);
        }

        ///<summary>The entry point: runs the command given on the command line.</summary>
        ///<param name="args">The command and its arguments.</param>
        public static void Main(string[] args)
        {
            // The name is checked before indexing because Commands[args[0]] would throw for an
            // unknown name.
            if (args.Length == 0 || !IsCommand(args[0]))
            {
                PrintHelp();

                return;
            }

            var command = Commands[args[0]];

            ICommandOption commandOption = null;

            try
            {
                // The command name is skipped and every remaining token is trimmed before parsing,
                // so ' --debug' matches '--debug'.
                commandOption = command.GetOption(args.Skip(1).Select(a => a.Trim()).ToArray());
            }
            catch (ConsoleException cex)
            {
                OutputAsError(cex.Message);
                Console.WriteLine("Run {0} with help {1} for usage", ExecutableName(), args[0]);
                // Environment.Exit ends the process here, so Execute is never reached with a null
                // option.
                Environment.Exit((int) cex.ExitCode);
            }
            catch (Exception ex)
            {
                OutputAsError(ex.Message);
                Console.WriteLine("Run {0} with help {1} for usage", ExecutableName(), args[0]);
                Environment.Exit((int)ExitCode.Failed);
            }

            try
            {
                // Execution failures print only the message, without the usage hint that parse
                // errors get.
                command.Execute(commandOption);
            }
            catch (ConsoleException cex)
            {
                OutputAsError(cex.Message);
                Environment.Exit((int) cex.ExitCode);
            }
            catch (Exception ex)
            {
                OutputAsError(ex.Message);
                Environment.Exit((int)ExitCode.Failed);
            }
        }

        /// <summary>Writes the text as an error.</summary>
        ///<param name="error">The error.</param>
        static void OutputAsError(string error)
        {
            // The colour is reset after writing so later console output does not stay red.
            Console.ForegroundColor = ConsoleColor.Red;
            Console.Error.WriteLine(error);
            Console.ResetColor();
        }

        /// <summary> Checks whether a command is registered.</summary>
        ///<param name="commandName">  Name of the command.</param>
        /// <returns> <c>true</c> if <paramref name="commandName" /> is a known command <c>false</c> otherwise.</returns>
        static bool IsCommand(string commandName)
        {
            return Commands.ContainsKey(commandName);
        }

        /// <summary>  Prints the help.</summary>
        static void PrintHelp()
        {
            string applicationName = ExecutableName();
            Console.WriteLine("Usage: {0} <command> [<command-options>]", applicationName);
            Console.WriteLine();
            Console.WriteLine("Commands:");
            // Names are padded to the longest name so the summaries line up. With names of 4 and 6
            // characters, the 4-character one gets two trailing spaces.
            var longCommandLength = Commands.Values.Max(c => c.CommandName.Length);
            foreach (string key in Commands.Keys)
            {
                var command = Commands[key];
                Console.WriteLine("{0} - {1}", key.PadRight(longCommandLength), command.CommandSummary);
            }
            Console.WriteLine();
        }

        ///<summary>  Gets the name of the executable.</summary>
        /// <returns> The name of the executable.</returns>
        static string ExecutableName()
        {
            // Only the file name of the running assembly is used, so messages show the
            // executable's name rather than its full path.
            string applicationLocation = Assembly.GetExecutingAssembly().Location;
            return Path.GetFileName(applicationLocation);
        }

        /// <summary><para> Represents the help command options.</para></summary> 
        private class HelpOptions : ICommandOption
        {
            /// <summary> Gets the command syntax.</summary>
            public string CommandSyntax { get; private set; }

            /// <summary> Gets the name of the command.</summary>
            public string CommandName { get; private set; }

            /// <summary> constructor the <see cref="HelpOptions" /> class.</summary>
            ///<param name="args">The arguments.</param>
            public HelpOptions(string[] args)
            {
                // Help takes exactly one argument, and it must be a registered command name. The
                // nested class reads Program's private Commands dictionary directly.
                if (args.Length == 0)
                {
                    throw new ConsoleException(ExitCode.InvalidOptions, "Command missing.");
                }

                if (args.Length > 1)
                {
                    throw new ConsoleException(ExitCode.InvalidOptions, "Too many arguments.");
                }

                string arg = args.Single();
                if (!IsCommand(arg))
                {
                    throw new ConsoleException(ExitCode.InvalidOptions, "Unknown command.");
                }

                // Only the name and syntax are kept, which is all Execute outputs.
                CommandSyntax = Commands[arg].CommandSyntax;
                CommandName = Commands[arg].CommandName;
            }
        }

        ///<summary>  Represents the help command.</summary>
        private class HelpCommand : ICommand
        {
            private readonly ILogger _logger;

            /// <summary> Initializes a new instance of the <see cref="HelpCommand" /> class.</summary>
            ///<param name="logger">app logger.</param>
            public HelpCommand(ILogger logger)
            {
                _logger = logger;
            }

            /// <summary> Gets the name of the command.</summary>
            public string CommandName => "help";

            /// <summary> Gets the summary of the command.</summary>
            public string CommandSummary => "Help for command";

            /// <summary> Gets the command syntax.</summary>
            public string CommandSyntax => "<command>";

            /// <summary> Executes the command.</summary>
            ///<param name="o">ICommandOption given to be execute.</param>
            public void Execute(ICommandOption o)
            {
                // Any option object other than HelpOptions, including null, is rejected.
                var options = o as HelpOptions;

                if (options == null)
                {
                    throw new ConsoleException(ExitCode.InvalidOptions, "Incorrect options.");
                }

                // Logs the looked-up command's name followed by its syntax, so 'help help'
                // produces 'help <command>'.
                _logger.Info($"{options.CommandName} {options.CommandSyntax}", null);
            }

            /// <summary> gets the command option.</summary>
            ///<param name="commandArgs">The command arguments.</param>
            ///<returns> A <see cref="ICommandOption" /></returns>
            public ICommandOption GetOption(string[] commandArgs)
            {
                return new HelpOptions(commandArgs);
            }
        }
    }
}
