/*
 * Logs an exception as one flat text line at Error or Critical level. The line holds the
 * exception's full type name, an optional caller message, the exception message and the stack
 * trace, joined by " | ". Inner exceptions are not written.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Text;

namespace TelviVia.Agent.Core.Logging
{
    public static class LoggerExtensions
    {
        public static void LogExceptionAsError(this ILogger logger, Exception exception, string message = null)
        {
            logger.LogError(GetExceptionString(exception, message));
        }

        public static void LogException(this ILogger logger, Exception exception, string message = null)
        {
            logger.LogCritical(GetExceptionString(exception, message));
        }

        private static string GetExceptionString(Exception exception, string message = null)
        {
            var builder = new StringBuilder();
            builder.Append($"An exception of type {exception.GetType().FullName} has been thrown:");

            // A null or empty message drops the custom part entirely.
            if (!string.IsNullOrEmpty(message))
            {
                builder.Append($" | Custom message: {message}");
            }

            builder.Append($" | Exception message: {exception.Message}");
            // StackTrace is null for an exception that was never thrown, which leaves this section
            // blank.
            builder.Append($" | Call stack: {exception.StackTrace}");

            return builder.ToString();
        }
    }
}
