using NUnit.Framework;
using Xamarin.UITest.ConsoleApp;

namespace ConsoleApp.Tests
{
    public class HelpTests
    {
        [TestCase("")]
        [TestCase("nosuch")]
        public void ListsTheCommands(string arguments)
        {
            var result = Cli.Run(Cli.NewWorkspace(), arguments);

            Assert.That(result.ExitCode, Is.EqualTo(0));
            StringAssert.Contains("Usage: uitest-console.exe <command> [<command-options>]", result.Output);
            StringAssert.Contains("help          - Help for command", result.Output);
            StringAssert.Contains("gen-sign-info - Generate test server signing info", result.Output);
            StringAssert.Contains("submit        - Submit application", result.Output);
            StringAssert.Contains("asubmit       - Anonymously submit application", result.Output);
        }

        [Test]
        public void HelpPrintsTheSyntaxOrTheError()
        {
            var folder = Cli.NewWorkspace();

            var submit = Cli.Run(folder, "help submit");
            StringAssert.StartsWith("submit <apk / ipa> <api-key> [options]", submit.Output);
            StringAssert.Contains("--keystore <storefile>", submit.Output);

            foreach (var error in new[] { "help|Command missing.", "help nosuch|Unknown command.", "help a b|Too many arguments." })
            {
                var result = Cli.Run(folder, error.Split('|')[0]);
                Assert.That(result.ExitCode, Is.EqualTo((int)ExitCode.InvalidOptions), error);
                StringAssert.Contains(error.Split('|')[1], result.Error);
            }
        }
    }
}
