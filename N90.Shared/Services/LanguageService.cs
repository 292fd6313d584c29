/*
 * Keeps the chosen language as its culture code ("zh-CN" or "en-US") in a small file in the data
 * folder, so that the client and the service share it; Chinese is the default. GetString gives the
 * service-side texts, such as OpenRgbService's status messages, in the saved language.
 */
using System.Globalization;

namespace N90.Shared.Services
{
    public class LanguageService
    {
        private const string Chinese = "zh-CN";
        private const string English = "en-US";

        private static string LanguageFilePath => DataFolder.GetFilePath("language.txt");

        private static readonly Dictionary<string, (string Chinese, string English)> Texts = new()
        {
            ["OpenRgbDetecting"] = ("正在检测 OpenRGB...", "Detecting OpenRGB..."),
            ["OpenRgbDetectingDetail"] = ("正在查找外部或内置的 OpenRGB", "Looking for an external or the built-in OpenRGB"),
            ["OpenRgbConnectedExternal"] = ("已连接外部 OpenRGB", "Connected to external OpenRGB"),
            ["OpenRgbConnectedExternalDetail"] = ("灯光颜色跟随 OpenRGB，此处只读", "The lighting follows OpenRGB; the colour is read-only here"),
            ["OpenRgbConnectedEmbedded"] = ("已连接内置 OpenRGB", "Connected to built-in OpenRGB"),
            ["OpenRgbConnectedEmbeddedDetail"] = ("所选颜色同步到所有 RGB 设备", "The chosen colour is synced to every RGB device"),
            ["OpenRgbNotConnected"] = ("未连接 OpenRGB", "OpenRGB not connected"),
            ["OpenRgbNotConnectedDetail"] = ("请启动 OpenRGB 并开启其 SDK 服务器 (127.0.0.1:6742)", "Start OpenRGB with its SDK server on 127.0.0.1:6742"),
        };

        /// <summary>
        /// Returns "en-US" only when that is saved; anything else, or no file, gives "zh-CN".
        /// </summary>
        public string LoadLanguageSetting()
        {
            try
            {
                if (File.Exists(LanguageFilePath) && File.ReadAllText(LanguageFilePath).Trim() == English)
                {
                    return English;
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to load the language setting");
            }
            return Chinese;
        }

        public void ApplyLanguageSetting()
        {
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(LoadLanguageSetting());
        }

        public Language GetCurrentLanguage()
        {
            return LoadLanguageSetting() == English ? Language.en_US : Language.zh_CN;
        }

        public void SetLanguage(Language language)
        {
            try
            {
                File.WriteAllText(LanguageFilePath, language == Language.en_US ? English : Chinese);
                ApplyLanguageSetting();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to save the language setting");
            }
        }

        /// <summary>
        /// An unknown key is returned as it is.
        /// </summary>
        public static string GetString(string key)
        {
            if (!Texts.TryGetValue(key, out var text))
            {
                return key;
            }
            return new LanguageService().LoadLanguageSetting() == English ? text.English : text.Chinese;
        }
    }
}
