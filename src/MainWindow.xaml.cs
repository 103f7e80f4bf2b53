/*
 * Main window over a MainViewModel that runs the connection, custom conversion and import flows as
 * modal dialogs or background work, and passes their results back to the view model. A one-second
 * DispatcherTimer ticks on the UI thread and asks the view model for forwarded files until Dispose
 * stops it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SlabImporter.ViewModels;

namespace SlabImporter
{
    public partial class MainWindow : Window, IDisposable
    {
        readonly MainViewModel viewModel;
        readonly DispatcherTimer timer;

        public MainWindow(MainViewModel viewModel)
        {
            this.viewModel = viewModel;
            InitializeComponent();
            DataContext = viewModel;

            // Picks up the files that a second start forwards.
            timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            timer.Tick += (sender, e) => viewModel.ReadForwardedFiles();
            timer.Start();
        }

        void NewConnection_Click(object sender, RoutedEventArgs e)
        {
            var connection = new ConnectionViewModel();
            // ShowDialog returns a nullable bool, and only true, set by the OK button, adds the
            // connection. Closing the dialog any other way discards it.
            if (new ConnectionWindow(connection) { Owner = this }.ShowDialog() == true)
                viewModel.AddConnection(connection.ConnectionString);
        }

        void RemoveConnection_Click(object sender, RoutedEventArgs e)
        {
            viewModel.RemoveSelectedConnection();
        }

        void Slab_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A change that only removes items has no added item and leaves SelectedSlab as it
            // was.
            if (e.AddedItems.Count > 0)
                viewModel.SelectedSlab = (SlabViewModel)e.AddedItems[0];
        }

        void CustomConversions_Click(object sender, RoutedEventArgs e)
        {
            var customConversions = viewModel.CreateCustomConversionViewModel();
            if (customConversions == null)
            {
                MessageBox.Show("Choose a connection and a slab first.", "Notice");
                return;
            }
            new CustomConversionWindow(customConversions) { Owner = this }.ShowDialog();
            // Companies are read again from the database so that any saved by the dialog appear.
            viewModel.LoadCompanies();
        }

        async void Import_Click(object sender, RoutedEventArgs e)
        {
            importButton.IsEnabled = false;
            // Import runs on a thread-pool thread so the window stays responsive. The button stays
            // disabled until it returns, so two imports never overlap.
            var failed = await Task.Run(viewModel.Import);
            importButton.IsEnabled = true;
            // The count covers both slabs whose custom conversion failed and slabs whose import
            // failed.
            MessageBox.Show(failed.Count == 0 ? "The slabs were imported." : failed.Count + " slabs failed to import.", "Notice");
        }

        public void Dispose()
        {
            timer.Stop();
        }
    }
}
