// Stand-in for Xceed.Wpf.DataGrid.Column: a grid column whose cells show the row's FieldName value
// through CellContentTemplate.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Xceed.Wpf.DataGrid
{
    public class Column : DataGridColumn
    {
        public string FieldName { get; set; }

        public DataTemplate CellContentTemplate { get; set; }

        protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem)
        {
            var presenter = new ContentPresenter { ContentTemplate = CellContentTemplate };
            presenter.SetBinding(ContentPresenter.ContentProperty, new Binding(FieldName));
            return presenter;
        }

        protected override FrameworkElement GenerateEditingElement(DataGridCell cell, object dataItem)
        {
            return GenerateElement(cell, dataItem);
        }
    }
}
