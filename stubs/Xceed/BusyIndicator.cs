// Stand-in for Xceed.Wpf.Toolkit.BusyIndicator: a content control that ignores the mouse while IsBusy is set.
using System.Windows;
using System.Windows.Controls;

namespace Xceed.Wpf.Toolkit
{
    /// <summary>
    /// Only turns off hit testing while busy; the Xceed control also shows a busy overlay.
    /// </summary>
    public class BusyIndicator : ContentControl
    {
        public static readonly DependencyProperty IsBusyProperty =
            DependencyProperty.Register("IsBusy", typeof(bool), typeof(BusyIndicator),
                new PropertyMetadata(false, OnIsBusyChanged));

        public bool IsBusy
        {
            get { return (bool)GetValue(IsBusyProperty); }
            set { SetValue(IsBusyProperty, value); }
        }

        private static void OnIsBusyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((BusyIndicator)d).IsHitTestVisible = !(bool)e.NewValue;
        }
    }
}
