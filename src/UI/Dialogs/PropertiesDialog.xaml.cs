/*
 * Shows one app package's details in a window bound to its view model, and hands the copy and
 * open-folder actions to the main window.
 */
using MelsaRa.AppBuster.WinApp.ViewModel;
using MelsaRa.Shared.Lib.UI.Support;
using System.Windows;
using static MelsaRa.AppBuster.WinApp.Properties.Resources;

namespace MelsaRa.AppBuster.WinApp.UI.Dialogs
{
    /// <summary>
    /// Interaction logic for PropertiesDialog.xaml
    /// </summary>
    public partial class PropertiesDialog : Window
    {
        public PropertiesDialog(AppPackageVM AppPackageVM) {
            InitializeComponent();
            WindowEx.CenterWindow(this);
            // Centered once at construction, then again on the owner once the window has loaded.
            Loaded += (_, _) => WindowEx.CenterOnOwner(this, true);

            DataContext = AppPackageVM;
            Title = string.Format(PropertiesDialog_Title_Template, AppPackageVM.DisplayName);
            DetailsControl.DisplayDetails(AppPackageVM);

        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) {
            Close();
        }

        private void CopyToClipboardButton_Click(object sender, RoutedEventArgs e) {
            // Casts DataContext back to the view model set in the constructor; with no main window
            // instance the click does nothing.
            MainWindow.Instance?.CopyToClipboard((AppPackageVM)DataContext);
        }

        private void OpenFolderButton_Click(object sender, RoutedEventArgs e) {
            MainWindow.Instance?.OpenFolder((AppPackageVM)DataContext);
        }

    }
}
