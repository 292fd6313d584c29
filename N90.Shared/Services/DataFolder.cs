/*
 * The machine-wide data folder that the client and the service share (CommonApplicationData,
 * BELVILIX, N70), beside setting.json and data.json. The folder is created on each call.
 */
namespace N90.Shared.Services
{
    internal static class DataFolder
    {
        public static string GetFilePath(string fileName)
        {
            string dataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BELVILIX", "N70");
            Directory.CreateDirectory(dataDirectory);
            return Path.Combine(dataDirectory, fileName);
        }
    }
}
