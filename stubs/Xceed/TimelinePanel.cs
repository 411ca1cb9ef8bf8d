// Stand-in for Xceed.Wpf.Toolkit.TimelinePanel: places each child along the BeginDate to EndDate span by its
// attached Date (and DateEnd), and moves a child that would overlap an earlier one down to the next free row.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Xceed.Wpf.Toolkit
{
    public class TimelinePanel : Panel
    {
        public static readonly DependencyProperty BeginDateProperty =
            DependencyProperty.Register("BeginDate", typeof(DateTime), typeof(TimelinePanel),
                new FrameworkPropertyMetadata(DateTime.MinValue, FrameworkPropertyMetadataOptions.AffectsMeasure));

        public static readonly DependencyProperty EndDateProperty =
            DependencyProperty.Register("EndDate", typeof(DateTime), typeof(TimelinePanel),
                new FrameworkPropertyMetadata(DateTime.MinValue, FrameworkPropertyMetadataOptions.AffectsMeasure));

        public static readonly DependencyProperty DateProperty =
            DependencyProperty.RegisterAttached("Date", typeof(DateTime), typeof(TimelinePanel),
                new FrameworkPropertyMetadata(DateTime.MinValue, FrameworkPropertyMetadataOptions.AffectsParentMeasure));

        public static readonly DependencyProperty DateEndProperty =
            DependencyProperty.RegisterAttached("DateEnd", typeof(DateTime), typeof(TimelinePanel),
                new FrameworkPropertyMetadata(DateTime.MinValue, FrameworkPropertyMetadataOptions.AffectsParentMeasure));

        public DateTime BeginDate
        {
            get { return (DateTime)GetValue(BeginDateProperty); }
            set { SetValue(BeginDateProperty, value); }
        }

        public DateTime EndDate
        {
            get { return (DateTime)GetValue(EndDateProperty); }
            set { SetValue(EndDateProperty, value); }
        }

        public static DateTime GetDate(DependencyObject element)
        {
            return (DateTime)element.GetValue(DateProperty);
        }

        public static void SetDate(DependencyObject element, DateTime value)
        {
            element.SetValue(DateProperty, value);
        }

        public static DateTime GetDateEnd(DependencyObject element)
        {
            return (DateTime)element.GetValue(DateEndProperty);
        }

        public static void SetDateEnd(DependencyObject element, DateTime value)
        {
            element.SetValue(DateEndProperty, value);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            var infinite = new Size(double.PositiveInfinity, double.PositiveInfinity);
            foreach (UIElement child in InternalChildren)
            {
                child.Measure(infinite);
            }

            // Without a width to spread over, the children are given room to sit side by side.
            double width = double.IsInfinity(availableSize.Width)
                ? InternalChildren.Cast<UIElement>().Sum(c => c.DesiredSize.Width)
                : availableSize.Width;

            var slots = GetSlots(width);
            double height = slots.Count == 0 ? 0 : slots.Max(s => s.Bottom);
            return new Size(width, height);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var slots = GetSlots(finalSize.Width);
            for (int i = 0; i < InternalChildren.Count; i++)
            {
                InternalChildren[i].Arrange(slots[i]);
            }
            return finalSize;
        }

        /// <summary>
        /// One rectangle per child, in child order. X is the child's Date within the span, the width is
        /// the Date to DateEnd part of the span (or the child's own width when it has no DateEnd), and a
        /// child goes in the first row where it overlaps no child placed before it. Without a BeginDate to
        /// EndDate span, the span of the children's own dates is used.
        /// </summary>
        private List<Rect> GetSlots(double width)
        {
            var children = InternalChildren.Cast<UIElement>().ToList();

            DateTime begin = BeginDate;
            DateTime end = EndDate;
            if (end <= begin && children.Count > 0)
            {
                begin = children.Min(c => GetDate(c));
                end = children.Max(c => GetDateEnd(c) > GetDate(c) ? GetDateEnd(c) : GetDate(c));
            }
            double ticks = (end - begin).Ticks;

            var rows = new List<List<Rect>>();
            var rowOfChild = new List<int>();
            var placed = new List<Rect>();
            foreach (var child in children)
            {
                DateTime date = GetDate(child);
                DateTime dateEnd = GetDateEnd(child);
                double x = ticks > 0 ? (date - begin).Ticks / ticks * width : 0;
                double w = dateEnd > date && ticks > 0 ? (dateEnd - date).Ticks / ticks * width : child.DesiredSize.Width;
                var footprint = new Rect(x, 0, Math.Max(w, child.DesiredSize.Width), 0);

                int row = rows.FindIndex(r => !r.Any(o => o.Left < footprint.Right && footprint.Left < o.Right));
                if (row < 0)
                {
                    rows.Add(new List<Rect>());
                    row = rows.Count - 1;
                }
                rows[row].Add(footprint);
                rowOfChild.Add(row);
                placed.Add(new Rect(x, 0, w, child.DesiredSize.Height));
            }

            // Each row is as tall as its tallest child, and the rows are stacked from the top.
            var rowTops = new double[rows.Count];
            double top = 0;
            for (int r = 0; r < rows.Count; r++)
            {
                rowTops[r] = top;
                top += Enumerable.Range(0, children.Count).Where(i => rowOfChild[i] == r).Max(i => children[i].DesiredSize.Height);
            }

            var slots = new List<Rect>();
            for (int i = 0; i < children.Count; i++)
            {
                slots.Add(new Rect(placed[i].X, rowTops[rowOfChild[i]], placed[i].Width, placed[i].Height));
            }
            return slots;
        }
    }
}
