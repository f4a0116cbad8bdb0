/*
 * Implements the gen-sign-info console command, which writes a test server's signing info for a
 * signed APK to a file named testserver.si. GetOption turns raw arguments into
 * GenerateSigningInfoFileOptions, and Execute accepts only that type. Execute builds a process
 * runner and executor from the Android factory. It wraps the keystore, APK and artifact folder
 * around them and has a test server built from these extract the signing info. Errors that mention
 * fingerprints become a clearer key-mismatch error, and all others propagate unchanged.
 */
using System;
using System.IO;
using Xamarin.UITest.Shared.Android;
using Xamarin.UITest.Shared.Artifacts;
using Xamarin.UITest.Shared.Execution;
using Xamarin.UITest.Shared.Logging;

namespace Xamarin.UITest.ConsoleApp
{
    public class GenerateSigningInfoFileCommand : ICommand
    {
        private readonly ILogger _logger;
        private readonly IAndroidFactory _factory;

        public GenerateSigningInfoFileCommand(ILogger logger, IAndroidFactory factory = null)
        {
            _logger = logger;
            // Falls back to DefaultAndroidFactory when no factory is passed, so callers may supply
            // only a logger.
            _factory = factory ?? new DefaultAndroidFactory();
        }

        public string CommandName => "gen-sign-info";
        public string CommandSummary => "Generate test server signing info";

        public string CommandSyntax
            => String.Join(
                Environment.NewLine,
                "<apk-signed> <keystorefile> <keystorepass> <keyAlias> <keypass> [options]",

                string.Empty,
                "Arguments:",
                "<apk-signed>   - application under test, signed",
                "<keystorefile> - location of keystore",
                "<keystorepass> - password for keystore integrity",
                "<keyalias>     - alias for key in keystore",
                "<keypass>      - password for private key",

                string.Empty,
                "Options:",
                string.Empty,
                " --dir <directory>  - Destination directory for signing info file. [ Default: apk directory ]");

        public void Execute(ICommandOption o)
        {
            var options = o as GenerateSigningInfoFileOptions;
            // Any other option type, or null, is rejected before anything is built.
            if (options == null)
            {
                throw new Exception("Incorrect option");
            }

            // The executor built here is shared by the keystore, the test server factory and the
            // APK wrapper below.
            var processRunner = _factory.BuildProcessRunner(_logger);
            var executor = _factory.BuildExecutor(processRunner, _logger);
            var keystoreFile = new FileInfo(options.KeyStoreFile);
            var apkFile = new FileInfo(options.Apk);
            var artifactFolder = new ArtifactFolder(_logger, apkFile, keystoreFile, options.KeyAlias);
            var keyStore = new KeyStore(executor, keystoreFile, options.KeyAlias, options.StorePass, options.KeyPass);
            var testServerFactory = new AndroidTestServerFactory(_logger, executor);
            var inputApk = new ApkFile(options.Apk, executor);

            try
            {
                var testServer = testServerFactory.BuildTestServer(inputApk, keyStore, artifactFolder);

                // The file name is fixed; only the directory comes from options.Dir.
                var pathToSigningInfoFile = Path.Combine(options.Dir, "testserver.si");
                testServer.ExtractSigningInfo(pathToSigningInfoFile);

                _logger.Info($"Signing info stored in {pathToSigningInfoFile}");
            }
            catch (Exception ex)
            {
                // A fingerprint error is reported as the APK not being signed with the key under
                // the given alias, and the original exception is kept as the inner exception.
                if (ex.Message.Contains("Fingerprints"))
                {
                    throw new Exception($"{options.Apk} is not signed with key stored under keyAlias: {options.KeyAlias}",
                        ex);
                }

                // A bare throw keeps the original stack trace.
                throw;
            }
        }

        public ICommandOption GetOption(string[] commandArgs) => new GenerateSigningInfoFileOptions(commandArgs);
    }
}
