/*
 * Sample fixtures for the finder tests: plain, categorized, ignored and parameterized tests, two
 * variants of one fixture, and a fixture nested in a plain class.
 */
using NUnit.Framework;

namespace SampleTests
{
    [TestFixture]
    public class LoginTests
    {
        [Test]
        public void SignsIn() { }

        [Test, Category("Smoke")]
        public void ShowsMenu() { }

        [Test, Ignore("Not ready")]
        public void SignsOut() { }

        [TestCase(1), TestCase(2)]
        public void OpensPage(int page) { }
    }

    [TestFixture("phone"), TestFixture("tablet")]
    public class LayoutTests
    {
        /// <summary>
        /// NUnit passes each TestFixture argument to this constructor.
        /// </summary>
        public LayoutTests(string device) { }

        [Test]
        public void Fits() { }

        [Test]
        public void FailsOnSmallScreens() { }
    }

    public class Screens
    {
        [TestFixture("dark")]
        public class ThemeTests
        {
            public ThemeTests(string theme) { }

            [Test]
            public void Shows() { }
        }
    }
}
