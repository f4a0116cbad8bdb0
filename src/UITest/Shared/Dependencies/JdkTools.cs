/*
 * Locates keytool and jarsigner for the signing commands by searching candidate folders in order
 * and failing when none holds the tool.
 */
using System;
using System.IO;
using System.Linq;

namespace Xamarin.UITest.Shared.Dependencies
{
    public interface IJdkTools
    {
        string GetKeytoolPath();
        string GetJarsignerPath();
    }

    /// <summary>
    /// Finds the JDK's tools in JAVA_HOME/bin, else on the PATH.
    /// </summary>
    public class JdkTools : IJdkTools
    {
        public string GetKeytoolPath() => Find("keytool");

        public string GetJarsignerPath() => Find("jarsigner");

        static string Find(string tool)
        {
            var javaHome = Environment.GetEnvironmentVariable("JAVA_HOME");
            // JAVA_HOME/bin is searched first, so it wins over any copy on PATH; an unset
            // JAVA_HOME only drops that folder.
            var folders = (javaHome == null ? new string[0] : new[] { Path.Combine(javaHome, "bin") })
                .Concat((Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator));

            // Each folder is tried with the bare name, then with .exe, so one search covers
            // Windows and other systems; the first existing file wins.
            var path = folders
                .SelectMany(f => new[] { Path.Combine(f, tool), Path.Combine(f, tool + ".exe") })
                .FirstOrDefault(File.Exists);

            if (path == null)
            {
                throw new Exception($"Unable to find {tool}. Install a JDK or set JAVA_HOME.");
            }
            return path;
        }
    }
}
