// Stand-in for Xceed.Wpf.DataGrid.DataGridControl: a WPF DataGrid with a ReadOnly switch, whose selection changes
// are reported as DataGridSelectionChangedEventArgs (one SelectionInfo holding the added and removed items).
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Xceed.Wpf.DataGrid
{
    public delegate void DataGridSelectionChangedEventHandler(object sender, DataGridSelectionChangedEventArgs e);

    public class SelectionInfo
    {
        public SelectionInfo(IEnumerable<object> addedItems, IEnumerable<object> removedItems)
        {
            AddedItems = new ReadOnlyCollection<object>(addedItems.ToList());
            RemovedItems = new ReadOnlyCollection<object>(removedItems.ToList());
        }

        public ReadOnlyCollection<object> AddedItems { get; }

        public ReadOnlyCollection<object> RemovedItems { get; }
    }

    public class DataGridSelectionChangedEventArgs : RoutedEventArgs
    {
        public DataGridSelectionChangedEventArgs(RoutedEvent routedEvent, IList<SelectionInfo> selectionInfos)
            : base(routedEvent)
        {
            SelectionInfos = selectionInfos;
        }

        public IList<SelectionInfo> SelectionInfos { get; }
    }

    public class DataGridControl : System.Windows.Controls.DataGrid
    {
        public static readonly DependencyProperty ReadOnlyProperty =
            DependencyProperty.Register("ReadOnly", typeof(bool), typeof(DataGridControl),
                new PropertyMetadata(false, OnReadOnlyChanged));

        public static readonly new RoutedEvent SelectionChangedEvent =
            EventManager.RegisterRoutedEvent("SelectionChanged", RoutingStrategy.Bubble,
                typeof(DataGridSelectionChangedEventHandler), typeof(DataGridControl));

        public bool ReadOnly
        {
            get { return (bool)GetValue(ReadOnlyProperty); }
            set { SetValue(ReadOnlyProperty, value); }
        }

        public new event DataGridSelectionChangedEventHandler SelectionChanged
        {
            add { AddHandler(SelectionChangedEvent, value); }
            remove { RemoveHandler(SelectionChangedEvent, value); }
        }

        private static void OnReadOnlyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((DataGridControl)d).IsReadOnly = (bool)e.NewValue;
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            var info = new SelectionInfo(e.AddedItems.Cast<object>(), e.RemovedItems.Cast<object>());
            // Each change becomes a single SelectionInfo holding only the added and removed items;
            // Xceed's SelectionInfo also carries item and cell ranges and its DataGridContext,
            // which this stub lacks.
            RaiseEvent(new DataGridSelectionChangedEventArgs(SelectionChangedEvent, new List<SelectionInfo> { info }));
        }
    }
}
