/*
 * ApplicationException that carries a StartupFailure value beside the message. The two-argument
 * constructor passes no inner exception.
 */
using System;

namespace FenbeTor.Presentation
{
	public class StartupException : ApplicationException
	{
		public StartupException(string message, Exception innerException, StartupFailure failure)
			: base(message, innerException)
		{
			Failure = failure;
		}

		public StartupException(string message, StartupFailure failure)
			: this(message, null, failure) {}

		public StartupFailure Failure { get; private set; }
	}
}
