/*
 * Starts the client: loads the saved language's strings (the styles come from App.xaml) and
 * opens the main window.
 */
using System.Windows;
using N90.Shared.Services;

namespace N90.Client
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            LanguageHelper.SwitchLanguage(new LanguageService().LoadLanguageSetting());
            base.OnStartup(e);
            new MainWindow().Show();
        }
    }
}
