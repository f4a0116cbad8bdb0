using System;
using System.Diagnostics;
using System.Linq;
using Xamarin.UITest.Shared.Logging;

namespace Xamarin.UITest.Shared.Processes
{
    public interface IProcessRunner
    {
        ProcessResult Run(string fileName, params string[] arguments);
    }

    public class ProcessResult
    {
        public ProcessResult(int exitCode, string output)
        {
            ExitCode = exitCode;
            Output = output;
        }

        public int ExitCode { get; }
        public string Output { get; }
    }

    /// <summary>
    /// Runs a program to its end and returns its exit code with its standard output and error;
    /// a non-zero exit code is an exception that holds that output.
    /// </summary>
    public class ProcessRunner : IProcessRunner
    {
        readonly ILogger _logger;

        public ProcessRunner(ILogger logger)
        {
            _logger = logger;
        }

        public ProcessResult Run(string fileName, params string[] arguments)
        {
            var startInfo = new ProcessStartInfo(fileName, string.Join(" ", arguments.Select(Quote)))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            Log.Debug($"Running {fileName} {startInfo.Arguments}");

            using (var process = Process.Start(startInfo))
            {
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd() + error.Result;
                process.WaitForExit();

                if (process.ExitCode != 0)
                {
                    throw new Exception($"{fileName} exited with code {process.ExitCode}: {output.Trim()}");
                }
                return new ProcessResult(process.ExitCode, output);
            }
        }

        static string Quote(string argument)
        {
            return "\"" + argument.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
    }
}
