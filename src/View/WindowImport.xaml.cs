/*
 * Import dialog bound to the add-in's application view model. The import button takes the view
 * model from its own DataContext and runs its XML import command; on failure it logs the error and
 * shows a message box. Cancel sets a false dialog result and hides the window rather than closing
 * it.
 */
using System.Windows;
using System.Windows.Controls;
using System;

namespace AldeVio.View
{
    /// <summary>
    /// Interaction logic for WindowImport.xaml
    /// </summary>
    public partial class WindowImport : Window
    {
        public WindowImport()
        {
            InitializeComponent();
            DataContext = Globals.ThisAddIn.AppVm;
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Hide();
        }

        private void ButtonImport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Button button = (Button)sender;
                ViewModel.ApplicationVm applicationVm = (ViewModel.ApplicationVm)button.DataContext;
                applicationVm.RunCommandImportXml();
            }
            catch (Exception ex)
            {
                new AldeVio.Util.ExceptionHandler().HandleException(ex, "WindowImport.ButtonImport_Click", true);
                MessageBox.Show("Unable to import the file", "Import Error");
            }
        }
    }
}
