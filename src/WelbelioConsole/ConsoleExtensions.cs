/*
 * Writes console lines prefixed with the local time to the millisecond; WriteException puts an
 * optional label and a colon before the exception's full ToString text.
 */
using System;

namespace WelbelioConsole
{
    /// <summary>
    /// Timestamped lines on the console log.
    /// </summary>
    public static class ConsoleExtensions
    {
        public static void WriteMessage(this string message)
        {
            Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}");
        }

        public static void WriteException(this Exception exception, string message = null)
        {
            $"{message}{(message == null ? "" : ": ")}{exception}".WriteMessage();
        }
    }
}
