/*
 * Hashes a file's whole contents with SHA256 and returns 64 uppercase hex digits, without
 * separators, as ArtifactFolder uses them.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Xamarin.UITest.Shared.Hashes
{
    public class HashHelper
    {
        public string GetSha256Hash(FileInfo file)
        {
            using (var sha = SHA256.Create())
            using (var stream = file.OpenRead())
            {
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty);
            }
        }
    }
}
