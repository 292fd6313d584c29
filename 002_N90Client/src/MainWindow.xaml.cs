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
        private readonly Dictionary<NavigationButton, Func<Page>> _pageFactories;
        private readonly Dictionary<NavigationButton, Page> _pages = new();

        public MainWindow()
        {
            InitializeComponent();
            _pageFactories = new()
            {
                [N90Button] = () => new N90Page(),
                [SystemInformationButton] = () => new SystemInformationPage(),
                [SettingsButton] = () => new SettingsPage()
            };
            Show(N90Button);
        }

        private void NavigationButton_Click(object sender, RoutedEventArgs e)
        {
            Show((NavigationButton)sender);
        }

        private void Show(NavigationButton button)
        {
            foreach (var navigationButton in _pageFactories.Keys)
            {
                navigationButton.IsSelected = navigationButton == button;
            }
            if (!_pages.TryGetValue(button, out var page))
            {
                page = _pageFactories[button]();
                _pages[button] = page;
            }
            MainFrame.Navigate(page);
        }
    }
}
