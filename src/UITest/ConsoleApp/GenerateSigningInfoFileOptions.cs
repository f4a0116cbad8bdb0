/*
 * Parses the generate-signing-info-file arguments. The optional --dir flag and its value are
 * removed first, and any other '--' token is rejected. The first five remaining tokens are then
 * taken in fixed order as APK path, keystore file, store password, key alias and key password,
 * with errors raised as ConsoleExceptions carrying ExitCode.InvalidOptions.
 */
using System;
using System.IO;
using System.Linq;
using Xamarin.UITest.ConsoleApp.Exceptions;
using Xamarin.UITest.Shared.Extensions;

namespace Xamarin.UITest.ConsoleApp
{
    ///<summary> Represents the console args for the generate-signing-info-file command.</summary>
    ///<remarks>
    ///   command : generate-signing-info-file "path to .apk" "path to keystore" "keystore pwd" "key alias" "key pwd" [--dir "directory"]
    /// <para>  
    ///  The directory defaults to the APK's directory.
    ///
    /// </para>
    ///</remarks>
    public class GenerateSigningInfoFileOptions : ICommandOption
    {
        /// <summary> Gets or sets KeyAlias</summary>
        public string KeyAlias { get; set; }

        /// <summary> Gets or sets the password of keystore </summary>
        public string StorePass { get; set; }

        /// <summary>
        /// Gets or sets the key store file
        /// </summary>
        ///<value> the file of key store</value>
        public string KeyStoreFile { get; set; }

        ///<summary> Gets or sets the file of apk</summary>
        public string Apk { get; set; }

        ///<summary> Gets or sets the directory to store signing info file</summary>
        public string Dir { get; set; }

        ///<summary> Gets or sets the password of key used for resign app</summary>
        public string KeyPass { get; set; }

        ///<summary>
        /// constracts a new instance of <see cref="GenerateSigningInfoFileOptions"/> class
        /// </summary>
        /// <param name="args">arguments from command line</param>
        public GenerateSigningInfoFileOptions(string[] args)
        {

            // The token after --dir is taken as its value whatever it is. Only the first --dir is
            // removed, so a second one is reported as unknown.
            int dirIndex = Array.IndexOf(args, "--dir");
            if (dirIndex >= 0)
            {
                Dir = args.Skip(dirIndex + 1).FirstOrDefault();
                args = args.Where((x, i) => i != dirIndex && i != (dirIndex + 1)).ToArray();
            }


            var unknownOptions = args.Where(x => x.StartsWith("--", StringComparison.InvariantCultureIgnoreCase)).ToArray();
            if (unknownOptions.Any())
            {
                throw new ConsoleException(ExitCode.InvalidOptions, $"Unknown option: {string.Join(", ", unknownOptions)}");
            }

            // Fewer than five positional tokens fail; tokens past the fifth are ignored.
            if (args.Length < 5)
            {
                throw new ConsoleException(ExitCode.InvalidOptions, "Input didn't contain required parameters.");
            }

            // Positions are fixed, so values given in the wrong order are not detected here.
            Apk = args[0];
            KeyStoreFile = args[1];
            StorePass = args[2];
            KeyAlias = args[3];
            KeyPass = args[4];

            // Without --dir, the output directory is the one containing the APK, resolved to a
            // full path.
            if (Dir.IsNullOrWhiteSpace())
            {
                Dir = new FileInfo(Apk).DirectoryName;
            }
        }
    }
}
