/*
 * Writes the program's log as timestamped lines on the console, one line a call, with the level
 * in brackets. LoggerExtensions adds the HID log line and an exception log that names the member
 * that caught it.
 */
using System.Runtime.CompilerServices;

namespace N90.Shared.Services
{
    public static class Logger
    {
        public static void LogInfo(string message) => Write("INFO", message);

        public static void LogDebug(string message) => Write("DEBUG", message);

        public static void LogError(string message) => Write("ERROR", message);

        public static void LogError(Exception ex, string message) => Write("ERROR", $"{message}: {ex.Message}");

        private static void Write(string level, string message)
        {
            Console.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{level}] {message}");
        }
    }

    public static class LoggerExtensions
    {
        public static void LogHidCommunication(string operation, string details, bool success)
        {
            Logger.LogInfo($"[HID] {operation} {(success ? "succeeded" : "failed")}: {details}");
        }

        public static void LogExceptionWithCaller(this Exception ex, string message, [CallerMemberName] string caller = "")
        {
            Logger.LogError(ex, $"{caller}: {message}");
        }
    }
}
