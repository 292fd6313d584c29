/*
 * Starts the client when the user logs on, through a small command file in the user's Startup
 * folder that launches this executable.
 */
using System.IO;

namespace N90.Client.Services
{
    public class StartupService
    {
        /// <summary>
        /// The path is worked out again on each use, and the file name is fixed, so every method
        /// works on the same file whatever AppName holds.
        /// </summary>
        private static string StartupFilePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "N90 Client.cmd");

        public string AppName { get; }

        public StartupService(string appName)
        {
            AppName = appName;
        }

        /// <summary>
        /// Only the file's presence counts; its contents are not read, so any file with this name
        /// reads as set.
        /// </summary>
        public static bool IsCompleteAutoStartSet() => File.Exists(StartupFilePath);

        public static bool SetupCompleteAutoStart()
        {
            try
            {
                // The empty quoted title stops start from taking the quoted executable path as a
                // window title, and @ hides the echoed line; WriteAllText replaces an existing
                // file, so repeated calls leave a single entry.
                File.WriteAllText(StartupFilePath, $"@start \"\" \"{Environment.ProcessPath}\"\r\n");
                return true;
            }
            catch (Exception)
            {
                // Any failure to write, such as denied access, comes back as false instead of an
                // exception.
                return false;
            }
        }

        public static bool RemoveCompleteAutoStart()
        {
            try
            {
                // File.Delete does not throw for a file that is already gone, so removing twice
                // still returns true.
                File.Delete(StartupFilePath);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
