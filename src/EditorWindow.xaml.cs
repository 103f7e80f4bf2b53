/*
 * Script editor dialog bound to an EditorViewModel, whose RunScript the Run button calls.
 */
using System.Windows;
using SlabImporter.ViewModels;

namespace SlabImporter
{
    public partial class EditorWindow : Window
    {
        readonly EditorViewModel viewModel;

        public EditorWindow(EditorViewModel viewModel)
        {
            this.viewModel = viewModel;
            InitializeComponent();
            DataContext = viewModel;
        }

        void Run_Click(object sender, RoutedEventArgs e)
        {
            viewModel.RunScript();
        }
    }
}
