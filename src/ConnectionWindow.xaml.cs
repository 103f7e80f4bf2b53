using System.Windows;
using System.Windows.Controls;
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
        }

        void Password_Changed(object sender, RoutedEventArgs e)
        {
            viewModel.ConnectionString.Password = ((PasswordBox)sender).Password;
        }

        void FTPPassword_Changed(object sender, RoutedEventArgs e)
        {
            viewModel.ConnectionString.FTPPassword = ((PasswordBox)sender).Password;
        }

        void OK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
