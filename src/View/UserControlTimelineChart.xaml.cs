/*
 * Code-behind for a timeline chart control that copies each item's on-screen position into its
 * view model. Each TimelinePanel holds ContentPresenter children whose DataContext is a TaskVm, or
 * a SummaryTaskVm in the panel named SummaryTasksTemplateTimeline. Each child's top-left offset
 * relative to its panel is written to the view model's X and Y. The Loaded, DataContextChanged and
 * slider value-changed handlers all lead into the same two positioning passes, and data context
 * changes also choose which tab to select. A panel's DataContext is either a ProjectVm or, failing
 * that, a SummaryTaskVm, and each Loaded handler reads the matching selected-items list from it.
 */
using Microsoft.Office.Tools.Ribbon;
using AldeVio.Model;
using AldeVio.Util;
using AldeVio.View;
using AldeVio.ViewModel;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Xceed.Wpf.Toolkit;


namespace AldeVio.View
{
    /// <summary>
    /// Interaction logic for UserControlTimelineChart.xaml
    /// </summary>
    public partial class UserControlTimelineChart : UserControl
    {
        /// <summary>
        /// Builds the XAML-defined tree, then queues a fresh render of the range slider.
        /// </summary>
        public UserControlTimelineChart()
        {
            InitializeComponent();
            RangeSliderSelected.InvalidateVisual();
        }


        private void RangeSliderSelected_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
        }

        #region Private Methods

        /// <summary>
        /// Records where the clicked button sits inside its TimelinePanel by writing its top-left
        /// offset, in panel coordinates, into the TaskVm bound to the button. The button's
        /// DataContext must be a TaskVm or the cast throws, and nothing here catches it.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;            // Button that was clicked.
            var task = (TaskVm)button.DataContext;  // Task to set position of.
            // Walks up the visual tree to the nearest TimelinePanel; a button outside any panel
            // leaves the task untouched.
            var timelinePanel = button.FindVisualParent<TimelinePanel>();
            if (timelinePanel != null)
            {
                // Get the x,y position of the button.
                var buttonPosition = button.TranslatePoint(new Point(0, 0), timelinePanel);

                // Offsets are measured from the panel's own top-left corner, so a button drawn 40
                // units right of and 12 below that corner yields X 40 and Y 12.
                task.Y = buttonPosition.Y;
                task.X = buttonPosition.X;
            }
        }


        /// <summary>
		/// Sets the xy co-ordinates of the tasks displayed in the TimelinePanel.
		/// </summary>
		private void SetTaskPositions(TimelinePanel parent)
        {
            // Any exception, such as a child whose DataContext is not a TaskVm, ends the loop
            // early and goes to the shared handler, so children after it keep their previous X and
            // Y.
            try
            {
                foreach (var child in parent.Children)
                {
                    // Only ContentPresenter children are positioned; children of any other type
                    // are skipped.
                    if (child is ContentPresenter controlTimeline)
                    {
                        var task = (TaskVm)controlTimeline.DataContext;
                        // Get the x,y position for the item.
                        var c = controlTimeline.TranslatePoint(new Point(0, 0), parent);
                        task.Y = c.Y;
                        task.X = c.X;
                    }
                }
            }
            catch (System.Exception ex)
            {
                var eh = new ExceptionHandler();
                eh.HandleException(ex, "UserControlTimelineChart.SetTaskPositions", false);
            }
        }


        /// <summary>
		/// Sets the xy co-ordinates of the tasks displayed in the TimelinePanel.
		/// </summary>
		private void SetSummaryTaskPositions(TimelinePanel parent)
        {
            // Same pass as SetTaskPositions, but for SummaryTaskVm items and with two extra steps:
            // each item's Parent is refreshed after its position is stored, and the panel is asked
            // to re-arrange once every item is done.
            try
            {
                foreach (var child in parent.Children)
                {
                    if (child is ContentPresenter controlTimeline)
                    {
                        var task = (SummaryTaskVm)controlTimeline.DataContext;
                        // Get the x,y position for the item.
                        var c = controlTimeline.TranslatePoint(new Point(0, 0), parent);
                        task.Y = c.Y;
                        task.X = c.X;

                        // Top-level summary tasks have no Parent and skip this step; a parent with
                        // three children in the panel receives RefreshHeight(false) three times,
                        // once after each child's position is stored.
                        if (task.Parent != null)
                        {
                            task.Parent.RefreshHeight(false);
                        }
                    }
                }

                // Queues a new arrange pass so the panel's layout reflects the updated items; it
                // is skipped if an exception left the loop.
                parent.InvalidateArrange();
            }
            catch (System.Exception ex)
            {
                var eh = new ExceptionHandler();
                eh.HandleException(ex, "UserControlTimelineChart.SetSummaryTaskPositions", false);
            }
        }


        /// <summary>
        /// Moving either end of the slider triggers a full repositioning of every panel.
        /// </summary>
        private void RangeSliderSelected_LowerValueChanged(object sender, RoutedEventArgs e)
        {
            if (sender == null)
            {
                return;
            }

            SetAllPositions();
        }


        /// <summary>
        /// Same as the lower-value handler: any change to the upper end repositions all panels.
        /// </summary>
        private void RangeSliderSelected_HigherValueChanged(object sender, RoutedEventArgs e)
        {
            if (sender == null)
            {
                return;
            }

            SetAllPositions();
        }


        /// <summary>
        /// Sets the positions of all objects in all TimelinePanels.
        /// </summary>
        private void SetAllPositions()
        {
            // Searches the logical tree below this control for every TimelinePanel.
            foreach (var timelineChild in this.FindLogicalChildren<TimelinePanel>())
            {
                // ApplyTemplate builds the panel's template if it has not been applied yet.
                // InvalidateVisual only schedules a new render, so the positions read next come
                // from the layout as it currently stands.
                timelineChild.ApplyTemplate();
                timelineChild.InvalidateVisual();

                // The panel named SummaryTasksTemplateTimeline holds SummaryTaskVm items and needs
                // the summary pass; every other panel goes through the TaskVm pass.
                if (timelineChild.Name.Equals("SummaryTasksTemplateTimeline"))
                {
                    this.SetSummaryTaskPositions(timelineChild);
                }
                else
                {
                    this.SetTaskPositions(timelineChild);
                }

            }
        }


        /// <summary>
        /// When the activities panel loads, this reads its selected activities from whichever view
        /// model it is bound to. Only if there is at least one does it select the Activities tab
        /// and store the item positions; an empty list leaves both the tab and the positions
        /// unchanged.
        /// </summary>
        private void ActivitiesTemplateTimeline_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender == null)
            {
                return;
            }

            var timelinePanel = (TimelinePanel)sender;

            List<TaskVm> itemsSelected; // Items to be displayed.

            // A ProjectVm context supplies the list directly. Any other context is cast to
            // SummaryTaskVm and throws if it is neither, with no catch here.
            if (timelinePanel.DataContext is ProjectVm project)
            {
                itemsSelected = project.ActivitiesSelected;
            }
            else
            {
                itemsSelected = ((SummaryTaskVm)timelinePanel.DataContext).ActivitiesSelected;
            }

            if (itemsSelected.Count > 0)
            {
                if (!this.TabActivities.IsSelected)
                {
                    this.TabActivities.IsSelected = true;
                }

                this.SetTaskPositions(timelinePanel);
            }


        }


        /// <summary>
        /// Same flow as the activities handler, applied to milestones, with one addition: once
        /// positions are stored, the busy flag on this control's own DataContext is cleared.
        /// </summary>
        private void MilestonesTemplateTimeline_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender == null)
            {
                return;
            }

            var timelinePanel = (TimelinePanel)sender;

            List<TaskVm> itemsSelected; // Items to be displayed.

            if (timelinePanel.DataContext is ProjectVm project)
            {
                itemsSelected = project.MilestonesSelected;
            }
            else
            {
                itemsSelected = ((SummaryTaskVm)timelinePanel.DataContext).MilestonesSelected;
            }

            if (itemsSelected.Count > 0)
            {
                if (!this.TabMilestones.IsSelected)
                {
                    this.TabMilestones.IsSelected = true;
                }

                this.SetTaskPositions(timelinePanel);

                // The control's DataContext, not the panel's, decides which view model is marked
                // not busy: a SummaryTaskVm if it is one, otherwise a ProjectVm. With no
                // milestones selected, IsBusy is left as it was.
                if (this.DataContext is SummaryTaskVm stvm)
                {
                    stvm.IsBusy = false;
                }
                else
                {
                    var projectVm = (ProjectVm)this.DataContext;
                    projectVm.IsBusy = false;
                }
            }

        }


        /// <summary>
        /// Same flow for summary tasks, using the summary pass so parent heights are refreshed and
        /// the panel is re-arranged.
        /// </summary>
        private void SummaryTasksTemplateTimeline_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender == null)
            {
                return;
            }

            var timelinePanel = (TimelinePanel)sender;

            List<SummaryTaskVm> itemsSelected; // Items to be displayed.

            if (timelinePanel.DataContext is ProjectVm project)
            {
                itemsSelected = project.SummaryTasksSelected;
            }
            else
            {
                itemsSelected = ((SummaryTaskVm)timelinePanel.DataContext).SummaryTasksSelected;
            }

            if (itemsSelected.Count > 0)
            {
                if (!this.TabSummaryTasks.IsSelected)
                {
                    this.TabSummaryTasks.IsSelected = true;
                }

                this.SetSummaryTaskPositions(timelinePanel);
            }

        }


        /// <summary>
        /// Tab choice and repositioning follow the new context value, which is null when the
        /// context is cleared.
        /// </summary>
        private void MainTab_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            this.RefreshTabs(e.NewValue);

        }


        /// <summary>
        /// Double click the items control.
        /// Refresh the TimeLinePanel positions.
        /// </summary>
        private void ItemsControl_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var itemControl = (FrameworkElement)sender;
                // A ProjectVm context leads to no further call; any other context is cast to
                // SummaryTaskVm and refreshed, and a failed cast goes to the handler.
                if (itemControl.DataContext is ProjectVm)
                {
                    var project = (ProjectVm)itemControl.DataContext;
                }
                else
                {
                    var parent = (SummaryTaskVm)itemControl.DataContext;
                    parent.Refresh();
                }
            }
            catch (System.Exception ex)
            {
                var eh = new ExceptionHandler();
                eh.HandleException(ex, "UserControlTimelineChart.ItemsControl_MouseDoubleClick", true);
            }
        }


        #endregion

        /// <summary>
        /// Shares RefreshTabs with the main tab's handler, so either context change selects tabs
        /// the same way.
        /// </summary>
        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            this.RefreshTabs(e.NewValue);
        }

        /// <summary>
        /// Determine which tabs to select.
        /// </summary>
        private void RefreshTabs(object o)
        {
            // For both view model types the lists are checked in the order summary tasks,
            // activities, milestones, and each non-empty list sets its tab's IsSelected. Repaint
            // requests are made only when the tab is visible. For example, a SummaryTaskVm with 2
            // summary tasks, 0 activities and 4 milestones sets the summary and milestone tabs
            // selected in turn, then MainTab is set to index 0.
            try
            {
                if (o is ProjectVm)
                {
                    var project = (ProjectVm)o;

                    if (project.SummaryTasksIncluded.Count > 0)
                    {
                        this.TabSummaryTasks.IsSelected = true;

                        if (this.TabSummaryTasks.IsVisible)
                        {
                            this.TabSummaryTasks.InvalidateVisual();
                        }
                    }

                    if (project.ActivitiesIncluded.Count > 0)
                    {
                        this.TabActivities.IsSelected = true;

                        if (this.TabActivities.IsVisible)
                        {
                            this.TabActivities.InvalidateVisual();
                        }
                    }

                    if (project.MilestonesIncluded.Count > 0)
                    {
                        this.TabMilestones.IsSelected = true;

                        if (this.TabMilestones.IsVisible)
                        {
                            this.InvalidateVisual();
                        }
                    }
                }
                else if (o != null)
                {
                    // Any other data context that is set is taken to be a SummaryTaskVm; another
                    // type throws and is handled below. A cleared one selects no tab.
                    var stvm = (SummaryTaskVm)o;

                    if (stvm.SummaryTasksIncluded.Count > 0)
                    {
                        this.TabSummaryTasks.IsSelected = true;

                        if (this.TabSummaryTasks.IsVisible)
                        {
                            this.TabSummaryTasks.InvalidateVisual();
                        }
                    }

                    if (stvm.ActivitiesIncluded.Count > 0)
                    {
                        this.TabActivities.IsSelected = true;

                        if (this.TabActivities.IsVisible)
                        {
                            this.TabActivities.InvalidateVisual();
                        }
                    }

                    if (stvm.MilestonesIncluded.Count > 0)
                    {
                        this.TabMilestones.IsSelected = true;

                        if (this.TabMilestones.IsVisible)
                        {
                            this.TabMilestones.InvalidateVisual();
                        }
                    }

                    // Only the SummaryTaskVm branch puts MainTab back on its first tab after the
                    // per-list selections.
                    this.MainTab.SelectedIndex = 0;
                }

                // Runs for every value, including null, after the tab selection steps.
                SetAllPositions();
            }
            catch (System.Exception ex)
            {
                var eh = new ExceptionHandler();
                eh.HandleException(ex, "UserControlTimelineChart.RefreshTabs", true);
            }

        }

        private void ItemsControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Until the items panel has been generated there is no TimelinePanel to position.
            var timelinePanel = ((FrameworkElement)sender).FindVisualChildren<TimelinePanel>().FirstOrDefault();
            if (timelinePanel == null)
            {
                return;
            }

            // Only the first TimelinePanel found under the sender is positioned, and the pass is
            // chosen by panel name, as in SetAllPositions.
            if (timelinePanel.Name.Equals("SummaryTasksTemplateTimeline"))
            {
                SetSummaryTaskPositions(timelinePanel);
            }
            else
            {
                SetTaskPositions(timelinePanel);
            }
        }

        /// <summary>
        /// Repositions summary tasks on the panel passed as sender; the event argument is not read.
        /// </summary>
        private void SummaryTasksTemplateTimeline_DataContextChanged(object sender, RoutedEventArgs e)
        {
            if (sender == null)
            {
                return;
            }

            var timelinePanel = (TimelinePanel)sender;
            SetSummaryTaskPositions(timelinePanel);
        }

        private void MilestonesControl_Loaded(object sender, RoutedEventArgs e)
        {
        }
    }
}
