using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xamarin.UITest.Shared.Hashes;
using Xamarin.UITest.Shared.Logging;

namespace Xamarin.UITest.Shared.Artifacts
{
    /// <summary>
    /// A folder under the temp directory for what is made from one set of inputs, named from their
    /// hashes, so the same inputs find what an earlier run made.
    /// </summary>
    public class ArtifactFolder
    {
        readonly ILogger _logger;

        public ArtifactFolder(ILogger logger, FileInfo file) : this(logger, new[] { file }, null)
        {
        }

        public ArtifactFolder(ILogger logger, FileInfo first, FileInfo second) : this(logger, new[] { first, second }, null)
        {
        }

        public ArtifactFolder(ILogger logger, FileInfo first, FileInfo second, string key) : this(logger, new[] { first, second }, key)
        {
        }

        ArtifactFolder(ILogger logger, FileInfo[] files, string key)
        {
            _logger = logger;
            var hashHelper = new HashHelper();
            var inputs = string.Join("-", files.Select(f => hashHelper.GetSha256Hash(f)).Concat(new[] { key }));
            var hash = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(inputs));
            var name = BitConverter.ToString(hash, 0, 8).Replace("-", string.Empty).ToLowerInvariant();
            Directory = System.IO.Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "uitest-artifacts", name));
        }

        public DirectoryInfo Directory { get; }

        /// <summary>
        /// Runs create with the artifact's path only when that file is not there yet.
        /// </summary>
        public string CreateArtifact(string name, Action<string> create)
        {
            var path = Path.Combine(Directory.FullName, name);
            if (File.Exists(path))
            {
                _logger.Info($"Using existing {path}");
            }
            else
            {
                create(path);
            }
            return path;
        }

        public string GetTempPath(string extension) => Path.Combine(Directory.FullName, Guid.NewGuid().ToString("N") + extension);
    }
}
