namespace quaritor.Neptune.Utils.Logging
{
    using System;

    /// <summary>
    /// Writes one line a call to the console, tagged with its level; errors go to standard error.
    /// </summary>
    public static class Logger
    {
        public static void Spam(string message) => Console.WriteLine($"[SPAM] {message}");

        public static void Debug(string message) => Console.WriteLine($"[DEBUG] {message}");

        public static void Info(string message) => Console.WriteLine($"[INFO] {message}");

        public static void LogError(string message) => Console.Error.WriteLine($"[ERROR] {message}");

        public static void LogException(Exception exception) => Console.Error.WriteLine($"[EXCEPTION] {exception}");
    }
}
