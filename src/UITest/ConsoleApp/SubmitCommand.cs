/*
 * Submits a mobile app package and its UI test assemblies to a cloud test service, then optionally
 * waits for the run and reports its outcome. SubmitCommand exposes the command's name and help
 * text, and turns arguments into SubmitOptions. PostData then runs in order: it validates the app
 * and assembly files, and for an .apk it re-signs the package and builds a test server. It gathers
 * an optional dSYM file and builds the test parameters. It negotiates file hashes, posts a
 * multipart upload, and polls the status endpoint until the run ends. Every failure surfaces as a
 * ConsoleException carrying a specific ExitCode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Threading;
using Xamarin.UITest.Shared;
using Xamarin.UITest.Shared.AssemblyAnalysis;
using Xamarin.UITest.Shared.Extensions;
using Xamarin.UITest.Shared.Http;
using Xamarin.UITest.Shared.Hashes;
using Xamarin.UITest.Shared.Json;
using Xamarin.UITest.Shared.Logging;
using Xamarin.UITest.Shared.Android;
using Xamarin.UITest.Shared.Android.Commands;
using Xamarin.UITest.Shared.Artifacts;
using Xamarin.UITest.Shared.Dependencies;
using Xamarin.UITest.Shared.Execution;
using Xamarin.UITest.Shared.Processes;


namespace Xamarin.UITest.ConsoleApp
{
	public class SubmitCommand : ICommand
	{
		private readonly SubmitShared _submitShared;

		private readonly ILogger _logger;

		/// <summary>
		/// The shared helper is built from the same logger, so negotiation, report and TeamCity
		/// messages go through the caller's logger.
		/// </summary>
		public SubmitCommand (ILogger logger)
		{
			_logger = logger;
			_submitShared = new SubmitShared (logger);
		}

		public string CommandSummary
		{
			get { return "Submit application to Xamarin Test cloud"; }
		}

		public string CommandSyntax
		{
			get
			{
				// Help text is joined with "\n" rather than Environment.NewLine, so it prints the
				// same way on every platform.
				return string.Join ("\n",
					"<apk / ipa> <api-key> [options]",
					string.Empty,
					"Options:",
					string.Empty,
					" --user <email>                  - Email address of the user uploading",
					" --assembly-dir <directory>      - Directory containing test assemblies. [ Default: apk / ipa directory ]",
					" --devices <selection-id>        - Device selection id from the Test Cloud upload dialog.",
					" --app-name <name>               - App name to create or add test to.",
					" --async                         - Don't wait for cloud test run to complete.",
					" --sample-data                   - Enable experimental performance sampling.",
					" --category <nunit-category>     - NUnit category to run. (Can be used multiple times)",
					" --fixture <nunit-fixture>       - NUnit fixture / namespace to run. (Can be used multiple times)",
					" --endpoint <cloud-endpoint>     - Post tests to a different endpoint.",
					" --locale <locale>               - System language. [ Default: en-US ]",
					" --nunit-xml <file-name>         - Output NUnit xml report to target file.",
					" --series <series>               - Test series. [ Default: master ]",
					" --dsym <directory>              - Optional dSYM directory for iOS crash symbolication.",
					" --keystore <storefile> <storepass> <keyalias> <keypass> - apk only, resign before submit (Use when apk must signed with specific key)",
					"       <storefile>    - location of keystore",
					"       <storepass>    - password for keystore integrity",
					"       <keyalias>     - alias for key in keystore",
					"       <keypass>      - password for private key",
					" --sign-info <file>              - Use Signing Info file for signing the test server",
					" --priority                      - High priority test execution",
					" --test-chunk                    - Send the tests as one chunk per test method.",
					" --fixture-chunk                 - Send the tests as one chunk per fixture.",
					string.Empty
				);
			}
		}

		public string CommandName
		{
			get { return "submit"; }
		}

		public ICommandOption GetOption(string[] commandArgs)
		{
			return new SubmitOptions (commandArgs);
		}

		/// <summary>
		/// Only the SubmitOptions produced by GetOption are accepted; any other ICommandOption is
		/// rejected with InvalidOptions before any file is touched.
		/// </summary>
		public void Execute(ICommandOption o)
		{
			var options = o as SubmitOptions;
			if (options == null)
			{
				throw new ConsoleException(ExitCode.InvalidOptions, "Incorrect options.");
			}

			PostData(options);
		}

		/// <summary>
		/// Runs the whole submission, from validation through upload to the final status. It
		/// returns normally on success or with --async, and throws a ConsoleException otherwise.
		/// </summary>
		private void PostData(SubmitOptions options)
		{
			// Throws on invalid app file extension
			_submitShared.FileIsApkOrIpa(options.AppPath);

			// The extension check above runs before the existence check, so a missing file with a
			// wrong extension reports the extension problem.
			var app = new FileInfo(options.AppPath);

			if (!app.Exists)
			{
				throw new ConsoleException(ExitCode.AppFileNotFound, string.Format ("Apk / ipa file doesn't exist: {0}", options.AppPath));
			}

			var assemblyDir = new DirectoryInfo(options.AssemblyDirectory);
			if (!assemblyDir.Exists)
			{
				throw new ConsoleException(ExitCode.AssemblyDirectoryNotFound, string.Format("Assembly directory doesn't exist: {0}", assemblyDir));
			}

			// Starts from every .dll in the assembly directory; the test-app assemblies found next
			// are only a fallback source for the framework checks.
			var dlls = new List<FileInfo>();
			dlls.AddRange(assemblyDir.GetFiles("*.dll"));

			// Getting List of dlls In Test app Directory

			List<Tuple<FileInfo, bool>> testAppDlls = _submitShared.SearchTestAppAssemblies(app);

			// If the directory lacks nunit.framework, a flagged copy from the app's own assemblies
			// is borrowed into dlls; only when neither source has one does the command fail.
			if (!dlls.Any(x => _submitShared.IsNUnitFrameworkDll(x)))
			{
				if (!testAppDlls.Any(x => x.Item2 && _submitShared.IsNUnitFrameworkDll(x.Item1)))
				{
					throw new ConsoleException(ExitCode.NUnitNotFound, "Unable to find the nunit.framwork.dll in the assembly directory. In Xamarin Studio you may have to right-click on the nunit.framework reference and choose Local Copy for it to be included in the output directory.");
				}

				dlls.AddRange(testAppDlls.Where(x => x.Item2 && _submitShared.IsNUnitFrameworkDll(x.Item1)).Select(x => x.Item1));
			}

			// Same fallback as for NUnit, applied to Xamarin.UITest.dll.
			if (!dlls.Any(x => _submitShared.IsXamarinUITestDll(x)))
			{
				if (!testAppDlls.Any(x => x.Item2 && _submitShared.IsXamarinUITestDll(x.Item1)))
				{
					throw new ConsoleException(ExitCode.UITestNotFound, "Unable to find the Xamarin.UITest.dll in the assembly directory. This is required for a successful test run.");
				}

				dlls.AddRange(testAppDlls.Where(x => x.Item2 && _submitShared.IsXamarinUITestDll(x.Item1)).Select(x => x.Item1));
			}

			// Counts the DLLs that could hold tests. For example, a directory holding only
			// nunit.framework.dll and Xamarin.UITest.dll gives 0, which sends the check to the
			// app's flagged assemblies.
			var potentialTestAssemblyCount =
				dlls.Count(x => !_submitShared.IsNUnitFrameworkDll(x) && !_submitShared.IsXamarinUITestDll(x));

			if (potentialTestAssemblyCount < 1)
			{
				if (!testAppDlls.Any(x => x.Item2 && !_submitShared.IsNUnitFrameworkDll(x.Item1) && !_submitShared.IsXamarinUITestDll(x.Item1)))
				{
					throw new ConsoleException(ExitCode.TestAssembliesNotFound, "Unable to any potential test assemblies in the assembly directory. If the test assembly is not in the same folder as the ipa / apk, make sure to specify the location using the --assembly-dir flag.");
				}
			}

			// Only an app with the .apk extension is re-signed and paired with a test server;
			// other packages go straight to the shared steps below.
			if (app.Extension == ".apk")
			{
				var factory = new DefaultAndroidFactory();

				var logger = new LoggerFacade();

				var procRunner = factory.BuildProcessRunner(logger);

				var executor = factory.BuildExecutor(procRunner, logger);

				var apk = new ApkFile(app.FullName, executor);

				// Runs before any signing work, so a rejected package stops the command before any
				// artifact is created.
				apk.EnsureNoSharedRuntime();

				// With a signing-info file, the app itself is left unsigned and only a test server
				// is built from that file. Without one, the app is re-signed and the test server
				// is signed with the same keystore.
				if (!options.SigningInfoFile.IsNullOrWhiteSpace())
				{
					var signingInfoFile = new FileInfo(options.SigningInfoFile);

					if (!signingInfoFile.Exists)
					{
						throw new ConsoleException(ExitCode.SignInfoFileNotFound, string.Format("Signing info file doesn't exist: {0}", options.SigningInfoFile));
					}

					var artifactFolder = new ArtifactFolder(logger, signingInfoFile, app);

					var testServerFactory = new AndroidTestServerFactory(logger, executor);

					var testServerApk = testServerFactory.BuildTestServerWithSi(apk, signingInfoFile, artifactFolder);

					// The built test server is moved into the artifact folder under a fixed name
					// and uploaded alongside the DLLs.
					var testServerApkPath = artifactFolder.CreateArtifact("AndroidTestServer.apk", x => File.Move(testServerApk.ApkPath, x));

					dlls.Add(new FileInfo(testServerApkPath));
				}
				else
				{
					ArtifactFolder artifactFolder;

					KeyStore keyStore;

					if (!options.KeyStoreFile.IsNullOrWhiteSpace())
					{
						var file = new FileInfo(options.KeyStoreFile);

						if (!file.Exists)
						{
							throw new ConsoleException(ExitCode.KeyStoreNotFound, string.Format("Keystore does not exist: {0}", options.KeyStoreFile));
						}

						// The keystore path and alias are passed to the artifact folder as well as
						// to the KeyStore used for signing.
						artifactFolder = new ArtifactFolder(_logger, file, app, options.KeyAlias);

						keyStore = new KeyStore(executor, file, options.KeyAlias, options.StorePass, options.KeyPass);
					}
					else
					{
						artifactFolder = new ArtifactFolder(logger, app);

						// Without a user keystore, a development keystore is generated inside the
						// artifact folder. Its alias and passwords are fixed and reused for the
						// KeyStore below.
						var generatedKeystore = artifactFolder.CreateArtifact("dev.keystore", p =>
						{
							executor.Execute<IProcessRunner, IJdkTools>(
								new CommandGenerateDevKeyStore(p, "androiddebugkey", "android", "android"));
						});
						keyStore = new KeyStore(executor, new FileInfo(generatedKeystore), "androiddebugkey", "android",
							"android");
					}

					// Re-signing comes first and the result replaces app, so the hashes, the
					// upload and the test server all use the re-signed package.
					var resignedApkFile = keyStore.ResignApk(artifactFolder, app.FullName);

					var resignedApkFilePath = artifactFolder.CreateArtifact(
						string.Format("{0}_resigned.apk", Path.GetFileNameWithoutExtension(app.FullName)),
						path => File.Move(resignedApkFile.ApkPath, path));

					app = new FileInfo(resignedApkFilePath);


					var testServerFactory = new AndroidTestServerFactory(logger, executor);

					// The test server is built from the re-signed apk with the same keystore, so
					// both packages carry one signature.
					var testServerApk = testServerFactory.BuildTestServer(
						new ApkFile(app.FullName, executor),
						keyStore, artifactFolder);

					var testServerApkPath = artifactFolder.CreateArtifact("AndroidTestServer.apk", x => File.Move(testServerApk.ApkPath, x));

					dlls.Add(new FileInfo(testServerApkPath));
				}
			}

			// Collects test_parameters for the upload; the dSYM, chunking, NUnit filter and
			// sampling steps below each add keys.
			var parameters = new Dictionary<string, object>();

			FileInfo dSymFile = null;

			if (!options.DSymFilePath.IsNullOrWhiteSpace())
			{
				var dSymDirectory = new DirectoryInfo(options.DSymFilePath);

				if (!dSymDirectory.Exists)
				{
					throw new ConsoleException(ExitCode.dSymNotFoundOrNotDirectory,
						"dSYM directory must exist and be a directory.");
				}

				// The comparison ignores case, so a directory named MyApp.app.dSYM passes.
				if (!dSymDirectory.Extension.Equals(".dsym", StringComparison.InvariantCultureIgnoreCase))
				{
					throw new ConsoleException(ExitCode.dSymDirectoryWrongExtension,
						"dSYM directory must have the extension dsym.");
				}

				var dwarfContentsDirectory = Path.Combine(dSymDirectory.FullName, "Contents", "Resources", "DWARF");

				var dwarfFiles = Directory.EnumerateFiles(dwarfContentsDirectory).ToArray();

				// Exactly one DWARF file is required; finding zero files or several both stop the
				// command.
				if (dwarfFiles.Length != 1)
				{
					throw new ConsoleException(ExitCode.dSymContainsMorethanOneDwarf,
						string.Format("dSYM contains more than one file in Contents/Resources/DWARF:\n{0}",
							string.Join(Environment.NewLine, dwarfFiles)));
				}

				dSymFile = new FileInfo(dwarfFiles.Single());

				// Crash reporting is switched on only when a dSYM was supplied.
				parameters.Add("crash_reporting", "true");
			}

			// Computes explicit chunk targets only when a chunking flag is set. If both flags are
			// set, fixture chunking is used here.
			if (options.TestChunk || options.FixtureChunk)
			{
				try
				{
					// Only .dll entries are scanned, so the test-server apk added earlier is left
					// out.
					string[] testSources = dlls.Where(x => x.Extension == ".dll").Select(x => x.FullName).ToArray();

					ITestChunker testChunker = new TestMethodChunker();
					if (options.FixtureChunk)
					{
						testChunker = new FixtureChunker();
					}

					var testFinder = new TestFinder(assemblyDir);
					var testGroup = testSources
						.SelectMany(testFinder.GetTests)
						.ToArray();

					var chunks = testChunker.GetChunks(testGroup);
					var chunkTargets = chunks.Select(x => x.TestTarget).ToArray();

					// The chunk targets go under their own key, separate from the grouped test
					// list built below.
					parameters.Add("test_chunks", chunkTargets);
				}
				catch (Exception ex)
				{
					throw new ConsoleException(ExitCode.TestChunkingFailed, "Test chunking failed.", ex);
				}
			}

			// Runs on every submission: tests are grouped by both chunkers regardless of the
			// flags. Any exception is reported as TestChunkingFailed, like the block above.
			try
			{
				string[] testSources = dlls.Where(x => x.Extension == ".dll").Select(x => x.FullName).ToArray();

				var testChunkers = new ITestChunker[]
				{
					new TestMethodChunker(),
					new FixtureChunker()
				};

				var testFinder = new TestFinder(assemblyDir);
				var testJson = testFinder.GroupTests(testChunkers, testSources);

				parameters.Add("tests", testJson);

				// Names the selected chunker. When both flags are set, the method chunker's name
				// is sent.
				if (options.TestChunk)
				{
					parameters.Add("chunker", new TestMethodChunker().Name);
				}
				else if (options.FixtureChunk)
				{
					parameters.Add("chunker", new FixtureChunker().Name);
				}
			}
			catch (Exception ex)
			{
				throw new ConsoleException(ExitCode.TestChunkingFailed, "Test chunking failed.", ex);
			}

			var nunitParameters = new List<string>();

			// With categories Smoke and Login and fixture App.Tests, these steps produce the
			// nunit_parameters value -include="Smoke,Login" -run="App.Tests".
			if (options.Categories.Any())
			{
				nunitParameters.Add(string.Format("-include=\"{0}\"", string.Join(",", options.Categories)));
			}

			if (options.Fixtures.Any())
			{
				nunitParameters.Add(string.Format("-run=\"{0}\"", string.Join(",", options.Fixtures)));
			}

			if (nunitParameters.Any())
			{
				parameters.Add("nunit_parameters", string.Join(" ", nunitParameters) );
			}

			if (options.SampleData)
			{
				parameters.Add("sample_data", "true");
			}

			//Additional HttpHeadersForUploader

			var httpHeaders = new Dictionary<string, string>()
			{
				{"uploader_version","6"}
			};

			//Adding Dll's in test app to testassemblies

			dlls = testAppDlls.Concat(dlls.Select(x => new Tuple<FileInfo, bool>(x, false)).ToList())
				.Select(x => x.Item1)
				.ToList();

			// A relative or malformed endpoint throws here, before any network call.
			var endpointUri = new Uri(options.Endpoint, UriKind.Absolute);

			// The client logs to the console without timestamps and sends the uploader_version
			// header with its requests.
			var httpClient = new HttpClient(new LoggerFacade(new ConsoleLogConsumer(showDateTime: false)), endpointUri, httpHeaders);

			var hashHelper = new HashHelper();

			// dlls now holds every test-app assembly followed by the checked list. The app and
			// dSYM are appended, and the null dSYM is dropped when none was given.
			FileInfo[] filesToUpload = dlls.Concat(new[] { app, dSymFile })
				.Where(x => x != null)
				.ToArray();

			// Maps each full path to its lower-case SHA-256 hex digest. This map drives both the
			// negotiation and the choice between sending a file or its hash.
			var files = filesToUpload.ToDictionary(x => x.FullName, x => hashHelper.GetSha256Hash(x).ToLowerInvariant());

			// Step 1: Negotiate with server

			_logger.Info ("Negotiating file upload to Xamarin Test Cloud.");

			// Any status of 400 or above is treated as a failed negotiation and stops the command
			// before the upload.
			HttpResult negotiateResult = _submitShared.NegotiateFileHashes (app, dlls, dSymFile, httpClient, hashHelper, files);
			if (negotiateResult.StatusCode >= (int)HttpStatusCode.BadRequest)
			{
				throw new ConsoleException(ExitCode.UploadNegotiationFailed, string.Format("Upload negotiation failed. Response: {0}\n", negotiateResult));
			}

			_logger.Info(string.Format("Posting to {0}\n", endpointUri.Combine("upload2", appendFinalSlash: false)));

			_submitShared.TeamCityWrite("Uploading tests to Xamarin Test Cloud", TeamCityMessageType.Start);

			// The negotiation reply is read as a string-to-bool map. FormFileOrHash and
			// FilterFiles consult it, together with the hashes, to decide what content each form
			// field carries.
			var existingFiles = JsonTranslator.Deserialize<Dictionary<string, bool>>(negotiateResult.Contents);

			var postParameters = new Dictionary<string, object>();
			postParameters.Add ("api_key", options.ApiKey);
			postParameters.Add ("app", options.AppName);
			postParameters.Add ("device_selection", options.DeviceSelection);
			postParameters.Add ("mono", "true");
			postParameters.Add("app_explorer", "false");
			postParameters.Add("app_file", _submitShared.FormFileOrHash(new FormFile(app, "application/octet-stream"), existingFiles, files));
			postParameters.Add("app_filename", app.Name);
			postParameters.Add("files", _submitShared.FilterFiles(filesToUpload.Select(x => new FormFile(x, "application/octet-stream")).ToArray(), existingFiles, files));
			// Paths are sent as bare file names, in the same order as dlls.
			postParameters.Add("paths", dlls.Select(x => x.Name).ToArray());
			postParameters.Add("test_parameters", parameters);
			postParameters.Add("locale", options.Locale);
			postParameters.Add("priority", options.Priority.ToString().ToLowerInvariant());
			postParameters.Add("series", options.Series);
			postParameters.Add("user", options.User);

			if (dSymFile != null)
			{
				postParameters.Add("dsym_file", _submitShared.FormFileOrHash(new FormFile(dSymFile, "application/octet-stream"), existingFiles, files));
				postParameters.Add("dsym_filename", dSymFile.Name);
			}

			// In debug mode every form field is printed, with dictionary values expanded one pair
			// per line. This includes the api_key value.
			if (options.Debug)
			{
				_logger.Info("Request parameters:");
				_logger.Info(string.Empty);

				foreach (var postParameter in postParameters)
				{
					if (postParameter.Value is IDictionary<string, string>)
					{
						_logger.Info(string.Format("{0}:", postParameter.Key));
						foreach (var pair in (IDictionary<string, string>) postParameter.Value)
						{
							_logger.Info(string.Format(" {0} : {1}", pair.Key, pair.Value));
						}
					}
					else
					{
						_logger.Info(string.Format(" {0} : {1}", postParameter.Key, postParameter.Value));
					}
				}

				_logger.Info(string.Empty);
			}

			var progressReporter = new ConsoleUploadProgressReporter();

			// The upload is retried up to 5 times, with a read timeout of 1000 seconds. Any status
			// of 400 or above then counts as an upload failure.
			HttpResult result = httpClient.PostMultipartWithRetry("upload2",
				postParameters,
				progressReporter,
				ExceptionPolicy.CatchServerHttpErrors,
				readTimeout: TimeSpan.FromSeconds(1000),
				retryCount: 5);

			// Closes the TeamCity block opened before the upload. This happens before the status
			// check, so a failed upload still gets a matching finish message.
			_submitShared.TeamCityWrite("Uploading tests to Xamarin Test Cloud", TeamCityMessageType.Finish);

			if (result.StatusCode >= (int)HttpStatusCode.BadRequest)
			{
				throw new ConsoleException(ExitCode.UploadFailed, string.Format("Upload failed. Response:\n{0}", result));
			}

			_logger.Info(string.Format("{0}Upload complete.{0}", Environment.NewLine));

			// Step 3: Get status
			UploadResult uploadResponseJson = JsonTranslator.Deserialize<UploadResult>(result.Contents);

			// With --async the command returns right after printing the upload id; no polling or
			// report download happens.
			if (options.Async)
			{
				_logger.Info(string.Format("Skipping wait for cloud execution. Upload Id: {0}", uploadResponseJson.Id));
				return;
			}

			// Polls every 10 seconds. tries only limits how long the loop waits for a missing
			// NUnit report; the status polling itself has no upper bound.
			bool done = false;
			var statusSleepTime = TimeSpan.FromSeconds(10);
			var tries = 100;

			_submitShared.TeamCityWrite("Running tests in Xamarin Test Cloud", TeamCityMessageType.Start);

			do
			{
				var statusResult = GetTestRunStatus(httpClient, uploadResponseJson, options.ApiKey, options.User);

				if (statusResult.StatusCode >= (int)HttpStatusCode.BadRequest)
				{
					throw new ConsoleException(ExitCode.JobStatusRetrivalFailed,
						string.Format("Getting job status failed.\n{0}", statusResult.Contents));
				}

				if (options.Debug)
				{
					_logger.Info(statusResult.Contents);
				}

				StatusResult statusResponseJson = JsonTranslator.Deserialize<StatusResult>(statusResult.Contents);

				// On every poll that returns a report URL, the reports are downloaded and merged
				// again. An explicit --nunit-xml path takes precedence; otherwise the merge
				// happens only under TeamCity, to the helper's default location.
				if (_submitShared.NeedsNUnitReport(options.NUnitXmlPath)
					&& !string.IsNullOrWhiteSpace(statusResponseJson.NunitReportsUrl))
				{
					if (!options.NUnitXmlPath.IsNullOrWhiteSpace())
					{
						DirectoryInfo allReports =
							_submitShared.DownloadNUnitReports(statusResponseJson.NunitReportsUrl);
						var report = _submitShared.MergeNUnitReports(allReports, options.NUnitXmlPath);
						_logger.Info($"Saving report to: {report.FullName}");
						_submitShared.TeamCityWrite(report.FullName, TeamCityMessageType.NUnitReport);
					}
					else if (_submitShared.IsRunningTeamCity())
					{
						var allReports =
							_submitShared.DownloadNUnitReports(statusResponseJson.NunitReportsUrl);
						var report = _submitShared.MergeNUnitReports(allReports);
						_logger.Info($"Saving report to: {report.FullName}");
						_submitShared.TeamCityWrite(report.FullName, TeamCityMessageType.NUnitReport);
					}

				}

				// finished, cancelled and invalid are the only statuses that end the run; anything
				// else keeps polling.
				done = new[] { "finished", "cancelled", "invalid" }.Contains(statusResponseJson.Status);

				// If a report is needed but the run has ended without a report URL, the loop keeps
				// waiting. It allows up to 100 more polls, about 1000 seconds of sleep, before
				// failing with NUnitReportNotReturned.
				if (done && _submitShared.NeedsNUnitReport(options.NUnitXmlPath)
					&& string.IsNullOrWhiteSpace(statusResponseJson.NunitReportsUrl))
				{
					if (tries <= 0)
					{
						throw new ConsoleException(ExitCode.NUnitReportNotReturned,
							"NUnit report was never returned from server.");
					}

					_logger.Info($"Status: {SubmitShared.StatusType.Waiting}");
					_submitShared.TeamCityWrite(SubmitShared.StatusType.Waiting, TeamCityMessageType.Message);
					tries--;
					done = false;
				}
				else
				{
					_logger.Info($"Status: {statusResponseJson.StatusDescription}");
					_submitShared.TeamCityWrite(statusResponseJson.StatusDescription, TeamCityMessageType.Message);
				}

				// The continue jumps to the while test, which is still true, so the next poll
				// starts after the sleep.
				if (!done)
				{
					Thread.Sleep(statusSleepTime);
					continue;
				}

				if (statusResponseJson.Status == "finished")
				{
					// Missing scenario or step data is replaced with empty objects, so the summary
					// prints default counts instead of throwing.
					var uiTestData = statusResponseJson.UiTestData ?? new UITestData();

					var scenariosData = uiTestData.Scenarios ?? new ScenariosData();

					var stepsData = uiTestData.Steps ?? new StepsData();

					_logger.Info (string.Empty);
					_logger.Info(string.Format("Total scenarios: {0}", scenariosData.Total));
					_logger.Info(string.Format("Passed: {0}", scenariosData.Passed));
					_logger.Info(string.Format("Failed: {0}", scenariosData.Failed));
					_logger.Info(string.Format("Skipped: {0}", scenariosData.Skipped));
					_logger.Info (string.Empty);
					_logger.Info(string.Format("Total steps: {0}", stepsData.Total));

					if (!string.IsNullOrWhiteSpace(statusResponseJson.ShareLink))
					{
						_logger.Info (string.Empty);
						_logger.Info(string.Format("Test report: {0}", statusResponseJson.ShareLink));
					}

					// Any failed scenario ends the command with TestFailures. That skips the
					// TeamCity finish message below, which is written only for a clean run.
					if (scenariosData.Failed > 0)
					{
						throw new ConsoleException(ExitCode.TestFailures, "Test(s) failed");
					}
				}
				else
				{
					// A run that ended cancelled or invalid is reported as JobFailed, naming the
					// status.
					throw new ConsoleException(ExitCode.JobFailed, string.Format("Job stopped with status {0}", statusResponseJson.Status));
				}
			}
			while(!done);

			_submitShared.TeamCityWrite("Running tests in Xamarin Test Cloud", TeamCityMessageType.Finish);
		}

		/// <summary>
		/// Posts the upload id, API key and user to the status endpoint, wrapping each attempt in
		/// RetryWebRequest.
		/// </summary>
		private HttpResult GetTestRunStatus(HttpClient httpClient, UploadResult uploadResult, string apiKey, string user)
		{
			return _submitShared.RetryWebRequest(() =>
			{
				var requestBody = new
				{
					id = uploadResult.Id,
					api_key = apiKey,
					user = user
				};

				HttpResult result = httpClient.Post("status", requestBody, ExceptionPolicy.CatchServerHttpErrors);

				// A 502 is raised as a WebException rather than returned, so it goes through
				// RetryWebRequest's exception handling instead of the caller's status check.
				if (result.StatusCode == (int)HttpStatusCode.BadGateway)
					throw new WebException("Bad gateway");

				return result;
			});
		}

		/// <summary>
		/// One translator instance is shared by every deserialization in this class.
		/// </summary>
		private static readonly JsonTranslator JsonTranslator = new JsonTranslator();
	}
}
