/*
 * Exception carrying an ExitCode with its message; either constructor sets the code once, and the
 * ExitCode property only reads it.
 */
using System;

namespace Xamarin.UITest.ConsoleApp
{
	public class ConsoleException : Exception
	{
		private readonly ExitCode _exitCode;

		public ConsoleException(ExitCode exitCode, string message) : base(message)
		{
			_exitCode = exitCode;
		}

		public ConsoleException(ExitCode exitCode, string message, Exception innerException) : base(message, innerException)
		{
			_exitCode = exitCode;
		}

		public ExitCode ExitCode
		{
			get { return _exitCode; }
		}
	}
}
