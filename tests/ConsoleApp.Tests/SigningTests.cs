using System.IO;
using NUnit.Framework;
using Xamarin.UITest.ConsoleApp;

namespace ConsoleApp.Tests
{
    public class SigningTests
    {
        [Test]
        public void GenSignInfoWritesTheFileOnlyForTheApksKey()
        {
            var folder = Cli.NewWorkspace();
            var apk = Cli.MakeSignedApk(Path.Combine(folder, "app.apk"), Cli.MakeKeyStore(Path.Combine(folder, "my.keystore"), "Me"));
            Cli.MakeKeyStore(Path.Combine(folder, "other.keystore"), "Other");

            var written = Cli.Run(folder, "gen-sign-info app.apk my.keystore storepw me keypw1 --dir out");
            Assert.That(written.ExitCode, Is.EqualTo(0), written.Error);
            FileAssert.Exists(Path.Combine(folder, "out", "testserver.si"));

            var refused = Cli.Run(folder, "gen-sign-info app.apk other.keystore storepw me keypw1 --dir out2");
            Assert.That(refused.ExitCode, Is.EqualTo((int)ExitCode.Failed));
            StringAssert.Contains("app.apk is not signed with key stored under keyAlias: me", refused.Error);

            var missing = Cli.Run(folder, "gen-sign-info app.apk my.keystore storepw me");
            Assert.That(missing.ExitCode, Is.EqualTo((int)ExitCode.InvalidOptions));
            StringAssert.Contains("Input didn't contain required parameters.", missing.Error);
        }

        static string Submit(string folder, string options)
        {
            var result = Cli.Run(folder, $"submit app.apk key --assembly-dir tests --endpoint {Cli.Endpoint} --async {options}");
            Assert.That(result.ExitCode, Is.EqualTo(0), result.Output + result.Error);
            return result.Output;
        }

        static void AssertSignedBy(string apk, string owner)
        {
            StringAssert.Contains("jar verified", Cli.Jdk("jarsigner", "-verify", apk));
            StringAssert.Contains("Owner: CN=" + owner, Cli.Jdk("keytool", "-printcert", "-jarfile", apk));
        }

        [Test]
        public void SubmitResignsWithAGeneratedDevKey()
        {
            var folder = Cli.NewWorkspace();
            Cli.MakeSignedApk(Path.Combine(folder, "app.apk"), Cli.MakeKeyStore(Path.Combine(folder, "my.keystore"), "Me"));

            Submit(folder, string.Empty);

            AssertSignedBy(Cli.Artifact(folder, "app_resigned.apk"), "Android Debug");
            AssertSignedBy(Cli.Artifact(folder, "AndroidTestServer.apk"), "Android Debug");
        }

        [Test]
        public void SubmitResignsWithTheUsersKeyStore()
        {
            var folder = Cli.NewWorkspace();
            Cli.MakeSignedApk(Path.Combine(folder, "app.apk"), Cli.MakeKeyStore(Path.Combine(folder, "my.keystore"), "Me"));
            Cli.MakeKeyStore(Path.Combine(folder, "other.keystore"), "Other");

            Submit(folder, "--keystore other.keystore storepw me keypw1");

            AssertSignedBy(Cli.Artifact(folder, "app_resigned.apk"), "Other");
            AssertSignedBy(Cli.Artifact(folder, "AndroidTestServer.apk"), "Other");
        }

        [Test]
        public void SubmitSignsTheTestServerFromTheSigningInfoFile()
        {
            var folder = Cli.NewWorkspace();
            Cli.MakeSignedApk(Path.Combine(folder, "app.apk"), Cli.MakeKeyStore(Path.Combine(folder, "my.keystore"), "Me"));
            Assert.That(Cli.Run(folder, "gen-sign-info app.apk my.keystore storepw me keypw1").ExitCode, Is.EqualTo(0));
            Directory.Delete(Path.Combine(folder, "tmp"), true);

            Submit(folder, "--sign-info testserver.si");

            AssertSignedBy(Cli.Artifact(folder, "AndroidTestServer.apk"), "Me");
            Assert.That(Directory.GetFiles(Path.Combine(folder, "tmp"), "*_resigned.apk", SearchOption.AllDirectories), Is.Empty);
        }

        [Test]
        public void SubmitRefusesAnApkBuiltForTheSharedRuntime()
        {
            var folder = Cli.NewWorkspace();
            Cli.MakeZip(Path.Combine(folder, "app.apk"), "AndroidManifest.xml", "lib/x86/libmonodroid.so");

            var result = Cli.Run(folder, $"submit app.apk key --assembly-dir tests --endpoint {Cli.Endpoint}");

            Assert.That(result.ExitCode, Is.EqualTo((int)ExitCode.Failed));
            StringAssert.Contains("shared runtime", result.Error);
            Assert.That(Directory.GetFiles(Path.Combine(folder, "tmp"), "*.apk", SearchOption.AllDirectories), Is.Empty);
        }
    }
}
