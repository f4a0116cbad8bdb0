/*
 * Wraps one key in a keystore file, given by alias and passwords, and runs jarsigner and keytool
 * through the executor. ResignApk copies an apk into the artifact folder, deletes its signature
 * entries and signs the copy. GetFingerprint lists the key with keytool, and ReadFingerprint
 * extracts its SHA256 value so it can be compared with an apk's.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using Xamarin.UITest.Shared.Android.Commands;
using Xamarin.UITest.Shared.Artifacts;
using Xamarin.UITest.Shared.Execution;

namespace Xamarin.UITest.Shared.Android
{
    public class KeyStore
    {
        readonly IExecutor _executor;
        readonly FileInfo _file;
        readonly string _alias, _storePass, _keyPass;

        public KeyStore(IExecutor executor, FileInfo file, string alias, string storePass, string keyPass)
        {
            _executor = executor;
            _file = file;
            _alias = alias;
            _storePass = storePass;
            _keyPass = keyPass;
        }

        /// <summary>
        /// Copies the apk into the artifact folder, strips its old signature and signs the copy
        /// with this key.
        /// </summary>
        public ApkFile ResignApk(ArtifactFolder artifactFolder, string apkPath)
        {
            var path = artifactFolder.GetTempPath(".apk");
            // The path uses a new Guid name, so the copy does not meet an existing file.
            File.Copy(apkPath, path);

            using (var zip = ZipFile.Open(path, ZipArchiveMode.Update))
            {
                var signature = new Regex("^META-INF/([^/]+\\.(SF|RSA|DSA|EC)|MANIFEST\\.MF)$", RegexOptions.IgnoreCase);
                // ToArray collects the matches first, because deleting entries while enumerating
                // Entries would fail.
                foreach (var entry in zip.Entries.Where(e => signature.IsMatch(e.FullName)).ToArray())
                {
                    entry.Delete();
                }
            }

            // Signing runs after the zip is disposed, so the stripped archive is on disk before
            // jarsigner opens it.
            SignApk(path);
            return new ApkFile(path, _executor);
        }

        public void SignApk(string apkPath)
        {
            _executor.Execute(new CommandSignApk(apkPath, _file.FullName, _alias, _storePass, _keyPass));
        }

        public string GetFingerprint()
        {
            return ReadFingerprint(_executor.Execute(new CommandPrintCertificate("-list", "-v", "-keystore", _file.FullName,
                "-storepass", _storePass, "-alias", _alias)).Output);
        }

        internal static string ReadFingerprint(string keytoolOutput)
        {
            // Takes the first SHA256 value of hex digits and colons. For example, "SHA256: AB:CD"
            // gives "AB:CD", and the result is null when keytool printed none.
            var match = Regex.Match(keytoolOutput, "SHA256:\\s*([0-9A-F:]+)");
            return match.Success ? match.Groups[1].Value : null;
        }
    }
}
