using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using Xamarin.UITest.Shared.Android.Commands;
using Xamarin.UITest.Shared.Execution;

namespace Xamarin.UITest.Shared.Android
{
    public class ApkFile
    {
        protected readonly IExecutor Executor;

        public ApkFile(string apkPath, IExecutor executor)
        {
            ApkPath = apkPath;
            Executor = executor;
        }

        public string ApkPath { get; }

        /// <summary>
        /// An apk with the native runtime but none of its assemblies inside was built to use the
        /// shared runtime installed on the device, which is not there when the tests run.
        /// </summary>
        public void EnsureNoSharedRuntime()
        {
            using (var zip = ZipFile.OpenRead(ApkPath))
            {
                var names = zip.Entries.Select(e => e.FullName).ToArray();
                if (names.Any(n => Regex.IsMatch(n, "^lib/[^/]+/libmonodroid.so$"))
                    && !names.Any(n => Regex.IsMatch(n, "^assemblies/.+\\.dll$")))
                {
                    throw new Exception($"{ApkPath} uses the shared runtime, which is not supported. Build the apk without the shared runtime, with its assemblies inside.");
                }
            }
        }

        /// <summary>
        /// The SHA256 fingerprint of the certificate the apk is signed with, or null when unsigned.
        /// </summary>
        public string GetFingerprint()
        {
            return KeyStore.ReadFingerprint(Executor.Execute(new CommandPrintCertificate("-printcert", "-jarfile", ApkPath)).Output);
        }
    }

    /// <summary>
    /// The test server apk, which runs beside the app on the device.
    /// </summary>
    public class TestServerApk : ApkFile
    {
        public TestServerApk(string apkPath, IExecutor executor) : base(apkPath, executor)
        {
        }

        /// <summary>
        /// Writes the apk's signature files (META-INF) to a signing info file, a zip, from which the
        /// same test server can be signed again without the key.
        /// </summary>
        public void ExtractSigningInfo(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.Delete(path);
            using (var apk = ZipFile.OpenRead(ApkPath))
            using (var signingInfo = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                CopyEntries(apk.Entries.Where(e => e.FullName.StartsWith("META-INF/")), signingInfo);
            }
        }

        internal static void CopyEntries(IEnumerable<ZipArchiveEntry> entries, ZipArchive target)
        {
            foreach (var entry in entries)
            {
                using (var source = entry.Open())
                using (var copy = target.CreateEntry(entry.FullName).Open())
                {
                    source.CopyTo(copy);
                }
            }
        }
    }
}
