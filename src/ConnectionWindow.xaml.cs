/*
 * Modal dialog that edits one ConnectionViewModel. The two password boxes are copied into its
 * ConnectionString by hand, and OK closes the dialog with a true result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using SlabImporter.ViewModels;

namespace SlabImporter
{
    public partial class ConnectionWindow : Window
    {
        readonly ConnectionViewModel viewModel;

        public ConnectionWindow(ConnectionViewModel viewModel)
        {
            this.viewModel = viewModel;
            InitializeComponent();
            DataContext = viewModel;
            // The view model fills its lists in place, from other threads: show their new items.
            viewModel.PropertyChanged += (sender, e) =>
            {
                // The handler runs on whatever thread raised the event, so Dispatcher.Invoke moves
                // the refresh to the UI thread. Only these two list names trigger a refresh.
                if (e.PropertyName is "Databases" or "VisibleInstances")
                    Dispatcher.Invoke(() => CollectionViewSource.GetDefaultView(e.PropertyName == "Databases" ? viewModel.Databases : viewModel.VisibleInstances).Refresh());
            };
        }

        void Password_Changed(object sender, RoutedEventArgs e)
        {
            // PasswordBox.Password is not a dependency property and cannot be bound, so each
            // change is copied into the model.
            viewModel.ConnectionString.Password = ((PasswordBox)sender).Password;
        }

        void FTPPassword_Changed(object sender, RoutedEventArgs e)
        {
            viewModel.ConnectionString.FTPPassword = ((PasswordBox)sender).Password;
        }

        void OK_Click(object sender, RoutedEventArgs e)
        {
            // In WPF, setting DialogResult closes the window and makes ShowDialog return true.
            DialogResult = true;
        }
    }
}
