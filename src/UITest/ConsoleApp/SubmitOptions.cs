/*
 * Parses the submit command's arguments. The submit-only options and the api key are stripped out,
 * and the rest goes to the anonymous options' parser. User, device selection, flags and api key
 * are then read from the full array. Positionals walks the tokens and skips the values of known
 * options, so the api key is the second bare token. A missing or blank key fails with
 * InvalidOptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.UITest.Shared.Extensions;

namespace Xamarin.UITest.ConsoleApp
{
    ///<summary> Represents the console args for the submit command.</summary>
    ///<remarks>
    ///   {path} {api-key} [--user {email}] [--devices {selection-id}] [--priority] [--test-chunk] [--fixture-chunk]
    ///   and every option of <see cref="AnonymousSubmitOptions"/>. Locale and series default to en-US and master.
    ///</remarks>
    public class SubmitOptions : AnonymousSubmitOptions
    {
        /// <summary>
        /// Gives how many value tokens follow each option, so Positionals can skip them; --keystore
        /// takes four. The value of a "--" option missing from this table would count as a
        /// positional.
        /// </summary>
        static readonly Dictionary<string, int> ValueCounts = new Dictionary<string, int>
        {
            { "--endpoint", 1 }, { "--assembly-dir", 1 }, { "--locale", 1 }, { "--series", 1 }, { "--app-name", 1 },
            { "--nunit-xml", 1 }, { "--sign-info", 1 }, { "--dsym", 1 }, { "--category", 1 }, { "--fixture", 1 },
            { "--keystore", 4 }, { "--user", 1 }, { "--devices", 1 }
        };

        public string ApiKey { get; set; }
        public string User { get; set; }
        public string DeviceSelection { get; set; }
        public bool Priority { get; set; }
        public bool TestChunk { get; set; }
        public bool FixtureChunk { get; set; }

        /// <summary>
        /// The base sees the stripped array, while the submit values below are read from the
        /// original args.
        /// </summary>
        public SubmitOptions(string[] args) : base(RemoveSubmitOnly(args))
        {
            User = ValueOf("--user", args);
            DeviceSelection = ValueOf("--devices", args);
            Priority = args.Contains("--priority");
            TestChunk = args.Contains("--test-chunk");
            FixtureChunk = args.Contains("--fixture-chunk");
            // This is the second positional's index, or -1 when there are fewer than two. For
            // example, {app.apk, KEY, --user, a@b} yields positionals 0 and 1, so the index is 1.
            var apiKeyIndex = Positionals(args).Skip(1).DefaultIfEmpty(-1).First();
            ApiKey = apiKeyIndex < 0 ? null : args[apiKeyIndex];

            if (ApiKey.IsNullOrWhiteSpace())
            {
                throw new ConsoleException(ExitCode.InvalidOptions, "Input didn't contain required parameters.");
            }

            Locale = Locale.IsNullOrWhiteSpace() ? "en-US" : Locale;
            Series = Series.IsNullOrWhiteSpace() ? "master" : Series;
        }

        /// <summary>
        /// Leaves what the anonymous options parse: the submit-only options, their values and the
        /// api key, the second positional token, are taken out.
        /// </summary>
        static string[] RemoveSubmitOnly(string[] args)
        {
            // This holds at most one index, so Contains below matches nothing when no key was
            // given.
            var apiKeyIndex = Positionals(args).Skip(1).Take(1).ToArray();
            // Only the first --user and --devices, each with the token right after it, are
            // removed.
            var userIndex = Array.IndexOf(args, "--user");
            var devicesIndex = Array.IndexOf(args, "--devices");
            var flags = new[] { "--priority", "--test-chunk", "--fixture-chunk" };

            // Flags are matched by value, so every occurrence of each flag is dropped.
            return args.Where((x, i) => !apiKeyIndex.Contains(i) && !flags.Contains(x)
                    && (userIndex < 0 || (i != userIndex && i != userIndex + 1))
                    && (devicesIndex < 0 || (i != devicesIndex && i != devicesIndex + 1)))
                .ToArray();
        }

        static IEnumerable<int> Positionals(string[] args)
        {
            for (var i = 0; i < args.Length; i++)
            {
                int count;
                if (ValueCounts.TryGetValue(args[i], out count))
                {
                    // With the loop's i++, this steps past the option's values. For example,
                    // --keystore at index 2 sets i to 6, so index 7 is examined next.
                    i += count;
                }
                else if (!args[i].StartsWith("--"))
                {
                    yield return i;
                }
            }
        }

        static string ValueOf(string option, string[] args)
        {
            var index = Array.IndexOf(args, option);
            // Null when the option is absent or is the last token.
            return index < 0 ? null : args.Skip(index + 1).FirstOrDefault();
        }
    }
}
