/*
 * Builds a Visio diagram for one page on a background worker while the window shows progress. The
 * page view model supplies the time table and project; once the window has rendered, StartProcess
 * wires progress and completion handlers and runs CreateDiagramWork with those three objects. The
 * work drops top-level milestones and activities, then each summary task with its tasks and nested
 * summary tasks, then optionally connects links, checking for cancellation between steps. The
 * page's IsBusy user cell is set to 1 during the work. The completion handler sets it back to 0,
 * re-enables the OK button and Visio screen updating, and queues the page.
 */
using System;
using System.Windows;
using System.ComponentModel;
using System.Linq;
using AldeVio.ViewModel;



namespace AldeVio.View
{
    /// <summary>
    /// Interaction logic for WindowCreateDiagram.xaml
    /// </summary>
    public partial class WindowCreateDiagram : Window
    {
        /// <summary>
        /// Created anew by each StartProcess call; the cancel button and CreateDiagramWork both
        /// read it, so it must be set before the work starts.
        /// </summary>
        BackgroundWorker _worker;

        /// <summary>
        /// Filled from the page view model by the one-argument constructor; the parameterless
        /// constructor leaves these three null.
        /// </summary>
        private ProjectVm _project;
        private PageVm _page;
        private TimeTableVm _timeTable;

        public WindowCreateDiagram()
        {
            InitializeComponent();

        }

        public WindowCreateDiagram(PageVm pagVm)
        {
            InitializeComponent();

            // Resolves the time table and project through the page; any failure goes to the
            // exception handler and the window is still created, with the later fields left unset.
            try
            {
                _page = pagVm;
                _timeTable = _page.TimeTableVm;
                _project = _timeTable.Project;
            }
            catch (Exception ex)
            {
                new AldeVio.Util.ExceptionHandler().HandleException(ex, "WindowCreateDiagram", true);
            }
        }

        

        public void CreateDiagram(PageVm pagVm)
        {

        }

        private void StartProcess(object sender, EventArgs e)
        {
            // Both options are needed because the cancel button calls CancelAsync and the work
            // calls ReportProgress.
            _worker = new BackgroundWorker { WorkerSupportsCancellation = true, WorkerReportsProgress = true };

            #region Event Handlers

            // Raised on the thread that started the worker, so the UI controls can be set here;
            // every ReportProgress call passes the message string as user state.
            _worker.ProgressChanged += (o, ea) =>
            {
                TextBlockMessage.Text = ea.UserState.ToString();
                ProgressBarMain.Value = ea.ProgressPercentage;
            };

            _worker.DoWork += CreateDiagramWork;

            // Runs once the work ends, whether it finished, returned early on cancel or caught an
            // exception, so the IsBusy reset and UI restore happen in each case.
            _worker.RunWorkerCompleted += (o, ea) =>
            {
                try
                {
                    // Clears the busy flag set to 1 near the start of the work.
                    AldeVio.Util.VisiHelperFunctions.AddUserCell(_page.Page.PageSheet, "IsBusy", "IsBusy", @"""Added by code""", "0");

                    
                        ButtonOK.IsEnabled = true;
                        ButtonCancel.IsEnabled = false;
                    
                    _page.Page.Application.ShowChanges = true;
                    _page.Page.Application.ScreenUpdating = 1;
                       _page.Page.Application.DeferRecalc = 0;
                    // The page is queued only after the drawing has ended.
                    _page.DocumentVm.AppVm.AddPageToQueue(_page);
                }
                catch (Exception ex)
                {
                    new AldeVio.Util.ExceptionHandler().HandleException(ex, "WindowCreateDiagram.StartProcess._worker.RunWorkerCompleted ", false);
                }
            };
            #endregion Event Handlers

            // Argument order must match the casts at the start of CreateDiagramWork: project, time
            // table, page.
            _worker.RunWorkerAsync(new object[] { _project, _timeTable, _page });
        }

        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Only asks for cancellation; the work stops at its next CancellationPending check, and
        /// clicking again while a request is pending does nothing.
        /// </summary>
        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            if (_worker != null)
            {
                if (_worker.IsBusy == true)
                {
                    if (_worker.CancellationPending == false)
                    {
                        _worker.CancelAsync();
                    }
                }
            }
        }

        /// <summary>
        /// Starts the build through StartProcess; each call creates and runs a new worker.
        /// </summary>
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            StartProcess(sender, EventArgs.Empty);
        }

        /// <summary>
        /// Runs on the background thread; an exception outside the per-summary-task loop body ends
        /// the work and goes to the exception handler.
        /// </summary>
        private void CreateDiagramWork(object o, DoWorkEventArgs ea)
        {
            try
            {
                object[] args = (object[])ea.Argument;

                ProjectVm project = (ProjectVm)args[0];
                TimeTableVm timeTable = (TimeTableVm)args[1];
                PageVm page = (PageVm)args[2];

                int progressPercent = 0;

                _worker.ReportProgress(progressPercent, string.Format("{0} - Getting TimeTable data", project.Name));

                Microsoft.Office.Interop.Visio.Shape shpTimeTable;
                Microsoft.Office.Interop.Visio.Master wbsMaster, taskMaster;

                // StartDiagram supplies the time table shape and the two masters used for summary
                // tasks and tasks.
                page.StartDiagram(out shpTimeTable, out wbsMaster, out taskMaster);

                progressPercent += 5;

                _worker.ReportProgress(progressPercent, string.Format("{0} - Updated TimeTable shape", project.Name));

                // Marks the page busy until the completion handler resets it.
                AldeVio.Util.VisiHelperFunctions.AddUserCell(page.Page.PageSheet, "IsBusy", "IsBusy", @"""Added by code""", "1");

                

                // Cap on shapes on the page, passed to the drop calls and checked after each
                // summary task.
                int maxShapes = 10000;
 
                
                // Heights are read from the first shape inside each master.
                double wbsHeight = wbsMaster.Shapes.get_ItemU(1).get_CellsU("Height").ResultIU;
                double taskHeight = taskMaster.Shapes.get_ItemU(1).get_CellsU("Height").ResultIU;
                double wbsHeaderHeight = wbsMaster.Shapes.get_ItemU(1).get_CellsU("User.HeaderHeight").ResultIU;

                double timeTablePinX = shpTimeTable.get_CellsU("PinX").ResultIU;
                double timeTablePinY = shpTimeTable.get_CellsU("PinY").ResultIU;

                double xGridSpacing = shpTimeTable.ContainingPage.PageSheet.get_CellsU("XGridSpacing").ResultIU;
                double yGridSpacing = shpTimeTable.ContainingPage.PageSheet.get_CellsU("YGridSpacing").ResultIU;

                // A task row is two grid spacings high, e.g. YGridSpacing 0.25 gives 0.5.
                taskHeight = 2 * yGridSpacing;

                double currShapePinY;

                

                // Vertical placement starts at the time table's pin and moves by row bands as
                // shapes are added.
                currShapePinY = timeTablePinY;

                // Top-level tasks are drawn only when both flags hold; milestones go first.
                if ((timeTable.IncludeTasks) && project.NoTasks)
                {
                    currShapePinY = page.DropTasks(shpTimeTable, timeTablePinX, project.MilestonesAvailable, maxShapes, Globals.RowSpacing, xGridSpacing, taskHeight, currShapePinY);

                    double startChildPinY = currShapePinY;

                    if (project.MilestonesAvailable.Count > 0)
                    {
                        int maxMilestoneRow = project.MilestonesAvailable.Max(m => m.Row);
                        // Activities start below the milestone rows: with taskHeight 0.5 and
                        // highest milestone row 2, the offset is 0.5 × 3 = 1.5.
                        startChildPinY = currShapePinY + (taskHeight * (maxMilestoneRow + 1));
                    }

                    currShapePinY = page.DropTasks(shpTimeTable, timeTablePinX, project.ActivitiesAvailable, maxShapes, Globals.RowSpacing, xGridSpacing, taskHeight, startChildPinY);
                    progressPercent += 5;
                    _worker.ReportProgress(progressPercent, string.Format("{0} - Added Project tasks", project.Title));
                }

                // Clears the undo list once the top-level tasks are on the page.
                shpTimeTable.Document.PurgeUndo();

                if (_worker.CancellationPending == true)
                {
                    return;
                }

                int prevRow = 0;
                DateTime prevEndDate = DateTime.MinValue;
                double prevheight = 0;

                // Counts all summary tasks, including those skipped below for having no content.
                int countSummaryTasks = project.SummaryTasksAvailable.Count();
                int counter = 0;

                // Taken in Row order so the band logic below sees rows ascending.
                foreach (SummaryTaskVm summaryTask in project.SummaryTasksAvailable.OrderBy(st => st.Row))
                {
                    #region Loop summary tasks or WBS

                    // Each summary task's changes become one undo unit named after it.
                    int undoScope = Globals.ThisAddIn.Application.BeginUndoScope(string.Format("DropChildren {0}", summaryTask.Name));

                    try
                    {
                        counter++;

                        // A summary task with no tasks and no child summary tasks draws nothing,
                        // but the cancel and shape cap checks below still run for it.
                        if ( (summaryTask.TasksAvailable.Count() > 0) || (summaryTask.SummaryTasksAvailable.Count > 0) )
                        {
                            _worker.ReportProgress(progressPercent, string.Format("Getting SummaryTask data for {0} : {1}", summaryTask.WBS, summaryTask.Name));

                            // X follows the start date: 10 days after the project's lowest
                            // included date with XGridSpacing 0.25 puts the pin 2.5 right of the
                            // time table's.
                            double shapePinX = timeTablePinX + (((summaryTask.StartDate - project.LowestIncludedDate).Days) * xGridSpacing);

                            // A new band starts when the row goes up or this task starts before
                            // the band's latest end date; Y then moves by the tallest height in
                            // the band, and that height and end date reset.
                            if ((summaryTask.Row > prevRow) || (prevEndDate > summaryTask.StartDate))
                            {
                                currShapePinY += prevheight;
                                prevheight = 0;
                                prevEndDate = DateTime.MinValue;
                            }

                            Microsoft.Office.Interop.Visio.Shape parentShape = null;

                            // An existing shape is reused by name; only a new shape gets its PinY
                            // stored and is sized by UpdateWBS from the summary task's total
                            // height.
                            if (summaryTask.ShapeExists)
                            {
                                parentShape = page.Page.Shapes[summaryTask.ShapeName];
                            }
                            else
                            {
                                parentShape = page.Page.Drop(wbsMaster, shapePinX, currShapePinY);
                                summaryTask.PinY = currShapePinY;
                                page.UpdateWBS(parentShape, summaryTask, shpTimeTable, summaryTask.GetTotalHeight(taskHeight, wbsHeaderHeight), xGridSpacing);
                            }

                            double parentShapePinY = parentShape.get_CellsU("PinY").ResultIU;
                            progressPercent += (70 * ((int)((double)counter / (double)countSummaryTasks)));

                            // -1 fits the page into the active window after each summary task.
                            page.Page.Application.ActiveWindow.Zoom = -1;

                            _worker.ReportProgress(progressPercent, string.Format("Added SummaryTask shape {0} : {1}", summaryTask.WBS, summaryTask.Name));


                            if (_worker.CancellationPending == true)
                            {
                                return;
                            }


                            // Child shapes start from the band's Y, not from the parent shape's
                            // PinY.
                            double childPinY = currShapePinY;


                            if (timeTable.IncludeTasks && project.NoTasks )
                            {
                                childPinY = page.DropTasks(parentShape, timeTablePinX, summaryTask.MilestonesAvailable.OrderBy(t => t.Row).ToList(), maxShapes, Globals.RowSpacing, xGridSpacing, taskHeight, childPinY);
                            }

                            // Room for milestone rows is measured from currShapePinY, whether or
                            // not milestones were dropped above.
                            if (summaryTask.MilestonesAvailable.Count > 0)
                            {
                                int maxMilestoneRow = summaryTask.MilestonesAvailable.Max(m => m.Row);
                                childPinY = currShapePinY + (taskHeight * (maxMilestoneRow + 1));
                            }

                                if (timeTable.IncludeTasks && project.NoTasks)
                                {
                                    childPinY = page.DropTasks(parentShape, timeTablePinX, summaryTask.ActivitiesAvailable.OrderBy(t => t.Row).ToList(), maxShapes, Globals.RowSpacing, xGridSpacing, taskHeight, childPinY);
                                }

                                if (summaryTask.ActivitiesAvailable.Count > 0)
                                {
                                    int maxActivityRow = summaryTask.ActivitiesAvailable.Max(m => m.Row);
                                    // Child summary tasks start below the activity rows: highest
                                    // activity row 3 and taskHeight 0.5 add 2.0.
                                    childPinY = childPinY + (taskHeight * (maxActivityRow + 1));
                                }

                                _worker.ReportProgress(progressPercent, string.Format("Checking for SummaryTasks of {0} : {1}", summaryTask.WBS, summaryTask.Name));


                            if (_worker.CancellationPending == true)
                            {
                                return;
                            }

                            // Nested summary tasks are drawn in Row order inside the parent shape,
                            // starting at childPinY.
                            childPinY = page.DropChildren(parentShape, timeTablePinX, summaryTask.SummaryTasksAvailable.OrderBy(st => st.Row).ToList(), timeTable.IncludeTasks, maxShapes, Globals.RowSpacing, childPinY, xGridSpacing, wbsHeight, wbsHeaderHeight, taskHeight);

                            // The band keeps the largest height and latest end date of the summary
                            // tasks placed in it.
                            if (summaryTask.TotalHeight > prevheight)
                            {
                                prevheight = summaryTask.TotalHeight;
                            }

                            if (summaryTask.EndDate > prevEndDate)
                            {
                                prevEndDate = summaryTask.EndDate;
                            }

                            // The next summary task continues from the Y stored on this one.
                            currShapePinY = summaryTask.PinY;

                            prevRow = summaryTask.Row;
                        }



                        if (_worker.CancellationPending == true)
                        {
                            return;
                        }


                        // Once the page holds more than maxShapes shapes the loop stops; a zero or
                        // negative cap turns the check off.
                        if (maxShapes > 0)
                            {
                            if (shpTimeTable.ContainingPage.Shapes.Count > maxShapes)
                            {
                                break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure affects only this summary task; the loop goes on with the
                        // next.
                        new AldeVio.Util.ExceptionHandler().HandleException(ex, "WindowCreateDiagram.StartProcess.", true);
                    }
                    finally
                    {
                        // Closed also after a cancel's return or a caught failure.
                        Globals.ThisAddIn.Application.EndUndoScope(undoScope, true);
                    }
                    #endregion
                }

                // The count covers only predecessor links of tasks that already have shapes.
                _worker.ReportProgress(90, string.Format("Connecting {0} links to tasks", project.Tasks.Where(t => t.ShapeExists && (t.PredecessorLinks.Count > 0)).Sum(t => t.PredecessorLinks.Count())));

                if (_worker.CancellationPending == true)
                {
                    return;
                }

                
                // Links are connected only when the time table asks for them; the console lines
                // time the call.
                if (timeTable.IncludeLinks)
                {
                    System.Console.WriteLine(string.Format("Started ConnectShapes : {0}", DateTime.Now.ToLongTimeString()));
                    page.ConnectShapes(0);
                    System.Console.WriteLine(string.Format("Finished ConnectShapes : {0}", DateTime.Now.ToLongTimeString()));
                }

                _worker.ReportProgress(100, string.Format("Finished creating diagram for {0}", project.Title));

                if (_worker.CancellationPending == true)
                {
                    return;
                }

            }
            catch (Exception ex)
            {
                new AldeVio.Util.ExceptionHandler().HandleException(ex, "WindowCreateDiagram.StartProcess._worker.DoWork", false);
            }
        }

    }
}
