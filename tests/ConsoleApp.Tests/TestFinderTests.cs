/*
 * Checks what the test finder reads from the compiled SampleTests assembly: one entry per test
 * method in each fixture variant, with categories, ignore reasons and file name, and how chunkers
 * group those entries per method and per fixture. Both tests load that assembly from the CLI bin
 * directory.
 */
using System.IO;
using System.Linq;
using NUnit.Framework;
using Xamarin.UITest.ConsoleApp;
using Xamarin.UITest.Shared.AssemblyAnalysis;

namespace ConsoleApp.Tests
{
    public class TestFinderTests
    {
        static readonly string Assembly = Path.Combine(Cli.BinDirectory, "SampleTests.dll");

        [Test]
        public void GetTestsFindsCategoriesIgnoreReasonsAndFixtureVariants()
        {
            var tests = new TestFinder(new DirectoryInfo(Cli.BinDirectory)).GetTests(Assembly);

            // Both TestCase rows of OpensPage give one entry, each TestFixture argument gives its
            // own fixture name, and a nested class is joined with '+': 4 + 2×2 + 1 makes nine.
            Assert.That(tests.Select(t => t.FullName), Is.EquivalentTo(new[]
            {
                "SampleTests.LoginTests.SignsIn", "SampleTests.LoginTests.ShowsMenu", "SampleTests.LoginTests.SignsOut",
                "SampleTests.LoginTests.OpensPage",
                "SampleTests.LayoutTests(phone).Fits", "SampleTests.LayoutTests(phone).FailsOnSmallScreens",
                "SampleTests.LayoutTests(tablet).Fits", "SampleTests.LayoutTests(tablet).FailsOnSmallScreens",
                "SampleTests.Screens+ThemeTests(dark).Shows"
            }));
            Assert.That(tests.Single(t => t.MethodName == "ShowsMenu").Categories, Is.EqualTo(new[] { "Smoke" }));
            // The [Ignore] reason comes wrapped in a fixed message.
            Assert.That(tests.Single(t => t.MethodName == "SignsOut").IgnoreReason,
                Is.EqualTo("Method has been ignored by the [Ignore] attribute. Reason Not ready"));
            Assert.That(tests.All(t => t.AssemblyFileName == "SampleTests.dll"));
        }

        [Test]
        public void GroupTestsChunksByMethodAndByFixture()
        {
            var result = new TestFinder(new DirectoryInfo(Cli.BinDirectory))
                .GroupTests(new ITestChunker[] { new TestMethodChunker(), new FixtureChunker() }, new[] { Assembly });

            // Results are keyed by chunker name, then by assembly file name; the method chunker
            // yields one chunk per entry listed above.
            Assert.That(result["method"]["SampleTests.dll"].Length, Is.EqualTo(9));
            Assert.That(result["fixture"]["SampleTests.dll"].Select(c => c.TestTarget), Is.EquivalentTo(new[]
            {
                "SampleTests.LoginTests", "SampleTests.LayoutTests(phone)", "SampleTests.LayoutTests(tablet)",
                "SampleTests.Screens+ThemeTests(dark)"
            }));
        }
    }
}
