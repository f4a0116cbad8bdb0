using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Xamarin.UITest.Shared.Artifacts;
using Xamarin.UITest.Shared.Execution;
using Xamarin.UITest.Shared.Logging;

namespace Xamarin.UITest.Shared.Android
{
    /// <summary>
    /// Builds the test server apk from the template kept in the program's resources. Its entries
    /// and their times are fixed, so a signing info file made from one build applies to another.
    /// </summary>
    public class AndroidTestServerFactory
    {
        const string TemplatePrefix = "TestServer/";
        static readonly DateTimeOffset EntryTime = new DateTimeOffset(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);
        readonly ILogger _logger;
        readonly IExecutor _executor;

        public AndroidTestServerFactory(ILogger logger, IExecutor executor)
        {
            _logger = logger;
            _executor = executor;
        }

        /// <summary>
        /// Builds a test server signed with the key the apk is signed with.
        /// </summary>
        public TestServerApk BuildTestServer(ApkFile apk, KeyStore keyStore, ArtifactFolder artifactFolder)
        {
            var apkFingerprint = apk.GetFingerprint();
            var keyFingerprint = keyStore.GetFingerprint();
            if (apkFingerprint != keyFingerprint)
            {
                throw new Exception($"Fingerprints do not match. Apk: {apkFingerprint ?? "not signed"}, keystore: {keyFingerprint}");
            }

            var path = BuildUnsigned(artifactFolder);
            keyStore.SignApk(path);
            return new TestServerApk(path, _executor);
        }

        /// <summary>
        /// Builds a test server that carries the signature files of a signing info file.
        /// </summary>
        public TestServerApk BuildTestServerWithSi(ApkFile apk, FileInfo signingInfoFile, ArtifactFolder artifactFolder)
        {
            var path = BuildUnsigned(artifactFolder);
            using (var signingInfo = ZipFile.OpenRead(signingInfoFile.FullName))
            using (var testServer = ZipFile.Open(path, ZipArchiveMode.Update))
            {
                TestServerApk.CopyEntries(signingInfo.Entries, testServer);
            }
            return new TestServerApk(path, _executor);
        }

        string BuildUnsigned(ArtifactFolder artifactFolder)
        {
            var path = artifactFolder.GetTempPath(".apk");
            var assembly = Assembly.GetExecutingAssembly();
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                foreach (var name in assembly.GetManifestResourceNames().Where(n => n.StartsWith(TemplatePrefix)).OrderBy(n => n))
                {
                    var entry = zip.CreateEntry(name.Substring(TemplatePrefix.Length));
                    entry.LastWriteTime = EntryTime;
                    using (var source = assembly.GetManifestResourceStream(name))
                    using (var target = entry.Open())
                    {
                        source.CopyTo(target);
                    }
                }
            }
            _logger.Info($"Built test server {path}");
            return path;
        }
    }
}
