/*
 * Modal dialog over a CustomConversionViewModel. It adds companies, opens the script editor for
 * one conversion row and then reruns that row's script with the edited conversion, and it saves
 * before closing.
 */
using System.Windows;
using SlabImporter.Models;
using SlabImporter.ViewModels;

namespace SlabImporter
{
    public partial class CustomConversionWindow : Window
    {
        readonly CustomConversionViewModel viewModel;

        public CustomConversionWindow(CustomConversionViewModel viewModel)
        {
            this.viewModel = viewModel;
            InitializeComponent();
            DataContext = viewModel;
        }

        void AddCompany_Click(object sender, RoutedEventArgs e)
        {
            // AddCompany returns false when the name is already present, and nothing is added
            // then.
            if (!viewModel.AddCompany(companyName.Text))
                MessageBox.Show("That company already exists.", "Notice");
        }

        void EditScript_Click(object sender, RoutedEventArgs e)
        {
            var row = (PropertyConversionViewModel)((FrameworkElement)sender).DataContext;
            // Uses the slab's own slabtribute with the row's name. If the slab has none, it uses a
            // new one built from the local definition with a null value.
            var slabtribute = viewModel.SlabSlabtributes.FirstOrDefault(s => s.Definition.Name == row.Name) ?? new Slabtribute(row.Conversion.LocalDefinition, null);
            new EditorWindow(new EditorViewModel(row.Conversion, slabtribute, viewModel.SlabSlabtributes)) { Owner = this }.ShowDialog();
            // ShowDialog blocks until the editor closes, so the row's Output is recomputed only
            // after the script edits.
            row.RunScript(slabtribute.Value);
        }

        void Save_Click(object sender, RoutedEventArgs e)
        {
            // Close is reached only if Save returns without throwing.
            viewModel.Save();
            Close();
        }
    }
}
