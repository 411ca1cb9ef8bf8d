/*
 * Shows a dialog that lays out a project's summary tasks, activities and milestones on timeline
 * panels and copies where each item is drawn back into its view model. On load it flags the
 * project from shape counts on the active page and sets every panel's date range. It then starts a
 * background worker that only walks the visible leaf summary tasks and reports each one. Each
 * report is handled on the UI thread by selecting that task and its ancestors, forcing layout,
 * reading positions and refreshing heights. Busy flags on the project, the tasks and the
 * BusyIndicator keep tree-selection and checkbox events from starting their own layout pass during
 * that walk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Xceed.Wpf.Toolkit;
using System.Windows.Controls;
using MessageBox = System.Windows.MessageBox;
using AldeVio.Util;
using AldeVio.ViewModel;
using System.ComponentModel;


namespace AldeVio.View
{
    /// <summary>
    /// Interaction logic for WindowConfigureTimeTable.xaml
    /// </summary>
    public partial class WindowConfigureTimeTable
    {
        private ProjectVm _project;
        /// <summary>
        /// Set only by the PageVm constructor; the parameterless constructor leaves it null.
        /// </summary>
        private PageVm _pagVm;
        private TimeTableVm _timeTableVm;

        /// <summary>
        /// Takes its time table and project from the given page. Unlike the parameterless
        /// constructor, it does not call Initialize or invalidate the range slider.
        /// </summary>
        public WindowConfigureTimeTable(PageVm pagVm)
        {
            InitializeComponent();

            try
            {
                _pagVm = pagVm;
                _timeTableVm = _pagVm.TimeTableVm;
                _project = _timeTableVm.Project;
                // The timeline control binds to the time table while the rest of the window binds
                // to the project, so the two data contexts differ.
                ucTimeline.DataContext = _timeTableVm;
                DataContext = _project;
            }
            catch (Exception ex)
            {
                new ExceptionHandler().HandleException(ex, "WindowConfigureTimeTable", false);
            }

        }

        /// <summary>
        /// Resolves the project and time table from the add-in's active document and active page.
        /// If any link in that chain is missing, the exception is handled and the window opens
        /// without its data context. If this happens before _project is set, Window_Loaded does
        /// nothing because _project stays null.
        /// </summary>
        public WindowConfigureTimeTable()
        {
            InitializeComponent();

            try
            {
                _project = Globals.ThisAddIn.AppVm.ActiveDocumentVm.Project;
                _timeTableVm = Globals.ThisAddIn.AppVm.ActiveDocumentVm.ActivePageVm.TimeTableVm;

                DataContext = _project;

                ucTimeline.DataContext = _timeTableVm;

                Initialize();

                RangeSliderSelected.InvalidateVisual();
            }
            catch (Exception ex)
            {
                new ExceptionHandler().HandleException(ex, "WindowConfigureTimeTable", false);
            }
        }

        private void Initialize()
        {

        }

        #region Background Workers
        /// <summary>
        /// Runs on the worker thread and touches no UI element; it only marks tasks busy and
        /// reports them, so the layout work happens in Worker_ProgressChanged. The argument is an
        /// object array whose first element is a ProjectVm (from RefreshProject) or a
        /// SummaryTaskVm.
        /// </summary>
        void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                var worker = (BackgroundWorker)sender;


                if (((object[])e.Argument).GetValue(0) is ProjectVm)
                {
                    var project = (ProjectVm)((object[])e.Argument).GetValue(0);

                    // Only visible summary tasks with no child summary tasks are reported. Their
                    // ancestors are reached later through the Parent walk in RefreshInBackground.
                    var summaryTasks = project.SummaryTasks.Where(st => st.Visibility == Visibility.Visible &&
                                                                         st.SummaryTasks.Count() == 0);

                    int taskCount = 0;
                    int totalTasks = summaryTasks.Count();

                    foreach (var summaryTask in summaryTasks)
                    {
                        taskCount += 1;
                        summaryTask.IsBusy = true;
                        // The division runs only inside the loop, so totalTasks is at least 1 and
                        // never zero here. With 4 leaves the reported percentages are 25, 50, 75
                        // and 100.
                        worker.ReportProgress(taskCount * 100 / totalTasks, new object[] { summaryTask });
                        if (worker.CancellationPending) break;
                    }

                    project.IsSelected = true;

                }

                if (((object[])e.Argument).GetValue(0) is SummaryTaskVm)
                {
                    var project = ((SummaryTaskVm) ((object[]) e.Argument).GetValue(0)).Project;
                }

                // Passing the argument through as the result is what lets
                // Worker_RunWorkerCompleted find the project. If an exception is handled above,
                // this line is skipped, the result stays null, and the completed handler shows the
                // refresh error.
                e.Result = e.Argument;
            }
            catch (Exception ex)
            {
                new ExceptionHandler().HandleException(ex, "WindowConfigureTimeTable.worker_DoWork", false);
            }
        }

        /// <summary>
        /// BackgroundWorker raises this on the thread that started it, here the UI thread, so it
        /// may update bound properties and walk the visual tree. Each report carries an object
        /// array with one SummaryTaskVm or ProjectVm.
        /// </summary>
        void Worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            try
            {
                var userState = ((object[])e.UserState);
                if (userState.GetValue(0) is SummaryTaskVm)
                {
                    var summaryTask = (SummaryTaskVm)userState.GetValue(0);

                    var project = summaryTask.Project;
                    project.CurrentProgress = e.ProgressPercentage;
                    project.CurrentMessage = "Updating " + summaryTask.Name;

                    RefreshInBackground(summaryTask);

                    // IsBusy was set on the worker thread in DoWork, and on each parent by
                    // RefreshInBackground, and is cleared only here, after the refresh, so selection
                    // changes made during the refresh do not trigger their own layout pass.
                    for (var st = summaryTask; st != null; st = st.Parent) st.IsBusy = false;

                }
                if (userState.GetValue(0) is ProjectVm)
                {
                    var project = (ProjectVm) userState.GetValue(0);

                    project.CurrentProgress = e.ProgressPercentage;
                    project.CurrentMessage = "Updating " + e.ProgressPercentage.ToString();
                }


            }
            catch (Exception ex)
            {
                new ExceptionHandler().HandleException(ex, "WindowConfigureTimeTable.worker_ProgressChanged", false);
            }
        }

        /// <summary>
        /// Selects the task in the view model and in the tree, runs a full position pass with that
        /// selection in place, refreshes the task's height, then deselects it and repeats for its
        /// parent up to the root. A parent shared by several leaves is therefore refreshed once for
        /// each of those leaves.
        /// </summary>
        private void RefreshInBackground(SummaryTaskVm summaryTask)
        {
            try
            {
                summaryTask.IsSelected = true;
                summaryTask.IsBusy = true;

                var host = WPFHelpers.FindItemsHost(TreeViewMain);

                // Only tree items that have been created in the visual tree are searched. If none
                // matches the UID, no tree item is selected and the layout still runs.
                foreach (TreeViewItem tvi in TreeViewMain.FindVisualChildren<TreeViewItem>())
                {
                    var sumtask = tvi.DataContext as SummaryTaskVm;
                    if (sumtask != null && sumtask.UID == summaryTask.UID)
                    {
                        tvi.IsSelected = true;
                        sumtask.IsSelected = true;
                        sumtask.Project.SelectedObject = sumtask;
                        break;
                    }
                }

                SetAllPositions();

                summaryTask.RefreshHeight();

                summaryTask.IsSelected = false;

                if (summaryTask.Parent != null)
                {
                    RefreshInBackground(summaryTask.Parent);
                }
            }
            catch (Exception ex)
            {
                new ExceptionHandler().HandleException(ex, "WindowConfigureTimeTable.RefreshInBackground", false);
            }
        }

        /// <summary>
        /// Errors and cancellation are only written to the console. On success the project's
        /// selection is reset to the project itself and its busy flag is cleared, whichever kind of
        /// object the worker was given.
        /// </summary>
        void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                if (e.Cancelled)
                    Console.WriteLine("Operation cancelled");
                else if (e.Error != null)
                    Console.WriteLine("Error in process : " + e.Error);
                else
                {

                    var userState = (object[])e.Result;
                    if (userState?.GetValue(0) is SummaryTaskVm)
                    {
                        var summaryTask = (SummaryTaskVm)userState.GetValue(0);


                        var project = summaryTask.Project;
                        project.SelectedSummaryTask = null;
                        project.SelectedObject = project;
                        project.IsBusy = false;
                    }
                    if (userState?.GetValue(0) is ProjectVm)
                    {
                        var project = (ProjectVm)userState.GetValue(0);

                        project.SelectedSummaryTask = null;
                        project.SelectedObject = project;
                        project.IsBusy = false;
                    }



                    if (e.Result == null)
                        MessageBox.Show("Unable to refresh tasks", "Refresh Error");
                }
            }
            catch (Exception ex)
            {
                new ExceptionHandler().HandleException(ex, "MainWindow.worker_RunWorkerCompleted", true);
            }

            // Outside the try block, so the overlay is cleared even when the code above throws.
            BusyIndicator.IsBusy = false;

        }
        #endregion

        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            // DialogResult passes the choice back to the caller of ShowDialog; Hide is used rather
            // than Close.
            DialogResult = true;
            Hide();
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Hide();
        }

        /// <summary>
        /// Converts each rendered task's top-left corner into the panel's coordinates and stores it
        /// as the task's X and Y. Children that are not ContentPresenters are skipped. A
        /// DataContext that is not a TaskVm throws and is handled below.
        /// </summary>
        private void SetTaskPositions(TimelinePanel parent, bool forceUpdate)
        {
            try
            {
                int p = 0;
                foreach (var item in parent.Children)
                {
                    var cp = item as ContentPresenter;
                    if (cp != null)
                    {
                        p += 1;
                        var task = (TaskVm) cp.DataContext;
                        var point = cp.TranslatePoint(new Point(0, 0), parent);
                        task.Y = point.Y;
                        task.X = point.X;

                        // With the non-short-circuit operator both operands are evaluated. When
                        // forceUpdate is true, the parent's height is refreshed with the true flag
                        // after each task.
                        if (task.Parent != null & forceUpdate)
                        {
                            task.Parent.RefreshHeight(true);
                        }
                    }

                }


            }
            catch (Exception ex)
            {
                new ExceptionHandler().HandleException(ex, "UserControlTimelineChart.SetTaskPositions", false);
            }
        }

        /// <summary>
        /// Does the same as SetTaskPositions for summary tasks. It also always refreshes each
        /// summary task's own height, and refreshes the parent's height only when forceUpdate is
        /// true.
        /// </summary>
        private void SetSummaryTaskPositions(TimelinePanel parent, bool forceUpdate)
        {
            try
            {
                int p = 0;
                foreach (var item in parent.Children)
                {
                    p += 1;
                    var cp = item as ContentPresenter;
                    if (cp != null)
                    {
                        var task = (SummaryTaskVm) cp.DataContext;
                        var point = cp.TranslatePoint(new Point(0, 0), parent);
                        task.Y = point.Y;
                        task.X = point.X;

                        task.RefreshHeight();

                        if (task.Parent != null & forceUpdate)
                        {
                            task.Parent.RefreshHeight();
                        }
                    }

                }
                
            
            }
            catch (Exception ex)
            {
                new ExceptionHandler().HandleException(ex, "UserControlTimelineChart.SetSummaryTaskPositions", false);
            }
        }

        /// <summary>
        /// Changing the slider range changes what the panels show, so all positions are read again.
        /// </summary>
        private void RangeSliderSelected_LowerValueChanged(object sender, RoutedEventArgs e)
        {
            if(sender == null) return;

            SetAllPositions();
        }

        private void RangeSliderSelected_HigherValueChanged(object sender, RoutedEventArgs e)
        {
            if (sender == null) return;

            SetAllPositions();
        }

        /// <summary>
        /// Invalidates and synchronously updates the layout of every TimelinePanel under
        /// TimelineGrid, so the coordinates read afterwards match what is on screen. It then reads
        /// positions for summary tasks, activities and milestones in that order.
        /// </summary>
        private void SetAllPositions()
        {
            try
            {
                var timelinePanels = new List<TimelinePanel>();
                foreach (var timelinePanel in TimelineGrid.FindVisualChildren<TimelinePanel>())
                {
                    timelinePanel.InvalidateArrange();
                    timelinePanel.UpdateLayout();
                    timelinePanels.Add(timelinePanel);
                }

                // The named panels are expected to exist only once at least three panels are
                // found; with fewer it returns and changes nothing. If a name is still missing,
                // First throws and the handler below reports it.
                if (timelinePanels.Count < 3) return;

                SetSummaryTaskPositions(
                    timelinePanels.First(
                        t => t.Name.Equals("SummaryTasksTemplateTimeline")), false);
                SetTaskPositions(
                    timelinePanels.First(t => t.Name.Equals("ActivitiesTemplateTimeline")), false);
                // Only the milestone pass forces parent height refreshes. It runs last, so parents
                // are resized after every child position has been read.
                SetTaskPositions(
                    timelinePanels.First(t => t.Name.Equals("MilestonesTemplateTimeline")), true);
            }
            catch (Exception ex)
            {
                new ExceptionHandler().HandleException(ex, "WindowConfigureTimeline.SetAllPositions", true);
            }
        }

        /// <summary>
        /// Runs a separate worker whose reports carry summary task UIDs as int values. The handler
        /// selects the matching task and repositions on the UI thread. The progress value here is
        /// the running count of leaves, not a share of the total.
        /// </summary>
        private void ButtonTest_Click(object sender, RoutedEventArgs e)
        {
            var worker = new BackgroundWorker
            {
                WorkerSupportsCancellation = true,
                WorkerReportsProgress = true
            };

            worker.ProgressChanged +=
                (o, ea) =>
                {
                    var userState = (object[]) ea.UserState;
                    // Reports whose first element is not an int, such as the "Item:" strings sent
                    // below, are ignored here.
                    if (userState[0] is int)
                    {
                        var UID = Convert.ToInt32(userState[0]);
                        if (_project.SummaryTasks.Any(st => st.UID == UID ))
                        {
                            _project.SummaryTasks.First(st => st.UID == UID ).IsSelected = true;
                            SetAllPositions();
                        }
                    }
                };

            worker.DoWork +=
                (o, ea) =>
                {
                    var argument = (object[]) ea.Argument;

                    var project = argument.GetValue(0) as ProjectVm;
                    if (project != null)
                    {
                        // Uses SummaryTasksAvailable, not the visible SummaryTasks filter that
                        // Worker_DoWork uses.
                        var summaryTasks = project.SummaryTasksAvailable.Where(st => st.SummaryTasksAvailable.Count == 0);

                        int taskCount = 0;
                        int totalTasks = summaryTasks.Count();

                        foreach (var summaryTask in summaryTasks)
                        {
                            taskCount += 1;
                            worker.ReportProgress(taskCount, new object[] {summaryTask.UID});
                        }
                        // Continues counting from the number of leaves up to 99. With 3 leaves,
                        // reports 1 to 3 carry UIDs and 3 to 99 carry strings.
                        for (int i = taskCount; i < 100; i++)
                        {
                            worker.ReportProgress(i, new object[] {string.Format("Item: {0}", i)});
                        }
                     }
                };

            worker.RunWorkerCompleted +=
                (o, ea) =>
                {
                    _project.IsBusy = false;
                    _project.IsSelected = true;
                };

            _project.IsBusy = true;
            worker.RunWorkerAsync(new object[] {_project});
        }

        /// <summary>
        /// Called from SizeChanged. Panels bound to the project or to a summary task are
        /// repositioned; any other data context is only written to the console.
        /// </summary>
        private void SummaryTasksTemplateTimeline_LayoutChanged(object sender, EventArgs e)
        {
            try
            {
                if(sender == null) return;
                var timeline = (TimelinePanel)sender;
                if(timeline.DataContext == null) return;

                if (timeline.DataContext is ProjectVm)
                    SetSummaryTaskPositions(timeline, false);
                else if (timeline.DataContext is SummaryTaskVm)
                {
                    var st = timeline.DataContext as SummaryTaskVm;
                    Console.Write(st.Name);
                    SetSummaryTaskPositions(timeline, false);
                }
                else
                {
                    Console.Write(timeline.DataContext);
                }
            }
            catch (Exception ex)
            {
                new ExceptionHandler().HandleException(ex, "WindowConfigureTimeline.SummaryTasksTemplateTimeline_LayoutChanged", true);
            }
        }
        
        /// <summary>
        /// Shared by the activity and milestone panels. Both use SetTaskPositions without forcing
        /// parent height refreshes.
        /// </summary>
        private void TasksTemplateTimeline_LayoutChanged(object sender, EventArgs e)
        {
            try
            {
                if (sender == null) return;
                var taskTimeline = (TimelinePanel)sender;
                if (taskTimeline.DataContext == null) return;

                if (taskTimeline.DataContext is ProjectVm)
                    SetTaskPositions(taskTimeline, false);
                else if (taskTimeline.DataContext is SummaryTaskVm)
                {
                    var st = taskTimeline.DataContext as SummaryTaskVm;
                    Console.Write(st.Name);
                    SetTaskPositions(taskTimeline, false);
                }
                else
                {
                    Console.Write(taskTimeline.DataContext);
                }
            }
            catch (Exception ex)
            {
                new ExceptionHandler().HandleException(ex, "WindowConfigureTimeline.TasksTemplateTimeline_LayoutChanged", true);
            }
        }

        /// <summary>
        /// RefreshLevels runs on the UI thread before the worker starts. The single-element array
        /// makes Worker_DoWork take its ProjectVm branch.
        /// </summary>
        private void RefreshProject()
        {
            try
            {
                if (_project == null) return;

                // The busy overlay is cleared only in Worker_RunWorkerCompleted.
                BusyIndicator.IsBusy = true;

                _project.RefreshLevels();

                var worker = new BackgroundWorker
                {
                    WorkerSupportsCancellation = true,
                    WorkerReportsProgress = true
                };
                
                worker.DoWork += Worker_DoWork;
                worker.ProgressChanged += Worker_ProgressChanged;
                worker.RunWorkerCompleted += Worker_RunWorkerCompleted;
                worker.RunWorkerAsync(new object[] { _project });
                
            }
            catch (Exception ex)
            {
                new ExceptionHandler().HandleException(ex, "WindowConfigureTimeTable.RefreshProject", false);
            }
        }

        /// <summary>
        /// Walks leaf summary tasks from SummaryTasksAvailable and refreshes each one and its
        /// ancestors synchronously on the calling thread, without progress reports or the
        /// BusyIndicator.
        /// </summary>
        private void RefreshForeground()
        {
            try
            {
                
                    var summaryTasks = _project.SummaryTasksAvailable.Where(st => st.SummaryTasksAvailable.Count == 0);

                    int taskCount = 0;
                    int totalTasks = summaryTasks.Count();

                    foreach (var summaryTask in summaryTasks)
                    {
                        taskCount += 1;
                        summaryTask.IsBusy = true;
                        RefreshInForeground(summaryTask);
                    }

                    _project.IsSelected = true;

                
            }
            catch (Exception ex)
            {
                new ExceptionHandler().HandleException(ex, "WindowConfigureTimeTable.RefreshForeground", false);
            }
        }

        /// <summary>
        /// Matches RefreshInBackground but does not select the tree item. The task and its
        /// ancestors keep IsBusy set when this returns.
        /// </summary>
        private void RefreshInForeground(SummaryTaskVm summaryTask)
        {
            try
            {
                summaryTask.IsSelected = true;
                summaryTask.IsBusy = true;

                SetAllPositions();

                summaryTask.RefreshHeight();

                summaryTask.IsSelected = false;

                if (summaryTask.Parent != null)
                {
                    RefreshInForeground(summaryTask.Parent);
                }
            }
            catch (Exception ex)
            {
                new ExceptionHandler().HandleException(ex, "WindowConfigureTimeTable.RefreshInForeground", false);
            }
        }

        private void ProjectRefreshed(object sender, RoutedEventArgs e)
        {
        }

        private void SummaryTasksRefreshed(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// The shape counts on the active page decide IsEmpty, NoTasks and NoLinks. Without a
        /// document or active page, IsEmpty stays true and the other two flags are not changed.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_project != null)
                {
                    _project.IsEmpty = true;
                    if (_project.DocumentVm != null && _project.DocumentVm.ActivePageVm != null)
                    {
                        _project.IsEmpty =
                            _project.DocumentVm.ActivePageVm.GetShapeCount("WBS") == 0;

                        // When the page has no WBS shapes, every summary task is marked empty and
                        // as having no shape.
                        if (_project.IsEmpty)
                        {
                            foreach (var summaryTask in _project.SummaryTasks)
                            {
                                summaryTask.IsEmpty = true;
                                summaryTask.ShapeExists = false;
                            }
                        }

                        _project.NoTasks =
                            _project.DocumentVm.ActivePageVm.GetShapeCount("Activity") == 0;

                        _project.NoLinks =
                            _project.DocumentVm.ActivePageVm.GetShapeCount("Link Line") == 0;
                    }

                    // Every panel gets the project's full date range before the first refresh.
                    foreach (var timeline in TimelineGrid.FindVisualChildren<TimelinePanel>())
                    {
                        timeline.BeginDate = _project.StartDate;
                        timeline.EndDate = _project.FinishDate;
                    }




                    // Starts the background refresh, which shows the BusyIndicator until the
                    // worker completes.
                    RefreshProject();
                }
            }
            catch (Exception ex)
            {
                new ExceptionHandler().HandleException(ex, "WindowConfigureTimeTable.Window_Loaded", false);
            }
        }

        /// <summary>
        /// The three size handlers forward to the layout handlers with empty event args, so a
        /// resize repositions that panel's items.
        /// </summary>
        private void SummaryTasksTemplateTimeline_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            SummaryTasksTemplateTimeline_LayoutChanged(sender, EventArgs.Empty);
        }

        private void ActivitiesTemplateTimeline_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            TasksTemplateTimeline_LayoutChanged(sender, EventArgs.Empty);
        }

        private void MilestonesTemplateTimeline_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            TasksTemplateTimeline_LayoutChanged(sender, EventArgs.Empty);
        }

        private void TreeViewMain_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {

        }

        /// <summary>
        /// Selections that RefreshInBackground makes while a task is busy are skipped here, so only
        /// selections made by the user trigger a position pass.
        /// </summary>
        private void TreeViewMain_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            try
            {
                if (e.NewValue is SummaryTaskVm && ((SummaryTaskVm) e.NewValue).IsBusy == false)
                {
                    SetAllPositions();
                }
            }
            catch (Exception ex)
            {
                new ExceptionHandler().HandleException(ex, "WindowConfigureTimeTable.TreeViewMain_SelectedItemChanged", false);
            }
        }

        /// <summary>
        /// The checkbox's data context is either the project or a summary task. Refresh and
        /// repositioning are skipped while that object is busy with a refresh.
        /// </summary>
        private void CheckBoxKeepSummaries_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is CheckBox)
                {
                    var checkBox = (CheckBox)sender;
                    var project = checkBox.DataContext as ProjectVm;
                    if (project != null && !project.IsBusy)
                    {
                        project.Refresh(false);
                        SetAllPositions();
                    }

                    var summaryTask = checkBox.DataContext as SummaryTaskVm;
                    if (summaryTask != null && !summaryTask.IsBusy)
                    {
                        summaryTask.Refresh();
                        SetAllPositions();
                    }
                }

            }
            catch (Exception ex)
            {
                new ExceptionHandler().HandleException(ex, "WindowConfigureTimeTable.CheckBoxKeepSummaries_Checked", false);
            }
        }

        /// <summary>
        /// Does exactly what the Checked handler does, so both toggles run the same refresh and
        /// position pass.
        /// </summary>
        private void CheckBoxKeepSummaries_Unchecked(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is CheckBox)
                {
                    var checkBox = (CheckBox)sender;
                    var project = checkBox.DataContext as ProjectVm;
                    if (project != null && !project.IsBusy)
                    {
                        project.Refresh(false);
                        SetAllPositions();
                    }

                    var summaryTask = checkBox.DataContext as SummaryTaskVm;
                    if (summaryTask != null && !summaryTask.IsBusy)
                    {
                        summaryTask.Refresh();
                        SetAllPositions();
                    }
                }

            }
            catch (Exception ex)
            {
                new ExceptionHandler().HandleException(ex, "WindowConfigureTimeTable.CheckBoxKeepSummaries_Unchecked", false);
            }
        }
    }
}
