/*
 * The client's texts: two string dictionaries, Resources/Languages/zh-CN.xaml and en-US.xaml, one
 * of which is merged into the application's resources. GetString reads the current one (as
 * DynamicResource does in XAML), and SwitchLanguage swaps it at run time.
 */
using System.Windows;

namespace N90.Client.Modules
{
    public static class LanguageHelper
    {
        private const string LanguageFolder = "Resources/Languages/";

        /// <summary>
        /// The text of the key in the current language; the key itself when it has none.
        /// </summary>
        public static string GetString(string key)
        {
            return Application.Current?.TryFindResource(key) as string ?? key;
        }

        /// <summary>
        /// Takes "zh-CN" or "en-US"; anything else is taken as "zh-CN".
        /// </summary>
        public static void SwitchLanguage(string languageCode)
        {
            var code = languageCode == "en-US" ? "en-US" : "zh-CN";
            var dictionaries = Application.Current.Resources.MergedDictionaries;
            var current = dictionaries.FirstOrDefault(d => d.Source?.OriginalString.Contains(LanguageFolder) == true);
            var replacement = new ResourceDictionary { Source = new Uri($"pack://application:,,,/{LanguageFolder}{code}.xaml") };
            if (current != null)
            {
                dictionaries[dictionaries.IndexOf(current)] = replacement;
            }
            else
            {
                dictionaries.Add(replacement);
            }
        }
    }
}
