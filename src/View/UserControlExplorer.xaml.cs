/*
 * Code-behind for a WPF view that lists a project's summary tasks and tasks and links them to
 * shapes on the active Visio page. When the control loads with a ProjectVm data context,
 * StartProcess runs a background scan over the page's instances of the "WBS" master while a busy
 * indicator shows. The scan marks each summary task whose WBS equals a shape's name without its
 * "WBS_" prefix as having a shape. Double-clicks zoom Visio to the clicked item's shape or the
 * whole page, and grid selection selects the matching shape and tree view item. Each handler
 * passes exceptions to ExceptionHandler.
 */
using Microsoft.Office.Interop.Visio;
using AldeVio.Util;
using AldeVio.ViewModel;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Xceed.Wpf.DataGrid;

namespace AldeVio.View
{
    /// <summary>
    /// Interaction logic for UserControlExplorer.xaml
    /// </summary>
    public partial class UserControlExplorer : UserControl
    {
        /// <summary>
        /// Worker of the most recent load; each StartProcess call replaces it with a new one.
        /// </summary>
        private BackgroundWorker _worker;
        /// <summary>
        /// Project, page and timetable are captured by StartProcess and handed to the worker as
        /// arguments instead of being read from fields inside DoWork.
        /// </summary>
        private ProjectVm _project;
        private PageVm _page;
        private TimeTableVm _timeTable;

        public UserControlExplorer()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Reads the active page and its timetable from the project, builds the WBS shape
        /// selection, then starts a new worker with these four objects packed into an array.
        /// </summary>
        public void StartProcess(ProjectVm projectIn)
        {
            try
            {
                _project = projectIn;
                _page = _project.DocumentVm.ActivePageVm;
                _timeTable = _page.TimeTableVm;

                if (_project != null)
                {
                    _worker = new BackgroundWorker
                    {
                        WorkerSupportsCancellation = true,
                        WorkerReportsProgress = true
                    };

                    _worker.ProgressChanged += (o, ea) =>
                    {
                    };

                    _worker.DoWork += (o, ea) =>
                    {
                        // The scan reports to and checks its own worker, since a later load
                        // replaces _worker.
                        BackgroundWorker worker = (BackgroundWorker)o;

                        // These indexes must match the array built at RunWorkerAsync: project,
                        // timetable, page, selection.
                        object[] args = (object[])ea.Argument;
                        ProjectVm project = (ProjectVm)args[0];
                        TimeTableVm timeTable = (TimeTableVm)args[1];
                        PageVm page = (PageVm)args[2];
                        Selection wbsList = (Selection)args[3];

                        int progress = 0;
                        int i = 0;

                        foreach (Shape shape in wbsList)
                        {
                            i++;
                            // Integer division truncates: with 3 shapes, progress goes 33, 66,
                            // 100; with 4 shapes it goes 25, 50, 75, 100.
                            progress = 100 * i / wbsList.Count;

                            worker.ReportProgress(progress, (shape.Name ?? ""));

                            // A shape named WBS_1.2 matches the summary task whose WBS is 1.2.
                            // Only the first match is flagged, and this scan only sets the flag,
                            // never clears it.
                            if (project.SummaryTasks.Any((ST) => ST.WBS.Equals(shape.Name.Replace("WBS_", ""))))
                                project.SummaryTasks.First((ST) => ST.WBS.Equals(shape.Name.Replace("WBS_", ""))).ShapeExists = true;

                            // Checked after each shape is handled, so a cancel lets the current
                            // shape finish before the loop stops.
                            if (worker.CancellationPending)
                                break;
                        }

                        // A cancelled scan skips the final summary report.
                        if (worker.CancellationPending)
                            return;

                        worker.ReportProgress(100, string.Format("Checked {0} WBS shapes", wbsList.Count));
                    };

                    _worker.RunWorkerCompleted += (o, ea) =>
                    {
                        // Runs after the work finishes, is cancelled or throws, so the indicator
                        // never stays on; it stays only while a scan started by a later load runs.
                        BusyIndicator.IsBusy = _worker.IsBusy;
                    };

                    // The selection is built on the UI thread before the worker starts. It holds
                    // only instances of the "WBS" master on the active page. If that master is
                    // missing, the lookup throws and the catch below handles it, before the busy
                    // indicator is set.
                    Selection WBSs = _page.Page.CreateSelection(VisSelectionTypes.visSelTypeByMaster, default(VisSelectMode), _page.Page.Document.Masters["WBS"]);

                    BusyIndicator.IsBusy = true;

                    // Now start the background process
                    _worker.RunWorkerAsync(new object[] { _project, _timeTable, _page, WBSs });
                }
            }
            catch (Exception ex)
            {
                // Receives setup errors such as the missing WBS master; exceptions thrown inside
                // DoWork are delivered to RunWorkerCompleted by BackgroundWorker instead.
                new ExceptionHandler().HandleException(ex, "UserControlExplorer.SetDataContext", true);
            }
        }

        #region Event handlers
        /// <summary>
        /// Shared by buttons, toggle buttons and the data grid. A summary task zooms only if the
        /// scan found its shape, while a grid task zooms without that check. A project item sets
        /// the window zoom to -1, which makes Visio fit the page to the window.
        /// </summary>
        private void Button_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (sender is Button)
                {
                    Button button = (Button)sender;

                    SummaryTaskVm ST;
                    if ((ST = button.DataContext as SummaryTaskVm) != null)
                        if (ST.ShapeExists)
                            VisiHelperFunctions.ZoomToShapeByName(ST.ShapeName ?? "");

                    ProjectVm projectVm;
                    if ((projectVm = button.DataContext as ProjectVm) != null)
                        projectVm.AppVm.VisioApplication.ActiveWindow.Zoom = -1;
                }

                if (sender is ToggleButton)
                {
                    ToggleButton button = (ToggleButton)sender;

                    SummaryTaskVm ST;
                    if ((ST = button.DataContext as SummaryTaskVm) != null)
                        if (ST.ShapeExists)
                            VisiHelperFunctions.ZoomToShapeByName(ST.ShapeName ?? "");

                    ProjectVm projectVm;
                    if ((projectVm = button.DataContext as ProjectVm) != null)
                        projectVm.AppVm.VisioApplication.ActiveWindow.Zoom = -1;
                }

                // The grid uses its selected item rather than the sender's data context.
                if (sender is DataGridControl)
                {
                    DataGridControl dataGrid = (DataGridControl)sender;

                    SummaryTaskVm ST;
                    if ((ST = dataGrid.SelectedItem as SummaryTaskVm) != null)
                        if (ST.ShapeExists)
                            VisiHelperFunctions.ZoomToShapeByName(ST.ShapeName ?? "");

                    TaskVm t;
                    if ((t = dataGrid.SelectedItem as TaskVm) != null)
                        VisiHelperFunctions.ZoomToShapeByName(t.ShapeName ?? "");
                }
            }
            catch (Exception ex)
            {
                new ExceptionHandler().HandleException(ex, "UserControlExplorer.Button_MouseDoubleClick", true);
            }
        }

        /// <summary>
        /// Acts only when the change has exactly one selection range that added at least one item;
        /// only the first added item is used.
        /// </summary>
        private void DataGridControl_SelectionChanged(object sender, DataGridSelectionChangedEventArgs e)
        {
            try
            {
                if (e.SelectionInfos.Count() == 1 && e.SelectionInfos.First().AddedItems.Count() > 0)
                {
                    // A summary task was selected: select its shape in Visio
                    if ((e.SelectionInfos.First().AddedItems[0]) is SummaryTaskVm)
                    {
                        SummaryTaskVm st = (SummaryTaskVm)e.SelectionInfos.First().AddedItems[0];

                        if (st.ShapeExists)
                            VisiHelperFunctions.SelectShapeByName(st.ShapeName ?? "");

                        // Also highlight the treeview item
                        // The following line is required to flush the items
                        WPFHelpers.FindItemsHost(TreeViewMain);
                        // Finds the tree item whose summary task has the same UID as the selected
                        // one.
                        foreach (TreeViewItem item in TreeViewMain.FindVisualChildren<TreeViewItem>())
                        {
                            SummaryTaskVm summaryTaskVm;
                            if ((summaryTaskVm = item.DataContext as SummaryTaskVm) != null && summaryTaskVm.UID == st.UID)
                            {
                                // The project's busy flag is raised only while the tree item, view
                                // model and selected object are set, then it and the task's own
                                // busy flag are restored to their earlier values.
                                bool busy = summaryTaskVm.IsBusy;
                                bool isBusy = summaryTaskVm.Project.IsBusy;
                                summaryTaskVm.Project.IsBusy = true;
                                item.IsSelected = true;
                                summaryTaskVm.IsSelected = true;
                                summaryTaskVm.Project.SelectedObject = st;
                                summaryTaskVm.IsBusy = busy;
                                summaryTaskVm.Project.IsBusy = isBusy;
                                // Only the first matching tree item is selected.
                                break;
                            }
                        }
                    }

                    // A task was selected: select its shape in Visio
                    if ((e.SelectionInfos.First().AddedItems[0]) is TaskVm)
                    {
                        // A task selects its shape without the ShapeExists check and does not
                        // touch the tree view.
                        VisiHelperFunctions.SelectShapeByName(((TaskVm)e.SelectionInfos.First().AddedItems[0]).ShapeName ?? "");
                    }
                }
            }
            catch (Exception ex)
            {
                new ExceptionHandler().HandleException(ex, "UserControlExplorer.DataGridControl_SelectionChanged", true);
            }
        }

        /// <summary>
        /// Each load with a ProjectVm data context starts a new scan; other data contexts start
        /// nothing.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (DataContext is ProjectVm)
                    StartProcess((ProjectVm)DataContext);
            }
            catch (Exception ex)
            {
                new ExceptionHandler().HandleException(ex, "UserControlExplorer.UserControl_Loaded", true);
            }
        }
        #endregion
    }
}
