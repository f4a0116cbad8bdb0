/*
 * Parses the anonymous submit command's arguments into settable properties. For each option it
 * finds the token, reads what follows it and rebuilds the args array without those tokens. Each
 * step passes its smaller array to the next, so at the end only positional tokens should remain:
 * any leftover token starting with "--" is rejected as unknown, and the first remaining token
 * becomes the app path. Defaults are then filled in for the assembly directory and endpoint, and
 * the keystore and signing-info options are checked against each other and against the app's
 * extension. Every failure is a ConsoleException carrying ExitCode.InvalidOptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xamarin.UITest.ConsoleApp.Exceptions;
using Xamarin.UITest.Shared.Extensions;

namespace Xamarin.UITest.ConsoleApp
{
    ///<summary>  Represents the console arguments for the anonymous submit command.</summary>
    ///<remarks> 
    ///  Supported Forms :
    ///                   ``` 
    ///                   {path} [--endpoint {url}] [--assembly-dir {dir}] [--locale {locale}] [--series {series}] [--app-name {name}]
    ///                          [--nunit-xml {path}] [--sign-info {file}] [--dsym {file}] [--keystore {file} {storepass} {alias} {keypass}]
    ///                          [--category {category}] [--fixture {fixture}] [--async] [--no-browser] [--debug] [--sample-data]
    ///                   ```
    /// </remarks>
    public class AnonymousSubmitOptions : ICommandOption
    {

        /// <summary> Gets or sets the application path.</summary>        
        public string AppPath { get; set; }

        /// <summary> Gets or sets the upload application name.</summary>
        public string AppName { get; set; }

        /// <summary> Gets or sets the assembly directory.</summary>
        public string AssemblyDirectory { get; set; }

        /// <summary> Gets or sets the end point.</summary>
        public string Endpoint { get; set; }

        /// <summary> Gets or sets the series.</summary>
        public string Series { get; set; }

        /// <summary> Gets or sets the locale.</summary>
        public string Locale { get; set; }

        /// <summary> Gets or sets a value indicating whether Submit job async.</summary>
        public bool Async { get; set; }

        /// <summary> Gets or sets a value indicating whether Debug is enabled.</summary>
        public bool Debug { get; set; }

        /// <summary> Gets or sets a value indicating whether to use sampledata.</summary>
        public bool SampleData { get; set; }

        ///<summary> Gets or sets the categories to run.</summary>
        public string[] Categories { get; set; }

        ///<summary> Gets or sets the fixtures to run.</summary>
        public string[] Fixtures { get; set; }

        ///<summary> Gets or sets the NUnit document path.</summary>
        public string NUnitXmlPath { get; set; }

        ///<summary> Gets or sets the path to the symbols file.</summary>
        public string DSymFilePath { get; set; }

        ///<summary> Gets or sets the path to the keystore file.</summary>
        public string KeyStoreFile { get; set; }

        ///<summary> Gets or sets the keystore store password.</summary>
        public string StorePass { get; set; }

        ///<summary> Gets or sets the keystore key alias.</summary>
        public string KeyAlias { get; set; }

        ///<summary> Gets or sets the keystore key password.</summary>
        public string KeyPass { get; set; }

        ///<summary> Gets or sets the path to the signing info file</summary>  
        public string SigningInfoFile { get; set; }

        ///<summary> Gets or sets a value indicating whether the --no-browser option was given.</summary>  
        public bool NoBrowser { get; set; }

        ///<summary>constructs a new <see cref="AnonymousSubmitOptions" />  </summary>
        ///<param name="args">CommandLine arguments prvided by consumer</param>
        public AnonymousSubmitOptions(string[] args)
        {
            // Each simple option consumes its own token and the token after it, whatever that next
            // token is. Only the first occurrence is taken, so a repeated option such as a second
            // --locale stays in args and is later reported as unknown.
            var endpointTuple = ProcessSimpleOption("--endpoint", args);
            Endpoint = endpointTuple.Item1; // The endpoint provided
            args = endpointTuple.Item2; //without endpoint

            var assemblyDirTuple = ProcessSimpleOption("--assembly-dir", args);
            AssemblyDirectory = assemblyDirTuple.Item1; // The assemblyDirectory
            args = assemblyDirTuple.Item2; //without assemblyDirectory

            var localeOption = ProcessSimpleOption("--locale", args);
            Locale = localeOption.Item1; // The locale 
            args = localeOption.Item2; // without --locale

            var seriesOption = ProcessSimpleOption("--series", args);
            Series = seriesOption.Item1; // The series 
            args = seriesOption.Item2; // without --series

            var uploadAppNameOption = ProcessSimpleOption("--app-name", args);
            AppName = uploadAppNameOption.Item1; // The Application Name 
            args = uploadAppNameOption.Item2; // without app name

            var nunitXmlPathOption = ProcessSimpleOption("--nunit-xml", args);
            NUnitXmlPath = nunitXmlPathOption.Item1; // The NUnit xml path 
            args = nunitXmlPathOption.Item2; // without --nunit-xml

            var signingInfoTuple = ProcessSimpleOption("--sign-info", args);
            SigningInfoFile = signingInfoTuple.Item1;
            args = signingInfoTuple.Item2;

            // Unlike ProcessSimpleOption, a missing value after --dsym becomes an empty string
            // rather than null, and the value is trimmed; the flag and its value are then both
            // dropped.
            int dsymIndex = Array.IndexOf(args, "--dsym");
            if (dsymIndex >= 0)
            {
                DSymFilePath = args.Skip(dsymIndex + 1).FirstOrDefault() ?? string.Empty;
                // trim it
                DSymFilePath = DSymFilePath.Trim();
                args = args.Where((x, i) => i != dsymIndex && i != (dsymIndex + 1)).ToArray();
            }

            // Boolean flags take no value, so only the flag token is removed. Only its first
            // occurrence is removed, so a repeated flag is later reported as unknown.
            int asyncIndex = Array.IndexOf(args, "--async");
            if (asyncIndex >= 0)
            {
                Async = true;
                args = args.Where((x, i) => i != asyncIndex).ToArray();
            }

            int noBrowserIndex = Array.IndexOf(args, "--no-browser");
            if (noBrowserIndex >= 0)
            {
                NoBrowser = true;
                args = args.Where((x, i) => i != noBrowserIndex).ToArray();
            }

            int debugIndex = Array.IndexOf(args, "--debug");
            if (debugIndex >= 0)
            {
                Debug = true;
                args = args.Where((x, i) => i != debugIndex).ToArray();
            }

            int sampleDataIndex = Array.IndexOf(args, "--sample-data");
            if (sampleDataIndex >= 0)
            {
                SampleData = true;
                args = args.Where((x, i) => i != sampleDataIndex).ToArray();
            }

            // --category may repeat: each pass pulls out one flag and its value, then searches
            // again until none is left. For 'app.apk --category X --category Y' it collects X then
            // Y and leaves just 'app.apk'. A flag at the very end adds a null entry.
            int categoryIndex = Array.IndexOf(args, "--category");
            var categoriesAccumulator = new List<string>();
            while (categoryIndex >= 0)
            {
                categoriesAccumulator.Add(args.Skip(categoryIndex + 1).FirstOrDefault());
                args = args.Where((x, i) => i != categoryIndex && i != (categoryIndex + 1)).ToArray();
                categoryIndex = Array.IndexOf(args, "--category");
            }

            // Blank entries are dropped and the rest are trimmed. Categories is an empty array,
            // not null, when the option is absent.
            Categories = categoriesAccumulator
                .Where(x => !x.IsNullOrWhiteSpace())
                .Select(x => x.Trim())
                .ToArray();

            // Fixtures are collected the same way as categories, one flag-and-value pair per pass,
            // then filtered and trimmed alike.
            int fixtureIndex = Array.IndexOf(args, "--fixture");
            var fixturesAccumulator = new List<string>();
            while (fixtureIndex >= 0)
            {
                fixturesAccumulator.Add(args.Skip(fixtureIndex + 1).FirstOrDefault());
                args = args.Where((x, i) => i != fixtureIndex && i != (fixtureIndex + 1)).ToArray();
                fixtureIndex = Array.IndexOf(args, "--fixture");
            }
            Fixtures = fixturesAccumulator
                .Where(x => !x.IsNullOrWhiteSpace())
                .Select(x => x.Trim())
                .ToArray();

            // The keystore values are the tokens after --keystore up to the next '--' token or the
            // end, and there must be exactly four. Known options are already removed, so a
            // positional token right after them is also counted: '--keystore k.jks sp alias kp
            // app.apk' gives five and fails. The app path therefore has to come before --keystore.
            int keystoreIndex = Array.IndexOf(args, "--keystore");
            if (keystoreIndex >= 0)
            {
                var keystoreArgs = args.Skip(keystoreIndex + 1).TakeWhile(sa => !sa.StartsWith("--")).ToArray();
                if (keystoreArgs.Length != 4)
                {
                    throw new ConsoleException(ExitCode.InvalidOptions, "incorrect number of arguments to --keystore option");
                }
                KeyStoreFile = keystoreArgs[0];
                StorePass = keystoreArgs[1];
                KeyAlias = keystoreArgs[2];
                KeyPass = keystoreArgs[3];


                // Removes the flag and exactly its four values, the indexes keystoreIndex through
                // keystoreIndex + 4.
                args = args.Where((x, i) => i < keystoreIndex || i > (keystoreIndex + 4)).ToArray();
            }

            // All known options have been removed by now, so any token still starting with '--' is
            // unrecognised, and every such token is listed in the message.
            var unknownOptions = args.Where(x => x.StartsWith("--", StringComparison.InvariantCultureIgnoreCase)).ToArray();
            if (unknownOptions.Any())
            {
                throw new ConsoleException(ExitCode.InvalidOptions, "Unknown option: " + string.Join(", ", unknownOptions));
            }

            // Only positional tokens remain; the first is the app path and any further tokens are
            // ignored.
            if (args.Length < 1)
            {
                throw new ConsoleException(ExitCode.InvalidOptions, "Input didn't contain required parameters.");
            }

            AppPath = args[0];

            // Without --assembly-dir, the directory defaults to the one holding the app path,
            // resolved by FileInfo to a full path; for example 'builds/App.apk' gives the full
            // path of 'builds'.
            if (AssemblyDirectory.IsNullOrWhiteSpace())
            {
                AssemblyDirectory = new FileInfo(AppPath).DirectoryName;
            }

            // A missing or blank endpoint falls back to the built-in address.
            if (Endpoint.IsNullOrWhiteSpace())
            {
                Endpoint = "https://submit.example/ci";
            }

            // These checks run after AppPath is assigned because IsApk reads it. Giving both
            // --sign-info and --keystore is rejected.
            if ((!SigningInfoFile.IsNullOrWhiteSpace()) && (!KeyStoreFile.IsNullOrWhiteSpace()))
            {
                // only one or neither
                throw new ConsoleException(ExitCode.InvalidOptions, "Keystore usage and Signing info file are mutually exclusive");
            }
            // Either re-signing option is accepted only when the app path has an .apk extension.
            if (!IsApk() && !KeyStoreFile.IsNullOrWhiteSpace())
            {
                throw new ConsoleException(ExitCode.InvalidOptions, "Resigning with keystore only supported for apks");
            }
            if (!IsApk() && !SigningInfoFile.IsNullOrWhiteSpace())
            {
                throw new ConsoleException(ExitCode.InvalidOptions, "Signing info files are only supported for apks");
            }
        }

        /// <summary>Processes the simple option.</summary>
        ///<param name="option">The option.</param>
        ///<param name="args">The arguments.</param>
        ///<returns>A tuple that contains the <see cref="string"/> the result of the option processing,
        /// and the  <see cref="string" />[] <c>args</c> array with given option and it's value removed. </returns>
        Tuple<string, string[]> ProcessSimpleOption(string option, string[] args)
        {
            // When the option is absent, returns a null value and the unchanged array, so callers
            // test the value for blankness. Otherwise it returns the next token, or null if the
            // option is last, with both tokens removed. For example, '--locale' on
            // ['app.apk','--locale','de-DE'] yields ('de-DE', ['app.apk']).
            int index = Array.IndexOf(args, option);

            if (index < 0)
            {
                return Tuple.Create((string)null, args);
            }

            string value = args.Skip(index + 1).FirstOrDefault();
            args = args.Where((x, i) => i != index && i != (index + 1)).ToArray();
            return Tuple.Create(value, args);
        }

        ///<summary>  Checks whether the app file is an APK.</summary>
        bool IsApk()
        {
            // The extension is compared case-insensitively, so 'App.APK' counts; a path with no
            // extension does not.
            return string.Equals(Path.GetExtension(AppPath), ".apk", StringComparison.InvariantCultureIgnoreCase);
        }
    }
}
