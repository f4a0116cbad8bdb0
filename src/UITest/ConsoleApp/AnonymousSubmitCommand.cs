/*
 * Validates an app package and its test assemblies, optionally re-signs an Android package and
 * builds a test-server package, then uploads everything anonymously and can poll the service until
 * the run ends. PostData runs the whole pipeline in order: file checks, Android signing, optional
 * dSYM checks, test discovery, NUnit filter parameters, hash negotiation, multipart upload, an
 * optional browser launch and the status-polling loop. The `files` list accumulates through these
 * stages: it starts with the directory's DLLs and may gain the test-server package, and later
 * steps hash, filter and upload it. Failures surface as ConsoleException with a specific ExitCode.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

using Xamarin.UITest.Shared;
using Xamarin.UITest.Shared.Android;
using Xamarin.UITest.Shared.Android.Commands;
using Xamarin.UITest.Shared.AssemblyAnalysis;
using Xamarin.UITest.Shared.Artifacts;
using Xamarin.UITest.Shared.Dependencies;
using Xamarin.UITest.Shared.Execution;
using Xamarin.UITest.Shared.Extensions;
using Xamarin.UITest.Shared.Hashes;
using Xamarin.UITest.Shared.Http;
using Xamarin.UITest.Shared.Json;
using Xamarin.UITest.Shared.Logging;
using Xamarin.UITest.Shared.Processes;

using Newtonsoft.Json;

namespace Xamarin.UITest.ConsoleApp
{
	/// <summary>
	/// Console command exposed under the name asubmit; the host gets an options object from
	/// GetOption and passes it back to Execute.
	/// </summary>
	public class AnonymousSubmitCommand : ICommand
	{
		/// <summary>
		/// One static translator is shared by all instances and used to parse the upload reply and
		/// each status reply.
		/// </summary>
		static readonly JsonTranslator JsonTranslator = new JsonTranslator();
		readonly SubmitShared _submitShared;
		readonly ILogger _logger;

		/// <summary>
		/// The command's own logger is also handed to SubmitShared, so messages from the shared
		/// helpers go to the same logger.
		/// </summary>
		public AnonymousSubmitCommand(ILogger logger)
		{
			_logger = logger;
			_submitShared = new SubmitShared(_logger);
		}

		public string CommandSummary
		{
			get
			{
				return "Anonymously submit application to Xamarin Test cloud";
			}
		}

		public string CommandSyntax
		{
			get
			{
				return string.Join("\n",
					"<apk / ipa> [options]",
					string.Empty,
					"Options:",
					string.Empty,
					" --assembly-dir <directory>      - Directory containing test assemblies. [ Default: apk / ipa directory ]",
					" --app-name <name>               - App name to create or add test to.",
					" --async                         - Don't wait for cloud test run to complete.",
					" --category <nunit-category>     - NUnit category to run. (Can be used multiple times)",
					" --fixture <nunit-fixture>       - NUnit fixture / namespace to run. (Can be used multiple times)",
					" --endpoint <cloud-endpoint>     - Post tests to a different endpoint.",
					" --locale <locale>               - System language. [ Default: en-US ]",
					" --nunit-xml <file-name>         - Output NUnit xml report to target file.",
					" --series <series>               - Test series. [ Default: master ]",
					" --dsym <directory>              - Optional dSYM directory for iOS crash symbolication.",
					" --no-browser                    - Supresses opening browser for additional information.",
                    " --keystore <storefile> <storepass> <keyalias> <keypass> - apk only, resign before submit (Use when apk must signed with specific key)",
                    "       <storefile>    - location of keystore",
                    "       <storepass>    - password for keystore integrity",
                    "       <keyalias>     - alias for key in keystore",
                    "       <keypass>      - password for private key",
                    " --sign-info <file>              - Use Signing Info file for signing the test server",
					string.Empty);
			}
		}

		public string CommandName
		{
			get
			{
				return "asubmit";
			}
		}

		/// <summary>
		/// Parsing happens inside the AnonymousSubmitOptions constructor; this method only wraps
		/// the raw arguments.
		/// </summary>
		public ICommandOption GetOption(string[] commandArgs)
		{
			return new AnonymousSubmitOptions(commandArgs);
		}

		/// <summary>
		/// Any ICommandOption that is not AnonymousSubmitOptions, including null, ends with
		/// InvalidOptions before any file is touched.
		/// </summary>
		public void Execute(ICommandOption o)
		{
			var options = o as AnonymousSubmitOptions;

			if (options == null) 
			{
				throw new ConsoleException (ExitCode.InvalidOptions, "Incorrect options.");
			}

			PostData (options);
		}

		/// <summary>
		/// Every check that can fail cheaply runs before any network call, so a bad path never
		/// reaches the upload.
		/// </summary>
		void PostData(AnonymousSubmitOptions options)
		{
			var app = new FileInfo (options.AppPath);

			if (!app.Exists) {
				throw new ConsoleException (ExitCode.AppFileNotFound, string.Format ("Apk / ipa file doesn't exist: {0}", options.AppPath));
			}

			var directory = new DirectoryInfo (options.AssemblyDirectory);

			if (!directory.Exists) {
				throw new ConsoleException (ExitCode.AssemblyDirectoryNotFound, string.Format ("Assembly directory doesn't exist: {0}", directory));
			}

			// Only top-level *.dll files are collected; GetFiles is called without a search
			// option, so subdirectories are not searched.
			var files = new List<FileInfo> ();
			files.AddRange (directory.GetFiles ("*.dll"));

			if (!files.Any (x => _submitShared.IsNUnitFrameworkDll (x))) {
				throw new ConsoleException (ExitCode.NUnitNotFound,
					"Unable to find the nunit.framwork.dll in the assembly directory. " +
					"In Xamarin Studio you may have to right-click on the nunit.framework " +
					"reference and choose Local Copy for it to be included in the output directory.");
			}

			if (!files.Any (x => _submitShared.IsXamarinUITestDll (x))) {
				throw new ConsoleException (ExitCode.UITestNotFound, "Unable to find the Xamarin.UITest.dll in the assembly directory. This is required for a successful test run.");
			}

			// A third DLL is required besides the NUnit framework and UITest assemblies. For
			// example, a directory holding only nunit.framework.dll and Xamarin.UITest.dll has a
			// count of 0 and fails here.
			if (files.Count (x => !_submitShared.IsNUnitFrameworkDll (x) && !_submitShared.IsXamarinUITestDll (x)) < 1) {
				throw new ConsoleException (ExitCode.TestAssembliesNotFound, "Unable to any potential test assemblies in the assembly directory. If the test assembly is not in the same folder as the ipa / apk, make sure to specify the location using the --assembly-dir flag.");
			}

			// The Android branch runs only for a .apk extension, compared case-insensitively; an
			// .ipa skips it and is uploaded unchanged.
			if (string.Equals (app.Extension, ".apk", StringComparison.InvariantCultureIgnoreCase)) 
			{
				var factory = new DefaultAndroidFactory ();
				var logger = new LoggerFacade ();
				var processRunner = factory.BuildProcessRunner (logger);
				var executor = factory.BuildExecutor (processRunner, logger);

			    var apk = new ApkFile (app.FullName, executor);
                // Runs before either signing path, so an apk rejected here produces no signing
                // artifacts.
                apk.EnsureNoSharedRuntime();

                // A signing-info file takes precedence over --keystore; in this branch only the
                // test server is built and app keeps pointing at the original apk.
                if (!options.SigningInfoFile.IsNullOrWhiteSpace()) 
                {
                    var signFile = new FileInfo(options.SigningInfoFile);
                    if (!signFile.Exists) 
                    {
                        throw new ConsoleException (ExitCode.SignInfoFileNotFound, string.Format ("Signing info file doesn't exist: {0}", options.SigningInfoFile));
                    }

                    var artifactFolder = new ArtifactFolder(logger, signFile, app);
                    var testServerFactoryWithSi = new AndroidTestServerFactory(logger, executor);
                    var testServerApk = testServerFactoryWithSi.BuildTestServerWithSi(apk, signFile, artifactFolder);

                    // The callback receives the artifact path and moves the built test server
                    // there; the path CreateArtifact returns is what gets uploaded.
                    var testServerApkPath = artifactFolder.CreateArtifact ("AndroidTestServer.apk", x => 
                        {
                            File.Move (testServerApk.ApkPath, x);
                        });

                    files.Add(new FileInfo(testServerApkPath));            
                }
                else
                {
				    KeyStore keyStore;
				    ArtifactFolder targetFolder;
                    // With --keystore the app is re-signed with the user's key; without it a
                    // development keystore is created and used.
                    if (!options.KeyStoreFile.IsNullOrWhiteSpace()) 
				    {
					    var keyStoreFile = new FileInfo (options.KeyStoreFile);
					    if (!keyStoreFile.Exists) 
					    {
						    throw new ConsoleException (ExitCode.KeyStoreNotFound, string.Format ("Keystore does not exist: {0}", options.KeyStoreFile));
					    }

					    targetFolder = new ArtifactFolder (_logger, keyStoreFile, app, options.KeyAlias);

					    keyStore = new KeyStore (executor, keyStoreFile, options.KeyAlias, options.StorePass, options.KeyPass);
				    } 
                    else 
				    {
					    targetFolder = new ArtifactFolder (logger, app);

					    // The development keystore uses the alias androiddebugkey with both
					    // passwords set to android, and the KeyStore below is built with the same
					    // values, so the two must change together.
					    var keyStorePath = targetFolder.CreateArtifact ("dev.keystore", p => 
					    {
						    var generator = new CommandGenerateDevKeyStore (p, "androiddebugkey", "android", "android");
						    executor.Execute (generator);
					    });

					    keyStore = new KeyStore (executor, new FileInfo(keyStorePath), "androiddebugkey", "android", "android");
				    }

				    var resignedApkFile = keyStore.ResignApk (targetFolder, app.FullName);

                    var resignedApkPath = targetFolder.CreateArtifact
                    (
                        string.Format
                        (
                            "{0}_resigned.apk",
                            Path.GetFileNameWithoutExtension(app.FullName)
                        ),
                        x => 
                        {
                            File.Move (resignedApkFile.ApkPath, x);
                        }
                    );

                    // From here on app is the re-signed copy, so hashing, the app_file form
                    // field and app_filename all refer to it instead of the input apk.
                    app = new FileInfo(resignedApkPath);

				    var testServerFactory = new AndroidTestServerFactory (logger, executor);

				    // The test server is built from the re-signed apk with the same keystore, so
				    // both packages carry the same signature.
				    var testServerApk = testServerFactory.BuildTestServer (new ApkFile (app.FullName, executor), keyStore, targetFolder);

				    var testServerApkPath = targetFolder.CreateArtifact ("AndroidTestServer.apk", x => 
				    {
					    File.Move (testServerApk.ApkPath, x);
				    });

                    // The test-server apk joins `files`, so it is hashed and uploaded, but the
                    // .dll filter used for test discovery keeps it out of chunking.
                    files.Add(new FileInfo(testServerApkPath));
                }
			}

			// Get the test parameters
			var testParameters = new Dictionary<string, object> ();
			// Stays null unless --dsym is given; later steps drop it from hashing and leave the
			// dsym fields out of the form.
			FileInfo dSymFile = null;

			if (!options.DSymFilePath.IsNullOrWhiteSpace ()) {
				// Validate the directory
				var dSymDirectory = new DirectoryInfo (options.DSymFilePath);
				if (!dSymDirectory.Exists) {
					throw new ConsoleException (ExitCode.dSymNotFoundOrNotDirectory, "dSYM directory must exist and be a directory.");
				}

				// The directory itself must end in .dsym, in any letter case, for example
				// MyApp.app.dSYM.
				if (!dSymDirectory.Extension.Equals (".dsym", StringComparison.InvariantCultureIgnoreCase)) {
					throw new ConsoleException (ExitCode.dSymDirectoryWrongExtension, "dSYM directory must have the extension dsym.");
				}

				// Validate the DWARF location
				var dwarfDirectory = Path.Combine (dSymDirectory.FullName, "Contents", "Resources", "DWARF");
				var dwarfFiles = Directory.EnumerateFiles (dwarfDirectory).ToArray ();

				// Exactly one file must sit in Contents/Resources/DWARF; any other count throws
				// with the list of files found.
				if (dwarfFiles.Length != 1) {
					throw new ConsoleException (ExitCode.dSymContainsMorethanOneDwarf, string.Format ("dSYM contains more than one file in Contents/Resources/DWARF:\n{0}", string.Join (Environment.NewLine, dwarfFiles)));
				}

				// dSymFile holds that single DWARF file, which is later hashed and sent as
				// dsym_file.
				dSymFile = new FileInfo(dwarfFiles.Single());

				testParameters.Add("crash_reporting", "true");
			}

			// Chunk lists are sent separately from the grouped tests: one array of test targets
			// per method and one per fixture.
			Dictionary<string, object> possibleChunks;

			try 
			{
				// The extension match is case-sensitive and leaves out the test-server apk.
				var all = files.Where (x => x.Extension == ".dll").Select (x => x.FullName).ToArray ();

				possibleChunks = new Dictionary<string, object> ();
				possibleChunks.Add ("method", GetChunks (all, directory, new TestMethodChunker ()).Select(x => x.TestTarget).ToArray ());
				possibleChunks.Add ("fixture", GetChunks (all, directory, new FixtureChunker ()).Select (x => x.TestTarget).ToArray ());
			} 
			catch (Exception ex) 
			{
				// Any failure during test discovery becomes TestChunkingFailed with the original
				// exception kept as the inner exception.
				throw new ConsoleException (ExitCode.TestChunkingFailed, "Test chunking failed.", ex);
			}

			try 
			{
				var all = files.Where (x => x.Extension == ".dll").Select (x => x.FullName).ToArray ();

				var chunkers = new ITestChunker[]
				{
					new TestMethodChunker (),
					new FixtureChunker ()
				};

				var finder =  new TestFinder (directory);
				// GroupTests receives both chunkers at once, and its result is sent as the tests
				// parameter next to possible_chunks.
				var tests = finder.GroupTests (chunkers, all);

				testParameters.Add ("tests", tests);
			} 
			catch (Exception ex) 
			{
				throw new ConsoleException (ExitCode.TestChunkingFailed, "Test chunking failed.", ex);
			}

            var nunitOptions = new List<string>();

			// Categories become one NUnit include filter, for example Smoke and Login give
			// -include="Smoke,Login".
			if (options.Categories.Any()) {
                nunitOptions.Add(string.Format ("-include=\"{0}\"", string.Join (",", options.Categories)));
			}

			if (options.Fixtures.Any()) {
                nunitOptions.Add(string.Format ("-run=\"{0}\"", string.Join (",", options.Fixtures)));
			}

            // Both filters are joined with a space, for example -include="Smoke" -run="App.Tests";
            // nunit_parameters is sent only if at least one filter exists.
            if (nunitOptions.Any()) {
                testParameters.Add ("nunit_parameters", string.Join(" ", nunitOptions));
            }
				
			if (options.SampleData) {
				testParameters.Add ("sample_data", "true");
			}

			//Build the client
			var headers = new Dictionary<string, string>
			{
				{ "uploader_version", "5" }
			};

			// The endpoint must be an absolute URI; a relative or malformed value makes the Uri
			// constructor throw before any request is made.
			var uri = new Uri(options.Endpoint, UriKind.Absolute);
			var client = new HttpClient(
				new LoggerFacade (new ConsoleLogConsumer (false, false)),
				uri, 
				headers);

			var hashHelper = new HashHelper();

			// Get the hash for the provided files
			var filesToHash = files.Concat(new[] { app, dSymFile }).Where(x => x != null).ToArray ();
			var fileHashes = filesToHash.ToDictionary (x => x.FullName, x => hashHelper.GetSha256Hash (x).ToLowerInvariant ());

			// Determine which hashes we already have
			_logger.Info ("Negotiating file upload to Xamarin Test Cloud.");
			var uploadNegotiation = _submitShared.NegotiateFileHashes (app, files, dSymFile, client, hashHelper, fileHashes);

			// Any status of 400 or above ends the command before upload.
			if (uploadNegotiation.StatusCode >= (int)HttpStatusCode.BadRequest) 
			{
				throw new ConsoleException(ExitCode.UploadNegotiationFailed, string.Format("Upload negotiation failed. Response: {0}\n", uploadNegotiation));
			}

			_logger.Info (string.Format("Posting to {0}\n", uri.Combine ("anonymous_uploads")));

			_submitShared.TeamCityWrite("Uploading tests to Xamarin Test Cloud", TeamCityMessageType.Start);

			// The negotiation reply is read as a map of strings to booleans and passed, together
			// with the hashes, to FormFileOrHash and FilterFiles when the form is built.
			var existingFiles = JsonConvert.DeserializeObject<Dictionary<string, bool>> (uploadNegotiation.Contents);

			var formFileFiles = files.Select (x => new FormFile (x, "application/octet-stream")).ToArray ();
			// The paths field lists the name of every file, including any the FilterFiles call
			// leaves out of the files field.
			var form = new Dictionary<string, object> 
			{
				{ "app", options.AppName },
				{ "mono", "true" },
				{ "app_explorer", "false" },
				{ "app_file", _submitShared.FormFileOrHash(new FormFile(app, "application/octet-stream"), existingFiles, fileHashes) },
				{ "app_filename", app.Name },
				{ "files", _submitShared.FilterFiles (formFileFiles, existingFiles, fileHashes) },
				{ "paths", files.Select(x => x.Name).ToArray() },
				{ "test_parameters", testParameters },
				{ "locale", options.Locale },
				{ "series", options.Series },
				{ "possible_chunks", possibleChunks }
			};

			if (dSymFile != null) 
			{
				form.Add ("dsym_file", _submitShared.FormFileOrHash (new FormFile (dSymFile, "application/octet-stream"), existingFiles, fileHashes));
				form.Add ("dsym_filename", dSymFile.Name);
			}

			if (options.Debug) {
				_logger.Info ("Request parameters:");
				_logger.Info (string.Empty);

				// Only values of type Dictionary<string, string> are expanded key by key; every
				// other value is written using its default string form.
				foreach (var p in form) 
				{
					if (p.Value is Dictionary<string, string>) 
					{
						_logger.Info (string.Format("{0}:", p.Key));

						foreach (var tp in (Dictionary<string, string>)p.Value) 
						{
							_logger.Info (string.Format(" {0} : {1}", tp.Key, tp.Value));
						}
					} 
					else 
					{
						_logger.Info (string.Format(" {0} : {1}", p.Key, p.Value));
					}
				}

				_logger.Info (string.Empty);
			}

			// The 1000-second span and the count of 5 are passed unchanged to
			// PostMultipartWithRetry, with progress reported to the console.
			var result = client.PostMultipartWithRetry(
				"anonymous_uploads", form, 
				new ConsoleUploadProgressReporter (),
				ExceptionPolicy.CatchServerHttpErrors,
				TimeSpan.FromSeconds(1000),
				5);

			_submitShared.TeamCityWrite("Uploading tests to Xamarin Test Cloud", TeamCityMessageType.Finish);

			// The Finish message is written before this check, so an upload failure still closes
			// the upload block.
			if (result.StatusCode >= (int)HttpStatusCode.BadRequest) {
				throw new ConsoleException(ExitCode.UploadFailed, string.Format("Upload failed. Response:\n{0}", result));
			}

			_logger.Info (string.Format ("{0}Upload complete.{0}", Environment.NewLine));

			var anonymousUploadResult = JsonTranslator.Deserialize<AnonymousUploadResult>(result.Contents);

			if (!anonymousUploadResult.LaunchUrl.IsNullOrWhiteSpace()) {
				Uri launchUri;
				// Only absolute http or https URLs are passed to Process.Start; any other value,
				// or --no-browser, is printed for the user instead.
				var isWebUrl = Uri.TryCreate (anonymousUploadResult.LaunchUrl, UriKind.Absolute, out launchUri)
					&& (launchUri.Scheme == Uri.UriSchemeHttp || launchUri.Scheme == Uri.UriSchemeHttps);

				if (options.NoBrowser || !isWebUrl) {
					_logger.Info("Start the test run on: " + anonymousUploadResult.LaunchUrl);
				}
				else {
					Process.Start (anonymousUploadResult.LaunchUrl);
				}
			}

			// With --async the command returns after printing the upload Id and never polls for
			// status.
			if (options.Async) {
				_logger.Info (string.Format ("Skipping wait for cloud execution. Upload Id: {0}", anonymousUploadResult.Id));
			} else {
				//Poll for completion
				var complete = false;
				// Limits how many extra polls may wait for a missing report after the run ends.
				// Starting at 100, each such poll decrements once, so polls 1 to 100 reduce it to
				// 0 and the 101st throws, after about 1000 seconds of sleeping.
				var noReportCount = 100;

				_submitShared.TeamCityWrite("Running tests in Xamarin Test Cloud", TeamCityMessageType.Start);

				do 
				{
					var statusResult = GetTestRunStatus (anonymousUploadResult);

					if (statusResult.StatusCode >= (int)HttpStatusCode.BadRequest) {
						throw new ConsoleException(ExitCode.JobStatusRetrivalFailed, string.Format("Getting job status failed.\n{0}", statusResult.Contents));
					}

					if (options.Debug) {
						_logger.Info (statusResult.Contents);
					}

					var testRun = JsonTranslator.Deserialize<StatusResult>(statusResult.Contents);

					// Whenever a status carries a reports URL, the reports are downloaded and
					// merged again, so the output file is rewritten on each such poll until the
					// loop ends.
					if (_submitShared.NeedsNUnitReport(options.NUnitXmlPath) && !testRun.NunitReportsUrl.IsNullOrWhiteSpace()) 
					{
						if (!options.NUnitXmlPath.IsNullOrWhiteSpace())
						{
							var reports = _submitShared.DownloadNUnitReports(testRun.NunitReportsUrl);
							var output = _submitShared.MergeNUnitReports(reports, options.NUnitXmlPath);

							_logger.Info(string.Format("Saving report to: {0}", output.FullName));
							_submitShared.TeamCityWrite(output.FullName, TeamCityMessageType.NUnitReport);
						}
						else if (_submitShared.IsRunningTeamCity()) 
						{
							// TeamCity output
							var tcReports = _submitShared.DownloadNUnitReports(testRun.NunitReportsUrl);
							// With no --nunit-xml path, null is passed as the target, and the path
							// of the merged file that comes back is written as an NUnit report
							// message.
							var tcOutput = _submitShared.MergeNUnitReports(tcReports, null);

							_logger.Info(string.Format("Saving report to: {0}", tcOutput.FullName));
							_submitShared.TeamCityWrite(tcOutput.FullName, TeamCityMessageType.NUnitReport);
						}
				    }

					// Only finished, cancelled and invalid end polling; every other status keeps
					// the loop going.
					complete = new string[]{ "finished", "cancelled", "invalid"}.Contains (testRun.Status);

					// A finished run without a reports URL is treated as still running while a
					// report is needed, which keeps the loop polling until the report appears or
					// the counter runs out.
					if (complete && _submitShared.NeedsNUnitReport(options.NUnitXmlPath) && testRun.NunitReportsUrl.IsNullOrWhiteSpace ()) {
						if (noReportCount <= 0) {
							throw new ConsoleException (ExitCode.NUnitReportNotReturned, "NUnit report was never returned from server.");
						}

						_logger.Info(string.Format("Status: {0}", SubmitShared.StatusType.Waiting));
						_submitShared.TeamCityWrite(SubmitShared.StatusType.Waiting, TeamCityMessageType.Message);
						noReportCount--;
						complete = false;
					} 
					else 
					{
						_logger.Info (string.Format ("Status: {0}", testRun.StatusDescription));
						_submitShared.TeamCityWrite(testRun.StatusDescription, TeamCityMessageType.Message);
					}

					// Polls are 10 seconds apart, on top of the time each status request takes.
					if (!complete) {
						Thread.Sleep (TimeSpan.FromSeconds (10));
					} 
					else if (testRun.Status == "finished") 
					{
						//Results
						var uiTestData = testRun.UiTestData ?? new UITestData();
						var scenariosData = uiTestData.Scenarios ?? new ScenariosData();
						var stepsData = uiTestData.Steps ?? new StepsData();

						_logger.Info (string.Empty);
						_logger.Info (string.Format ("Total scenarios: {0}", scenariosData.Total));
						_logger.Info (string.Format ("Passed: {0}", scenariosData.Passed));
						_logger.Info (string.Format ("Failed: {0}", scenariosData.Failed));
						_logger.Info (string.Format ("Skipped: {0}", scenariosData.Skipped));
						_logger.Info (string.Empty);
						_logger.Info (string.Format ("Total steps: {0}", stepsData.Total));

						if (!testRun.ShareLink.IsNullOrWhiteSpace ()) {
							_logger.Info (string.Empty);
							_logger.Info (string.Format ("Test report: {0}", testRun.ShareLink));
						}
					} else {
						throw new ConsoleException (ExitCode.JobFailed, string.Format ("Job stopped with status {0}", testRun.Status));
					}
				} while (!complete);

				_submitShared.TeamCityWrite("Running tests in Xamarin Test Cloud", TeamCityMessageType.Finish);
			}
		}

		/// <summary>
		/// Tests are collected from every given assembly into one array before the chunker splits
		/// them.
		/// </summary>
		TestChunk[] GetChunks(string[] assemblyFiles, DirectoryInfo assemblyDirectory, ITestChunker chunker)
		{
			var finder = new TestFinder (assemblyDirectory);
			var tests = assemblyFiles.SelectMany (finder.GetTests).ToArray ();
			return chunker.GetChunks(tests);
		}

		/// <summary>
		/// Each attempt builds a new client whose base is the run's status URL and requests it with
		/// an empty relative path.
		/// </summary>
		HttpResult GetTestRunStatus(AnonymousUploadResult uploadResult)
		{
			return _submitShared.RetryWebRequest (() => 
			{
				var getStatusClient = new HttpClient(_logger, new Uri(uploadResult.StatusUrl), null);
				var statusResult = getStatusClient.Get(string.Empty, ExceptionPolicy.CatchServerHttpErrors);

				// A 502 reply reaches RetryWebRequest as a WebException instead of a result; other
				// codes are returned, and the caller treats 400 or above as a failure.
				if (statusResult.StatusCode == (int)HttpStatusCode.BadGateway)
				{
					throw new WebException ("Bad gateway");
				}

				return statusResult;
			});
		}
	}
}
