// Stand-in for Xceed.Wpf.Toolkit.RangeSlider: a lower and a higher value, each raising its own changed event.
using System.Windows;
using System.Windows.Controls;

namespace Xceed.Wpf.Toolkit
{
    public class RangeSlider : Control
    {
        /// <summary>
        /// No coercion is done here, so LowerValue may exceed HigherValue, whereas Xceed's
        /// RangeSlider keeps the lower value no higher than the higher one.
        /// </summary>
        public static readonly DependencyProperty LowerValueProperty =
            DependencyProperty.Register("LowerValue", typeof(double), typeof(RangeSlider),
                new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnLowerValueChanged));

        public static readonly DependencyProperty HigherValueProperty =
            DependencyProperty.Register("HigherValue", typeof(double), typeof(RangeSlider),
                new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnHigherValueChanged));

        public static readonly RoutedEvent LowerValueChangedEvent =
            EventManager.RegisterRoutedEvent("LowerValueChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(RangeSlider));

        public static readonly RoutedEvent HigherValueChangedEvent =
            EventManager.RegisterRoutedEvent("HigherValueChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(RangeSlider));

        public double LowerValue
        {
            get { return (double)GetValue(LowerValueProperty); }
            set { SetValue(LowerValueProperty, value); }
        }

        public double HigherValue
        {
            get { return (double)GetValue(HigherValueProperty); }
            set { SetValue(HigherValueProperty, value); }
        }

        public event RoutedEventHandler LowerValueChanged
        {
            add { AddHandler(LowerValueChangedEvent, value); }
            remove { RemoveHandler(LowerValueChangedEvent, value); }
        }

        public event RoutedEventHandler HigherValueChanged
        {
            add { AddHandler(HigherValueChangedEvent, value); }
            remove { RemoveHandler(HigherValueChangedEvent, value); }
        }

        private static void OnLowerValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((RangeSlider)d).RaiseEvent(new RoutedEventArgs(LowerValueChangedEvent));
        }

        private static void OnHigherValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((RangeSlider)d).RaiseEvent(new RoutedEventArgs(HigherValueChangedEvent));
        }
    }
}
