using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using NUnit.Framework;
using Xamarin.UITest.ConsoleApp;

namespace ConsoleApp.Tests
{
    public class SubmitTests
    {
        static string NewIpaWorkspace()
        {
            var folder = Cli.NewWorkspace();
            Cli.MakeZip(Path.Combine(folder, "app.ipa"), "Payload/App.app/App");
            return folder;
        }

        static long UploadedBytes(Cli.Result result) => long.Parse(Regex.Match(result.Output, "Uploaded 100% of (\\d+) bytes").Groups[1].Value);

        [Test]
        public void SubmitRunsTheTestsWritesTheReportAndSendsHashesForKnownFiles()
        {
            var folder = NewIpaWorkspace();
            var data = new byte[100000];
            new System.Random().NextBytes(data);
            using (var ipa = System.IO.Compression.ZipFile.Open(Path.Combine(folder, "app.ipa"), System.IO.Compression.ZipArchiveMode.Update))
            using (var entry = ipa.CreateEntry("Payload/App.app/Data").Open())
            {
                entry.Write(data, 0, data.Length);
            }
            var arguments = $"submit app.ipa key --assembly-dir tests --endpoint {Cli.Endpoint} --fixture SampleTests.LoginTests --test-chunk";

            var result = Cli.Run(folder, arguments + " --nunit-xml out.xml");

            Assert.That(result.ExitCode, Is.EqualTo(0), result.Output + result.Error);
            StringAssert.Contains("Total scenarios: 4\nPassed: 4\nFailed: 0\nSkipped: 0\n\nTotal steps: 4", result.Output);
            StringAssert.Contains("Test report: http://127.0.0.1", result.Output);
            var report = XDocument.Load(Path.Combine(folder, "out.xml"));
            Assert.That(report.Root.Attribute("total").Value, Is.EqualTo("4"));
            Assert.That(report.Descendants("test-case").Count(), Is.EqualTo(4));

            var again = Cli.Run(folder, arguments + " --async");
            Assert.That(again.ExitCode, Is.EqualTo(0));
            Assert.That(UploadedBytes(again), Is.LessThan(data.Length).And.LessThan(UploadedBytes(result) - data.Length));
        }

        [Test]
        public void SubmitEndsWithTestFailuresWhenATestFails()
        {
            var result = Cli.Run(NewIpaWorkspace(), $"submit app.ipa key --assembly-dir tests --endpoint {Cli.Endpoint} --fixture-chunk");

            Assert.That(result.ExitCode, Is.EqualTo((int)ExitCode.TestFailures));
            StringAssert.Contains("Total scenarios: 9", result.Output);
            StringAssert.Contains("Failed: 2", result.Output);
            StringAssert.Contains("Test(s) failed", result.Error);
        }

        [Test]
        public void SubmitAsyncSendsTheDsymAndTheNUnitFilters()
        {
            var folder = NewIpaWorkspace();
            var dwarf = Directory.CreateDirectory(Path.Combine(folder, "App.app.dSYM", "Contents", "Resources", "DWARF"));
            File.WriteAllText(Path.Combine(dwarf.FullName, "App"), "dwarf");

            var result = Cli.Run(folder, $"submit app.ipa key --assembly-dir tests --endpoint {Cli.Endpoint} --async --debug " +
                "--dsym App.app.dSYM --category Smoke --fixture SampleTests.LoginTests");

            Assert.That(result.ExitCode, Is.EqualTo(0), result.Output + result.Error);
            StringAssert.Contains(" dsym_filename : App", result.Output);
            var id = Regex.Match(result.Output, "Skipping wait for cloud execution. Upload Id: (\\w+)").Groups[1].Value;
            using (var client = new WebClient())
            {
                var status = "";
                for (var poll = 0; poll < 2; poll++)
                {
                    status = client.UploadString(Cli.Endpoint + "/status", $"{{\"id\": \"{id}\", \"api_key\": \"key\"}}");
                }
                StringAssert.Contains("\"total\": 4", status);
            }
        }

        [Test]
        public void AsubmitPrintsTheLaunchUrlAndPollsTheStatusUrlWithTeamCityMessages()
        {
            var folder = NewIpaWorkspace();
            var environment = new Dictionary<string, string> { { "TEAMCITY_VERSION", "2025.1" } };

            var result = Cli.Run(folder, $"asubmit app.ipa --assembly-dir tests --endpoint {Cli.Endpoint} --no-browser", environment);

            Assert.That(result.ExitCode, Is.EqualTo(0), result.Output + result.Error);
            StringAssert.IsMatch("Start the test run on: http://127.0.0.1:\\d+/ci/runs/\\w+/launch", result.Output);
            StringAssert.Contains("Total scenarios: 9", result.Output);
            StringAssert.Contains("##teamcity[progressStart 'Uploading tests to Xamarin Test Cloud']", result.Output);
            StringAssert.Contains("##teamcity[importData type='nunit' path='", result.Output);
            FileAssert.Exists(Path.Combine(folder, "nunit-report.xml"));
        }

        [TestCase("submit app.txt key --assembly-dir tests", ExitCode.InvalidOptions, "must be an .apk or .ipa")]
        [TestCase("submit missing.ipa key --assembly-dir tests", ExitCode.AppFileNotFound, "Apk / ipa file doesn't exist")]
        [TestCase("submit app.ipa key --assembly-dir nodir", ExitCode.AssemblyDirectoryNotFound, "Assembly directory doesn't exist")]
        [TestCase("submit app.ipa key --assembly-dir nonunit", ExitCode.NUnitNotFound, "Unable to find the nunit.framwork.dll")]
        [TestCase("asubmit app.ipa --assembly-dir nouitest", ExitCode.UITestNotFound, "Unable to find the Xamarin.UITest.dll")]
        [TestCase("submit app.ipa key --assembly-dir tests --dsym nope.dSYM", ExitCode.dSymNotFoundOrNotDirectory, "dSYM directory must exist")]
        [TestCase("submit app.ipa key --assembly-dir tests --bogus", ExitCode.InvalidOptions, "Unknown option: --bogus")]
        [TestCase("submit app.ipa key --assembly-dir bad", ExitCode.TestChunkingFailed, "Test chunking failed.")]
        public void SubmitErrorsEndWithTheirExitCode(string arguments, ExitCode exitCode, string message)
        {
            var folder = NewIpaWorkspace();
            File.WriteAllText(Path.Combine(folder, "app.txt"), "app");
            var left = new Dictionary<string, string> { { "nonunit", "nunit.framework.dll" }, { "nouitest", "Xamarin.UITest.dll" }, { "bad", "" } };
            foreach (var name in left.Keys)
            {
                Directory.CreateDirectory(Path.Combine(folder, name));
                foreach (var dll in new[] { "SampleTests.dll", "nunit.framework.dll", "Xamarin.UITest.dll" }.Where(d => d != left[name]))
                {
                    File.Copy(Path.Combine(folder, "tests", dll), Path.Combine(folder, name, dll));
                }
            }
            File.WriteAllText(Path.Combine(folder, "bad", "SampleTests.dll"), "not an assembly");

            var result = Cli.Run(folder, $"{arguments} --endpoint {Cli.Endpoint}");

            Assert.That(result.ExitCode, Is.EqualTo((int)exitCode), result.Output + result.Error);
            StringAssert.Contains(message, result.Error);
        }

        [Test]
        public void SubmitStopsWhenTheServiceAnswersAnError()
        {
            var listener = new HttpListener();
            var endpoint = $"http://127.0.0.1:{Cli.FreePort()}/";
            listener.Prefixes.Add(endpoint);
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    var context = listener.GetContext();
                    context.Response.StatusCode = 500;
                    context.Response.Close();
                }
            });

            var result = Cli.Run(NewIpaWorkspace(), $"submit app.ipa key --assembly-dir tests --endpoint {endpoint}ci");
            listener.Stop();

            Assert.That(result.ExitCode, Is.EqualTo((int)ExitCode.UploadNegotiationFailed));
            StringAssert.Contains("Upload negotiation failed. Response: 500", result.Error);
        }
    }
}
