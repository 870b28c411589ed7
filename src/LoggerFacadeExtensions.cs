using System;
using BrimerelFisher.Licensing.Properties;

namespace BrimerelFisher.Licensing
{
    /// <summary>
    /// Provides extensions to <see cref="ILoggerFacade"/> that simplify the logging for callers.
    /// </summary>
    /// <remarks>
    /// <para>
    /// These extensions are usually use to add support for additional arguments for instance to the
    /// <see cref="ILoggerFacade.Log(string,LogCategory)"/> method.
    /// </para>
    /// </remarks>
    public static class LoggerFacadeExtensions
    {
        /// <summary>
        /// A null logger or an empty message is dropped silently. Unlike the delegate overload,
        /// this path does not ask IsEnabled first.
        /// </summary>
        private static void Log(ILoggerFacade logger, LogCategory category, string message, params object[] args)
        {
            if (logger == null || string.IsNullOrEmpty(message)) return;

            // Without arguments the message is logged verbatim, so braces in it, as in exception
            // text, are not read as format items.
            if (args == null || args.Length == 0)
            {
                logger.Log(message, category);
                return;
            }

            // With arguments, a placeholder count that does not match the arguments makes
            // string.Format throw FormatException.
            logger.Log(string.Format(message, args), category);
        }

        /// <summary>
        /// Provides logging with delayed formatting of the message.
        /// </summary>
        /// <param name="logger">The logger that will perform the log-entry.</param>
        /// <param name="function">A function that construct the message to log.</param>
        /// <param name="category">The category of the log entry.</param>
        /// <remarks>
        /// <para>
        /// Callers can use this method to delegate the building of the log-message until some parameters are verified.
        /// </para>
        /// <para>
        /// If the logger category is disabled the method will return immediately and will not execute neither the
        /// input function nor the log it.
        /// </para>
        /// </remarks>
        /// <exception cref="System.ArgumentNullException"><paramref name="function"/> is <see langword="null"/>.</exception>
        public static void Log(this ILoggerFacade logger, Func<string> function, LogCategory category)
        {
            // Verify input
            Requires.NotNull(function, "function");

            // Verify category is enable
            if (logger == null || !logger.IsEnabled(category))
                return;

            // Log message
            logger.Log(function(), category);
        }

        /// <summary>
        /// Logs an entry as debug information.
        /// </summary>
        /// <param name="logger">The logger that will perform the log-entry.</param>
        /// <param name="message">A message or message format that will be logged.</param>
        /// <param name="args">If the message string is a format item then this list of arguments are used to populate the format items.</param>
        public static void LogDebug(this ILoggerFacade logger, string message, params object[] args)
        {
            // Passing null for args is treated like passing none, and the message is logged
            // verbatim.
            Log(logger, LogCategory.Debug, message, args);
        }

        /// <summary>
        /// Logs a debug entry using a delegate function, so the message will be formatted only if the
        /// logger category is enabled.
        /// </summary>
        /// <param name="logger">The logger that will perform the log-entry.</param>
        /// <param name="function">A function that construct the message to log.</param>
        /// <exception cref="System.ArgumentNullException"><paramref name="function"/> is <see langword="null"/>.</exception>
        public static void LogDebug(this ILoggerFacade logger, Func<string> function)
        {
            Log(logger, function, LogCategory.Debug);
        }

        /// <summary>
        /// Logs an entry as informational data.
        /// </summary>
        /// <param name="logger">The logger that will perform the log-entry.</param>
        /// <param name="message">A message or message format that will be logged.</param>
        /// <param name="args">If the message string is a format item then this list of arguments are used to populate the format items.</param>
        public static void LogInformation(this ILoggerFacade logger, string message, params object[] args)
        {
            // Formatting follows the same rules as LogDebug: no arguments means verbatim,
            // arguments mean string.Format.
            Log(logger, LogCategory.Information, message, args);
        }

        /// <summary>
        /// Logs a information entry using a delegate function, so the message will be formatted only if the
        /// logger category is enabled.
        /// </summary>
        /// <param name="logger">The logger that will perform the log-entry.</param>
        /// <param name="function">A function that construct the message to log.</param>
        /// <exception cref="System.ArgumentNullException"><paramref name="function"/> is <see langword="null"/>.</exception>
        public static void LogInformation(this ILoggerFacade logger, Func<string> function)
        {
            Log(logger, function, LogCategory.Information);
        }

        /// <summary>
        /// Logs an entry as a warning.
        /// </summary>
        /// <param name="logger">The logger that will perform the log-entry.</param>
        /// <param name="message">A message or message format that will be logged.</param>
        /// <param name="args">If the message string is a format item then this list of arguments are used to populate the format items.</param>
        public static void LogWarning(this ILoggerFacade logger, string message, params object[] args)
        {
            // A null logger is allowed here and simply logs nothing.
            Log(logger, LogCategory.Warning, message, args);
        }

        /// <summary>
        /// Logs a warning entry using a delegate function, so the message will be formatted only if the
        /// logger category is enabled.
        /// </summary>
        /// <param name="logger">The logger that will perform the log-entry.</param>
        /// <param name="function">A function that construct the message to log.</param>
        /// <exception cref="System.ArgumentNullException"><paramref name="function"/> is <see langword="null"/>.</exception>
        public static void LogWarning(this ILoggerFacade logger, Func<string> function)
        {
            Log(logger, function, LogCategory.Warning);
        }

        /// <summary>
        /// Logs an entry as an error.
        /// </summary>
        /// <param name="logger">The logger that will perform the log-entry.</param>
        /// <param name="message">A message or message format that will be logged.</param>
        /// <param name="args">If the message string is a format item then this list of arguments are used to populate the format items.</param>
        public static void LogError(this ILoggerFacade logger, string message, params object[] args)
        {
            // An empty message is dropped rather than logged as a blank entry.
            Log(logger, LogCategory.Error, message, args);
        }

        /// <summary>
        /// Logs an error entry using a delegate function, so the message will be formatted only if the
        /// logger category is enabled.
        /// </summary>
        /// <param name="logger">The logger that will perform the log-entry.</param>
        /// <param name="function">A function that construct the message to log.</param>
        /// <exception cref="System.ArgumentNullException"><paramref name="function"/> is <see langword="null"/>.</exception>
        public static void LogError(this ILoggerFacade logger, Func<string> function)
        {
            Log(logger, function, LogCategory.Error);
        }

        /// <summary>
        /// Logs an error entry from an exception.
        /// </summary>
        /// <param name="logger">The logger that will perform the log-entry.</param>
        /// <param name="exception">The exception that caused the entry.</param>
        /// <exception cref="System.ArgumentNullException"><paramref name="exception"/> is <see langword="null"/>.</exception>
        public static void LogError(this ILoggerFacade logger, Exception exception)
        {
            // Verify that exception is not null
            Requires.NotNull(exception, "exception");

            // Log message
            Log(logger, LogCategory.Error, exception.ToString());
        }
    }
}
