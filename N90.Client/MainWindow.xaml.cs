/*
 * The main window: navigation buttons on the left show the N90, system information and settings
 * pages in the frame. Each page is created the first time it is shown and kept afterwards.
 */
using System.Windows;
using System.Windows.Controls;
using N90.Client.Views.Components;
using N90.Client.Views.Pages;

namespace N90.Client
{
    public partial class MainWindow : Window
    {
        private readonly Dictionary<NavigationButton, Lazy<Page>> _pages;

        public MainWindow()
        {
            InitializeComponent();
            _pages = new()
            {
                [N90Button] = new Lazy<Page>(() => new N90Page()),
                [SystemInformationButton] = new Lazy<Page>(() => new SystemInformationPage()),
                [SettingsButton] = new Lazy<Page>(() => new SettingsPage())
            };
            Show(N90Button);
        }

        private void NavigationButton_Click(object sender, RoutedEventArgs e)
        {
            Show((NavigationButton)sender);
        }

        private void Show(NavigationButton button)
        {
            foreach (var navigationButton in _pages.Keys)
            {
                navigationButton.IsSelected = navigationButton == button;
            }
            MainFrame.Navigate(_pages[button].Value);
        }
    }
}
