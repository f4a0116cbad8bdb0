/*
 * Routes Info messages to a set of log consumers, falling back to plain console output, and sends
 * debug diagnostics to the System.Diagnostics trace listeners. LoggerFacade stamps each message
 * with the local time and the level "Info" and passes it to every consumer, and each consumer
 * formats it itself.
 */
using System;
using System.Diagnostics;
using System.Linq;

namespace Xamarin.UITest.Shared.Logging
{
    public interface ILogger
    {
        void Info(string message, object details = null);
    }

    public interface ILogConsumer
    {
        void Consume(DateTime time, string level, string message);
    }

    /// <summary>
    /// Hands each message to its consumers; without any it writes plain lines to the console.
    /// </summary>
    public class LoggerFacade : ILogger
    {
        readonly ILogConsumer[] _consumers;

        public LoggerFacade(params ILogConsumer[] consumers)
        {
            // A null array and null entries are dropped, so Info never calls a null consumer.
            _consumers = (consumers ?? new ILogConsumer[0]).Where(c => c != null).ToArray();

            if (!_consumers.Any())
            {
                // The fallback shows neither time nor level, so messages appear as bare lines.
                _consumers = new ILogConsumer[] { new ConsoleLogConsumer(false, false) };
            }
        }

        public void Info(string message, object details = null)
        {
            // details is appended after a space, so ("Uploading", 42) gives "Uploading 42".
            var text = details == null ? message : $"{message} {details}";

            foreach (var consumer in _consumers)
            {
                consumer.Consume(DateTime.Now, "Info", text);
            }
        }
    }

    public class ConsoleLogConsumer : ILogConsumer
    {
        readonly bool _showDateTime;
        readonly bool _showLogLevel;

        public ConsoleLogConsumer(bool showDateTime = true, bool showLogLevel = true)
        {
            _showDateTime = showDateTime;
            _showLogLevel = showLogLevel;
        }

        public void Consume(DateTime time, string level, string message)
        {
            // With both flags on, a line reads like "14:03:07.125 Info: text"; with both off, only
            // the text is printed.
            var prefix = (_showDateTime ? time.ToString("HH:mm:ss.fff ") : string.Empty)
                + (_showLogLevel ? $"{level}: " : string.Empty);

            Console.WriteLine(prefix + message);
        }
    }

    /// <summary>
    /// Diagnostics that the user does not see by default; they go to the trace listeners.
    /// </summary>
    public static class Log
    {
        public static void Debug(string message, Exception exception = null)
        {
            // Only the exception's Message is appended, directly after the text; its stack trace
            // is not written.
            Trace.WriteLine(exception == null ? message : $"{message}{exception.Message}");
        }
    }
}
