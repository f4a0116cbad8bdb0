/*
 * Steps that submit and asubmit share: file checks, the assemblies inside the app, hash
 * negotiation, the choice between sending a file or its hash, TeamCity service messages, the NUnit
 * reports and retries of status requests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Mono.Cecil;
using Xamarin.UITest.Shared.Hashes;
using Xamarin.UITest.Shared.Http;
using Xamarin.UITest.Shared.Extensions;
using Xamarin.UITest.Shared.Logging;

namespace Xamarin.UITest.ConsoleApp
{
    public class SubmitShared
    {
        public static class StatusType
        {
            public const string Waiting = "Waiting for test results";
        }

        const string NUnitFrameworkDll = "nunit.framework.dll";
        const string UITestDll = "Xamarin.UITest.dll";
        readonly ILogger _logger;

        public SubmitShared(ILogger logger)
        {
            _logger = logger;
        }

        public void FileIsApkOrIpa(string path)
        {
            var extension = Path.GetExtension(path ?? string.Empty).ToLowerInvariant();
            if (extension != ".apk" && extension != ".ipa")
            {
                throw new ConsoleException(ExitCode.InvalidOptions, $"The app file must be an .apk or .ipa file: {path}");
            }
        }

        public bool IsNUnitFrameworkDll(FileInfo file) => string.Equals(file.Name, NUnitFrameworkDll, StringComparison.OrdinalIgnoreCase);

        public bool IsXamarinUITestDll(FileInfo file) => string.Equals(file.Name, UITestDll, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Unpacks the assemblies inside the app (apk: assemblies/, ipa: Payload/*.app/) to a temp
        /// folder. The flag is true for NUnit or UITest themselves and for assemblies that
        /// reference them.
        /// </summary>
        public List<Tuple<FileInfo, bool>> SearchTestAppAssemblies(FileInfo app)
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "uitest-app-assemblies", Guid.NewGuid().ToString("N")));
            var pattern = new Regex("^(assemblies|Payload/[^/]+\\.app)/[^/]+\\.dll$", RegexOptions.IgnoreCase);
            var result = new List<Tuple<FileInfo, bool>>();

            using (var zip = ZipFile.OpenRead(app.FullName))
            {
                foreach (var entry in zip.Entries.Where(e => pattern.IsMatch(e.FullName)))
                {
                    var file = new FileInfo(Path.Combine(folder.FullName, entry.Name));
                    entry.ExtractToFile(file.FullName, true);
                    result.Add(Tuple.Create(file, IsNUnitFrameworkDll(file) || IsXamarinUITestDll(file) || ReferencesTestFrameworks(file)));
                }
            }
            return result;
        }

        static bool ReferencesTestFrameworks(FileInfo file)
        {
            try
            {
                return AssemblyDefinition.ReadAssembly(file.FullName).MainModule.AssemblyReferences
                    .Any(r => r.Name == Path.GetFileNameWithoutExtension(NUnitFrameworkDll) || r.Name == Path.GetFileNameWithoutExtension(UITestDll));
            }
            catch (Exception e)
            {
                Log.Debug($"Unable to read {file.Name}. ", e);
                return false;
            }
        }

        /// <summary>
        /// Asks the service which of the files it holds already; the reply maps each hash to true
        /// for those.
        /// </summary>
        public HttpResult NegotiateFileHashes(FileInfo app, IEnumerable<FileInfo> dlls, FileInfo dSymFile, HttpClient httpClient,
            HashHelper hashHelper, Dictionary<string, string> files)
        {
            string hash;
            var hashes = new[] { app, dSymFile }.Concat(dlls)
                .Where(x => x != null)
                .Select(x => files.TryGetValue(x.FullName, out hash) ? hash : hashHelper.GetSha256Hash(x).ToLowerInvariant())
                .Distinct()
                .ToArray();

            return httpClient.Post("check_hash", new { hashes }, ExceptionPolicy.CatchServerHttpErrors);
        }

        /// <summary>
        /// The file's hash when the service holds the file already, else the file itself.
        /// </summary>
        public object FormFileOrHash(FormFile file, Dictionary<string, bool> existingFiles, Dictionary<string, string> files)
        {
            var hash = files[file.File.FullName];
            bool exists;
            return existingFiles != null && existingFiles.TryGetValue(hash, out exists) && exists ? (object)hash : file;
        }

        public object FilterFiles(FormFile[] formFiles, Dictionary<string, bool> existingFiles, Dictionary<string, string> files)
        {
            return formFiles.Select(x => FormFileOrHash(x, existingFiles, files)).ToArray();
        }

        public bool IsRunningTeamCity() => !Environment.GetEnvironmentVariable("TEAMCITY_VERSION").IsNullOrWhiteSpace();

        public bool NeedsNUnitReport(string nunitXmlPath) => !nunitXmlPath.IsNullOrWhiteSpace() || IsRunningTeamCity();

        public void TeamCityWrite(string message, TeamCityMessageType type)
        {
            if (!IsRunningTeamCity())
            {
                return;
            }

            var escaped = Regex.Replace(message ?? string.Empty, "[|'\\[\\]]", "|$0").Replace("\n", "|n").Replace("\r", "|r");
            switch (type)
            {
                case TeamCityMessageType.Start:
                    _logger.Info($"##teamcity[progressStart '{escaped}']");
                    break;
                case TeamCityMessageType.Finish:
                    _logger.Info($"##teamcity[progressFinish '{escaped}']");
                    break;
                case TeamCityMessageType.Message:
                    _logger.Info($"##teamcity[progressMessage '{escaped}']");
                    break;
                case TeamCityMessageType.NUnitReport:
                    _logger.Info($"##teamcity[importData type='nunit' path='{escaped}']");
                    break;
            }
        }

        /// <summary>
        /// Downloads the zip of NUnit reports and unpacks it to a new temp folder.
        /// </summary>
        public DirectoryInfo DownloadNUnitReports(string url)
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "uitest-nunit-reports", Guid.NewGuid().ToString("N")));
            var zipPath = folder.FullName + ".zip";
            using (var client = new WebClient())
            {
                client.DownloadFile(url, zipPath);
            }
            ZipFile.ExtractToDirectory(zipPath, folder.FullName);
            File.Delete(zipPath);
            return folder;
        }

        /// <summary>
        /// Merges the NUnit 2 reports in the folder into one report: the counts are summed and the
        /// suites of every report go under one project suite. Without a path it is written to
        /// nunit-report.xml in the current directory.
        /// </summary>
        public FileInfo MergeNUnitReports(DirectoryInfo reports, string path = null)
        {
            var roots = reports.GetFiles("*.xml", SearchOption.AllDirectories).OrderBy(f => f.Name)
                .Select(f => XDocument.Load(f.FullName).Root)
                .ToArray();
            var counts = new[] { "total", "errors", "failures", "not-run", "inconclusive", "ignored", "skipped", "invalid" };
            var success = roots.All(r => Count(r, "errors") + Count(r, "failures") == 0);

            var merged = new XElement("test-results",
                new XAttribute("name", "merged"),
                counts.Select(c => new XAttribute(c, roots.Sum(r => Count(r, c)))),
                new XAttribute("date", DateTime.Now.ToString("yyyy-MM-dd")),
                new XAttribute("time", DateTime.Now.ToString("HH:mm:ss")),
                new XElement("test-suite",
                    new XAttribute("type", "Project"),
                    new XAttribute("name", string.Empty),
                    new XAttribute("executed", "True"),
                    new XAttribute("result", success ? "Success" : "Failure"),
                    new XAttribute("success", success ? "True" : "False"),
                    new XElement("results", roots.SelectMany(r => r.Elements("test-suite")))));

            var file = new FileInfo(path.IsNullOrWhiteSpace() ? Path.Combine(Directory.GetCurrentDirectory(), "nunit-report.xml") : path);
            new XDocument(merged).Save(file.FullName);
            return file;
        }

        static int Count(XElement root, string name)
        {
            int value;
            return int.TryParse((string)root.Attribute(name), out value) ? value : 0;
        }

        /// <summary>
        /// Tries the request again when it fails to get an answer, up to five times in all.
        /// </summary>
        public HttpResult RetryWebRequest(Func<HttpResult> request)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    return request();
                }
                catch (WebException ex) when (attempt < 5)
                {
                    _logger.Info($"Request failed, retrying: {ex.Message}");
                    Thread.Sleep(TimeSpan.FromSeconds(attempt));
                }
            }
        }
    }
}
