/*
 * Legend dialog for a legend view model; the one-argument constructor binds both the window and
 * its legend control to it. OK and Cancel set the dialog result to true or false and hide the
 * window instead of closing it.
 */
using AldeVio.Util;
using AldeVio.ViewModel;
using System.Windows;
using System.Windows.Controls;

namespace AldeVio.View
{
    /// <summary>
    /// Interaction logic for WindowLegend.xaml
    /// </summary>
    public partial class WindowLegend : Window
    {
        public WindowLegend()
        {
            InitializeComponent();
        }

        public WindowLegend(LegendVm legend)
        {
            InitializeComponent();
            DataContext = legend;
            ucLegend.DataContext = legend;
        }

        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            this.Hide();
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            this.Hide();
        }

        private void ButtonAdd_Click(object sender, RoutedEventArgs e)
        {
        }
    }
}
