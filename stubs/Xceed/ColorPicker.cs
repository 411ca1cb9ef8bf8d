// Stand-in for Xceed.Wpf.Toolkit.ColorPicker: a drop-down of swatches over the named colours of
// System.Windows.Media.Colors. It shows SelectedColor (a colour that has no name gets a swatch of its
// own), a choice sets SelectedColor, and SelectedColorChanged is raised when it changes.
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Xceed.Wpf.Toolkit
{
    /// <summary>
    /// Built on ComboBox, with a flat list of swatches taken from the Colors properties. The Xceed
    /// ColorPicker derives from Control and offers standard, available and recent colour palettes
    /// and an advanced colour canvas. None of these exist in this stub.
    /// </summary>
    public class ColorPicker : ComboBox
    {
        public static readonly DependencyProperty SelectedColorProperty =
            DependencyProperty.Register("SelectedColor", typeof(Color?), typeof(ColorPicker),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedColorChanged));

        public static readonly RoutedEvent SelectedColorChangedEvent =
            EventManager.RegisterRoutedEvent("SelectedColorChanged", RoutingStrategy.Bubble,
                typeof(RoutedPropertyChangedEventHandler<Color?>), typeof(ColorPicker));

        private readonly ObservableCollection<SolidColorBrush> _swatches;

        public ColorPicker()
        {
            _swatches = new ObservableCollection<SolidColorBrush>(typeof(Colors).GetProperties(BindingFlags.Public | BindingFlags.Static)
                .Select(p => new SolidColorBrush((Color)p.GetValue(null))));
            var swatch = new FrameworkElementFactory(typeof(Rectangle));
            swatch.SetValue(WidthProperty, 40.0);
            swatch.SetValue(HeightProperty, 14.0);
            swatch.SetBinding(Shape.FillProperty, new Binding());
            ItemTemplate = new DataTemplate { VisualTree = swatch };
            ItemsSource = _swatches;
        }

        public Color? SelectedColor
        {
            get { return (Color?)GetValue(SelectedColorProperty); }
            set { SetValue(SelectedColorProperty, value); }
        }

        public event RoutedPropertyChangedEventHandler<Color?> SelectedColorChanged
        {
            add { AddHandler(SelectedColorChangedEvent, value); }
            remove { RemoveHandler(SelectedColorChangedEvent, value); }
        }

        // The chosen swatch becomes SelectedColor; the current value keeps a one-way binding in place.
        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            if (SelectedItem is SolidColorBrush chosen && chosen.Color != SelectedColor)
            {
                SetCurrentValue(SelectedColorProperty, (Color?)chosen.Color);
            }
        }

        private static void OnSelectedColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var picker = (ColorPicker)d;
            var color = (Color?)e.NewValue;
            SolidColorBrush shown = null;
            if (color.HasValue)
            {
                shown = picker._swatches.FirstOrDefault(b => b.Color == color.Value);
                if (shown == null)
                {
                    shown = new SolidColorBrush(color.Value);
                    picker._swatches.Insert(0, shown);
                }
            }
            picker.SelectedItem = shown;
            picker.RaiseEvent(new RoutedPropertyChangedEventArgs<Color?>((Color?)e.OldValue, color, SelectedColorChangedEvent));
        }
    }
}
