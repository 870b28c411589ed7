/*
 * Logging contract that can also report whether a category is enabled.
 */
using System;

namespace BrimerelFisher.Licensing
{
	public interface ILoggerFacade
	{
		Boolean IsEnabled(LogCategory category);
		void Log(String message, LogCategory category);
	}
}
