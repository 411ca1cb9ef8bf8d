/*
 * Code-behind for a legend editor view. A colour chosen in a picker is written back to the legend
 * item bound to that picker. When an item is added while the add-in is unlicensed, the legend grid
 * is disabled once the legend already holds more than two items.
 */
using AldeVio.Util;
using AldeVio.ViewModel;
using System;
using System.Windows;
using System.Windows.Controls;
using Xceed.Wpf.Toolkit;

namespace AldeVio.View
{
    /// <summary>
    /// Interaction logic for UserControlLegend.xaml
    /// </summary>
    public partial class UserControlLegend : UserControl
    {
        public UserControlLegend()
        {
            InitializeComponent();
        }

        private void ColorPicker_SelectedColorChanged(object sender, RoutedPropertyChangedEventArgs<Nullable<System.Windows.Media.Color>> e)
        {
            try
            {
                var colorPicker = (ColorPicker)e.Source;

                if (colorPicker.DataContext is LegendItemVm)
                {
                    var dc = (LegendItemVm)colorPicker.DataContext;

                    // NewValue is nullable; a cleared colour makes Value throw, and the catch
                    // passes that to the handler.
                    dc.Color = e.NewValue.Value;
                }
            }
            catch (Exception ex)
            {
                new ExceptionHandler().HandleException(ex, "UserControlLegend.ColorPicker_SelectedColorChanged", true);
            }
        }

        private void DataGridLegend_AddingNewItem(object sender, AddingNewItemEventArgs e)
        {
            if (e.NewItem is LegendItemVm)
            {
                var newItem = (LegendItemVm)e.NewItem;

                if (false == Globals.ThisAddIn.IsLicensed())
                {
                    // With three items already present, adding one more while unlicensed disables
                    // the whole grid. The add still proceeds, and only further edits through the
                    // grid are blocked.
                    if (((LegendVm)DataGridLegend.DataContext).Items.Count > 2)
                    {
                        DataGridLegend.IsEnabled = false;
                    }
                }
            }
        }
    }
}
