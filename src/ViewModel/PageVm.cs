/*
 * Builds and maintains a project timetable diagram on one Visio page, turning the project's
 * summary tasks, tasks and predecessor links into WBS container shapes, activity shapes and link
 * lines. DiagramProject runs the whole sequence: title, legend, timetable shape, master dates, WBS
 * and task drops, links and page fit. StartDiagram or PrepareForWBS, AddWBSShapes,
 * LinkShapesTogether and FinishDiagram run the same stages one at a time. Bulk drops use DropMany
 * followed by a single SetFormulas call, with per-shape cells written into shared SID_SRC and
 * formula arrays. Legend data is stored in User cells on the page sheet, and most failures go to
 * ExceptionHandler rather than being thrown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Microsoft.Office.Interop.Visio;
using AldeVio.Model;
using AldeVio.Properties;
using AldeVio.Util;
using Application = Microsoft.Office.Interop.Visio.Application;
using Window = Microsoft.Office.Interop.Visio.Window;

namespace AldeVio.ViewModel
{
    public class PageVm : ViewModelBase
    {
        /// <summary>
        /// Raises PropertyChanged only on a real change; _worker_RunWorkerCompleted resets it to
        /// false on every completion path.
        /// </summary>
        private bool _IsBusy;
        private DocumentVm _documentVm;
        private Page _page;
        private bool _IsEmpty;
        private TimeTableVm _TimeTableVm;
        private LegendVm _LegendVm;
        /// <summary>
        /// Starts as an empty collection, so bindings see a non-null list even before GetLegends
        /// runs; GetLegends later swaps it for a new instance.
        /// </summary>
        private ObservableCollection<LegendVm> _LegendVms = new ObservableCollection<LegendVm>();
        /// <summary>
        /// Switches for the DiagramProject stages. includeWBSs and updateTT keep their true
        /// defaults, and a maxShapes of 0 means no shape limit. includeTasks and linkShapes are set
        /// only in DiagramProject, copied from TimeTableVm, so they stay false until DiagramProject
        /// has run.
        /// </summary>
        private bool includeWBSs = true;
        private bool updateTT = true;
        private int maxShapes;
        private int rowSpacing = 1;
        private bool includeTasks;
        private bool linkShapes;

        /// <summary>
        /// Worker, command and progress state exist only when Initialize ran with a non-null Page.
        /// </summary>
        private BackgroundWorker _worker;
        private double _currentProgress;
        private string _currentMessage;

        /// <summary>
        /// Page is null here, so Initialize returns at once: no command, no worker and no legends.
        /// The design-mode Name "Design Mode" comes from this state.
        /// </summary>
        public PageVm()
        {
            Initialize();
        }

        /// <summary>
        /// Page must be assigned before Initialize, because Initialize returns early when Page is
        /// null and would then skip the command, the worker and GetLegends.
        /// </summary>
        public PageVm(DocumentVm documentVm, Page page)
        {
            DocumentVm = documentVm;
            Page = page;
            Initialize();
            if (Page != null)
            {
                VisioEvents_Connect();
            }
        }

        /// <summary>
        /// Runs on the finalizer thread during garbage collection. The Visio event hooks it
        /// disconnects are no-ops in this class.
        /// </summary>
        ~PageVm()
        {
            if (Page != null)
            {
                VisioEvents_Disconnect();
            }
            TimeTableVm = null;
            Page = null;
            TimeTableVm = null;
        }

        /// <summary>
        /// Wires the DiagramProject command, whose CanExecute reads
        /// _canExecuteCommandDiagramProject, then creates the BackgroundWorker and loads the
        /// legends from settings. With a null Page it does none of this, so CommandDiagramProject
        /// and _worker stay null.
        /// </summary>
        private void Initialize()
        {
            if (Page == null) return;
            CommandDiagramProject = new RelayCommand(ExecuteCommandDiagramProject,
                () => _canExecuteCommandDiagramProject);

            // Cancellation and progress are both enabled. Progress events go to
            // _worker_ProgressChanged, which has an empty body, so CurrentProgress is not updated
            // through this path.
            _worker = new BackgroundWorker { WorkerSupportsCancellation = true, WorkerReportsProgress = true };
            _worker.DoWork += _worker_DoWork;
            _worker.ProgressChanged += _worker_ProgressChanged;
            _worker.RunWorkerCompleted += _worker_RunWorkerCompleted;
            GetLegends();
        }

        [Browsable(false)]
        public bool IsBusy
        {
            get { return _IsBusy; }
            set
            {
                if (value != _IsBusy)
                {
                    _IsBusy = value;
                    RaisePropertyChanged();
                }
            }
        }

        public DocumentVm DocumentVm
        {
            get { return _documentVm; }
            set
            {
                _documentVm = value;
                RaisePropertyChanged();
            }
        }

        public Page Page
        {
            get { return _page; }
            set
            {
                _page = value;
                RaisePropertyChanged();
                RaisePropertyChanged(() => Name);
            }
        }

        /// <summary>
        /// Shows "Design Mode" when no page is attached, otherwise the Visio page name.
        /// </summary>
        public string Name
        {
            get { return _page == null ? "Design Mode" : _page.Name; }
            // The setter ignores the value it is given and only re-raises change notification, so
            // bindings re-read the page name.
            set { RaisePropertyChanged(() => Name); }
        }

        public bool IsEmpty
        {
            get { return _IsEmpty; }
            set
            {
                if (_IsEmpty == value) return;
                _IsEmpty = value;
                RaisePropertyChanged();
            }
        }

        public TimeTableVm TimeTableVm
        {
            get { return _TimeTableVm; }
            set
            {
                if (_TimeTableVm == value) return;
                _TimeTableVm = value;
                RaisePropertyChanged();
            }
        }

        [Browsable(true)]
        [DisplayName("Legends")]
        [Description("Collection of legends for coloring by")]
        [Category("Properties")]
        public ObservableCollection<LegendVm> LegendVms
        {
            get { return _LegendVms; }
            set
            {
                if (value == _LegendVms) return;
                _LegendVms = value;
                RaisePropertyChanged();
            }
        }

        public LegendVm LegendVm
        {
            get { return _LegendVm; }
            set
            {
                if (_LegendVm == value) return;
                _LegendVm = value;
                RaisePropertyChanged();
            }
        }

        [Browsable(false)]
        public double CurrentProgress
        {
            get { return _currentProgress; }
            private set
            {
                _currentProgress = value;
                RaisePropertyChanged();
            }
        }

        [Browsable(false)]
        public string CurrentMessage
        {
            get { return _currentMessage; }
            private set
            {
                _currentMessage = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Rebuilds LegendVms from the application's Legends setting, one LegendVm per
        /// "name;property" entry. Only the first entry becomes the current LegendVm and is filled
        /// from the project; its items are then written to the page sheet, provided the fill
        /// produced any.
        /// </summary>
        public void GetLegends()
        {
            try
            {
                // Assigning a new collection raises PropertyChanged for LegendVms, so bound views
                // switch to the new list rather than seeing a cleared one.
                LegendVms = new ObservableCollection<LegendVm>(); //from legend settings
                foreach (string legend in Settings.Default.Legends)
                {
                    // Each setting must contain at least one ';'. An entry such as
                    // "Contact;Responsible" gives Name "Contact" and Property "Responsible". An
                    // entry without a ';' makes l[1] throw, which the catch below reports, and the
                    // remaining entries are skipped.
                    string[] l = legend.Split(';');
                    LegendVm vm = new LegendVm(this) { Name = l[0], Property = l[1] };
                    LegendVms.Add(vm);
                    // Count is 1 only right after the first Add, so the first legend in the
                    // settings becomes the default and FillLegend runs once, not once per entry.
                    if (LegendVms.Count == 1)
                    {
                        LegendVm = vm;
                        FillLegend();
                    }
                }
                // Only a filled legend is written, so an empty one does not erase the page's
                // stored legend.
                if (LegendVm != null && LegendVm.Items.Count > 0)
                    SetLegendSettings();
            }
            catch (Exception exception)
            {
                new ExceptionHandler().HandleException(exception, "PageVm.GetLegends", true);
            }
        }

        /// <summary>
        /// Fills the current legend's items from the project's tasks. This happens only when the
        /// legend is named "Contact", and it needs LegendVm, TimeTableVm and its Project to be set;
        /// otherwise it returns without changing anything. Each distinct non-null contact, sorted,
        /// becomes one item with a generated colour and the number of tasks assigned to it.
        /// </summary>
        public void FillLegend()
        {
            try
            {
                if (LegendVm == null) return;
                if (this.TimeTableVm == null) return;
                if (this.TimeTableVm.Project == null) return;
                string legend = LegendVm.Name;
                // Any other legend name leaves Items untouched, so whatever GetLegendSettings
                // loaded stays in place.
                if (legend == "Contact")
                {
                    LegendVm.Items.Clear();
                    // Names and Properties are added only when missing, so repeated fills do not
                    // produce duplicate entries.
                    if (!LegendVm.Names.Contains("Contact"))
                        LegendVm.Names.Add("Contact");
                    if (!LegendVm.Properties.Contains("Responsible"))
                        LegendVm.Properties.Add("Responsible");
                    // Tasks with a null Contact are left out. Distinct plus OrderBy give each
                    // contact exactly one item, in ordinal order.
                    var distinctItems = this.TimeTableVm.Project.Tasks.Where(s => s.Contact != null).Select(t => t.Contact).Distinct().OrderBy(t => t);
                    byte r = 150;
                    byte g = 150;
                    byte b = 150;
                    int i = 0;
                    foreach (string item in distinctItems)
                    {

                        // The colour is chosen by the index modulo 9 and cycles through nine RGB
                        // patterns. One channel varies as 255 - i*30, cast to byte. For example, i
                        // = 0 gives RGB(255,0,0), i = 1 gives RGB(0,225,0) and i = 4 gives
                        // RGB(0,135,240). From i = 9 on the value goes negative, and the default
                        // unchecked cast wraps it: -15 becomes 241.
                        if (i % 9 == 0)
                        {
                            r = (byte)(255 - i * 30);
                            g = 0;
                            b = 0;
                        }
                        else if (i % 9 == 1)
                        {
                            r = 0;
                            g = (byte)(255 - i * 30);
                            b = 0;
                        }
                        else if (i % 9 == 2)
                        {
                            r = 0;
                            g = 0;
                            b = (byte)(255 - i * 30);
                        }
                        else if (i % 9 == 3)
                        {
                            r = (byte)(255 - i * 30);
                            g = 240;
                            b = 0;
                        }
                        else if (i % 9 == 4)
                        {
                            r = 0;
                            g = (byte)(255 - i * 30);
                            b = 240;
                        }
                        else if (i % 9 == 5)
                        {
                            r = 240;
                            g = 0;
                            b = (byte)(255 - i * 30);
                        }
                        else if (i % 9 == 6)
                        {
                            r = (byte)(255 - i * 30);
                            g = 240;
                            b = 240;
                        }
                        else if (i % 9 == 7)
                        {
                            r = 240;
                            g = (byte)(255 - i * 30);
                            b = 240;
                        }
                        else if (i % 9 == 8)
                        {
                            r = 240;
                            g = 240;
                            b = (byte)(255 - i * 30);
                        }
                        // Counts with the same equality used for Distinct, so Instances matches
                        // the tasks carrying exactly this contact string.
                        int count = this.TimeTableVm.Project.Tasks.Count(s => s.Contact == item);
                        this.LegendVm.Items.Add(new LegendItemVm { Name = item, RGB = String.Format("RGB({0},{1},{2})", r, g, b), Instances = count });
                        i++;
                        // Without a licence the loop stops after the third item: i is incremented
                        // to 3 before the test, so items 0, 1 and 2 are added and any further
                        // contacts are left out.
                        if (!Globals.ThisAddIn.IsLicensed() && i > 2)
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                new ExceptionHandler().HandleException(exception, "PageVm.FillLegend", true);
            }
        }

        private void VisioEvents_Connect()
        {
            return;
        }
        private void VisioEvents_Disconnect()
        {
            return;
        }

        /// <summary>
        /// Changes the page height from the timetable's bounding box and the extent of the other
        /// shapes on the page, keeping a margin of (4 + header units) grid rows below them. The new
        /// height is written only when the result stays positive. Failures are reported without a
        /// message box.
        /// </summary>
        public void MakePageFitTimeTable(Shape tt)
        {
            try
            {
                // All positions are in drawing coordinates, in internal units, so they can be
                // compared with the grid origin and spacing read from the page sheet.
                double left = 0, top = 0, right = 0, bottom = 0;
                tt.BoundingBox((short)VisBoundingBoxArgs.visBBoxDrawingCoords, out left, out top, out right, out bottom);
                double headerUnits = tt.CellsU["Prop.HeaderUnits"].ResultIU;
                double timescaleLocation = tt.CellsU["Prop.TimescaleLocation"].ResultIU;
                Shape pageSheet = tt.ContainingPage.PageSheet;
                double gridX0 = pageSheet.CellsU["XGridOrigin"].ResultIU;
                double gridY0 = pageSheet.CellsU["YGridOrigin"].ResultIU;
                double gridY = pageSheet.CellsU["YGridSpacing"].ResultIU;
                double gridX = pageSheet.CellsU["XGridSpacing"].ResultIU;
                Selection selection = Page.CreateSelection(VisSelectionTypes.visSelTypeAll);
                // The selection starts with every shape on the page. The Select argument 1 is
                // Visio's deselect flag, so the timetable is removed and the bounding box below
                // covers only the other shapes.
                foreach (Shape child in selection)
                {
                    if (child == tt)
                    {
                        selection.Select(tt, 1);
                        break;
                    }
                }
                double selectionLeft = 0, selectionTop = 0, selectionRight = 0, selectionBottom = 0;
                selection.BoundingBox((short)VisBoundingBoxArgs.visBBoxDrawingCoords, out selectionLeft, out selectionTop, out selectionRight, out selectionBottom);
                // Worked example: timetable bottom 2, YGridOrigin 0, height 8 gives offsetTop -6.
                // With the other shapes' bottom at 1, headerUnits 2 and gridY 0.25, the needed
                // edge is 1 + 6 * 0.25 = 2.5, which is above 2, so 0.5 is added and offsetTop
                // becomes -5.5.
                double offsetTop = bottom - (gridY0 + tt["Height"].ResultIU);
                if (selectionBottom + (4 + headerUnits) * gridY > bottom)
                    offsetTop += selectionBottom + (4 + headerUnits) * gridY - bottom;
                // Continuing the example, a PageHeight of 11 becomes 5.5. The formula is built
                // with the invariant culture so the decimal separator is always '.', whatever the
                // user's locale.
                if (pageSheet.CellsU["PageHeight"].ResultIU + offsetTop > 0)
                    pageSheet.CellsU["PageHeight"].FormulaForceU = "=" + (pageSheet.CellsU["PageHeight"].ResultIU + offsetTop).ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception exception)
            {
                new ExceptionHandler().HandleException(exception, "PageVm.MakePageFitTimeTable", false);
            }
        }

        /// <summary>
        /// Sets the active window's view to the date range marked by the timetable's
        /// SelectedStartDate and SelectedFinishDate subshapes, widened by the left and right page
        /// margins. Nothing happens when the page height is not positive, and errors are reported
        /// silently.
        /// </summary>
        public void ZoomToSelectedDates(Shape tt)
        {
            try
            {
                if (tt == null) return;
                double offset = tt.CellsU["PinX"].ResultIU;
                double selectedStart = tt.Shapes["SelectedStartDate"].CellsU["PinX"].ResultIU;
                double selectedFinish = tt.Shapes["SelectedFinishDate"].CellsU["PinX"].ResultIU;

                Shape pageSheet = tt.ContainingPage.PageSheet;
                double pageHeight = pageSheet.CellsU["PageHeight"].ResultIU;
                double pageTopMargin = pageSheet.CellsU["PageTopMargin"].ResultIU;
                double pageBottomMargin = pageSheet.CellsU["PageBottomMargin"].ResultIU;
                double pageLeftMargin = pageSheet.CellsU["PageLeftMargin"].ResultIU;
                double pageRightMargin = pageSheet.CellsU["PageRightMargin"].ResultIU;

                if (pageHeight > 0)
                {
                    // SetViewRect takes left, top, width and height. The timetable's own PinX is
                    // added to the subshape PinX values to get page positions. For example, offset
                    // 1, start 2, finish 6 and margins of 0.25 give left 2.75 and width 4.5.
                    Page.Application.ActiveWindow.SetViewRect(offset + selectedStart - pageLeftMargin,
                                                                              pageHeight + pageTopMargin,
                                                                              selectedFinish - selectedStart + pageLeftMargin + pageRightMargin,
                                                                              pageHeight);
                }
            }
            catch (Exception exception)
            {
                new ExceptionHandler().HandleException(exception, "PageVm.ZoomToSelectedDates", false);
            }
        }

        /// <summary>
        /// Copies Prop.UseLegendColors from the page sheet into the current legend, but only when
        /// both the legend name cell and that property cell exist. LegendVm must already be set,
        /// because it is dereferenced without a check.
        /// </summary>
        public void GetLegendColorsUse()
        {
            Shape pageSheet = Page.PageSheet;
            if (pageSheet.CellExistsU["User.LegendNames", (short)VisExistsFlags.visExistsAnywhere] == 0)
            {
                return;
            }
            if (pageSheet.CellExistsU["Prop.UseLegendColors", (short)VisExistsFlags.visExistsAnywhere] == 0)
            {
                return;
            }
            // Convert.ToBoolean treats any non-zero numeric cell result as true and 0 as false.
            this.LegendVm.UseLegendColors = Convert.ToBoolean(pageSheet.CellsU["Prop.UseLegendColors"].ResultIU);
        }

        /// <summary>
        /// Rebuilds the current legend from the page sheet's User cells; pages without
        /// User.LegendNames are left alone. Names and fields are ';'-separated lists, and the first
        /// entry of each becomes the selected name and property. Item names, colours and optional
        /// counts are '|'-separated groups of ';'-separated values, matched by position. Ends by
        /// reading the legend-colour flag.
        /// </summary>
        public void GetLegendSettings()
        {
            try
            {
                Shape pageSheet = Page.PageSheet;
                if (pageSheet.CellExistsU["User.LegendNames", (short)VisExistsFlags.visExistsAnywhere] == 0)
                {
                    return;
                }
                if (LegendVm == null)
                {
                    LegendVm = new LegendVm(this);
                }
                LegendVm.Items.Clear();
                // Empty segments, for example from a trailing ';', are dropped. If no names
                // remain, First() throws, and the catch reports it before any items are loaded.
                string[] legendNames = pageSheet.CellsU["User.LegendNames"].get_ResultStrU(0).Split(';');
                LegendVm.Names.Clear();
                for (int i = 0; i < legendNames.Length; i++)
                {
                    if (legendNames.GetValue(i).ToString().Length > 0)
                    {
                        LegendVm.Names.Add(legendNames.GetValue(i).ToString());
                    }
                }
                LegendVm.Name = LegendVm.Names.First();
                string[] legendFields = pageSheet.CellsU["User.LegendFields"].get_ResultStrU(0).Split(';');
                LegendVm.Properties.Clear();
                for (int i = 0; i < legendFields.Length; i++)
                {
                    if (legendFields.GetValue(i).ToString().Length > 0)
                    {
                        LegendVm.Properties.Add(legendFields.GetValue(i).ToString());
                    }
                }
                LegendVm.Property = LegendVm.Properties.First();
                // Colours and counts are indexed with the same group and item positions as the
                // names, so a shorter colour or count list throws and stops loading at that point.
                string[] legendItemNames = pageSheet.CellsU["User.LegendItemNames"].get_ResultStrU(0).Split('|');
                string[] legendItemColors = pageSheet.CellsU["User.LegendItemColors"].get_ResultStrU(0).Split('|');
                string[] legendItemCounts = Array.Empty<string>();
                if (pageSheet.CellExistsU["User.LegendItemCounts", (short)VisExistsFlags.visExistsAnywhere] != 0)
                    legendItemCounts = pageSheet.CellsU["User.LegendItemCounts"].get_ResultStrU(0).Split('|');
                LegendVm.Items.Clear();
                for (int i = legendItemNames.GetLowerBound(0); i <= legendItemNames.GetUpperBound(0); i++)
                {
                    string[] names = legendItemNames.GetValue(i).ToString().Split(';');
                    string[] colors = legendItemColors.GetValue(i).ToString().Split(';');
                    string[] counts = Array.Empty<string>();
                    // When there is no counts cell, counts keeps the shared Array.Empty instance
                    // and every item keeps Instances = 1.
                    if (legendItemCounts.Count() > 0)
                    {
                        counts = legendItemCounts.GetValue(i).ToString().Split(';');
                    }
                    for (int j = names.GetLowerBound(0); j <= names.GetUpperBound(0); j++)
                    {
                        if (names.GetValue(j).ToString().Length > 0)
                        {
                            LegendItemVm item = new LegendItemVm
                            {
                                Name = names.GetValue(j).ToString(),
                                RGB = colors.GetValue(j).ToString(),
                                Instances = 1
                            };
                            // Array.Empty<string>() always returns the same cached instance, so
                            // this reference comparison is true only when counts was split from
                            // the stored cell above.
                            if (counts != Array.Empty<string>())
                            {
                                item.Instances = Convert.ToInt32(counts.GetValue(j));
                            }
                            this.LegendVm.Items.Add(item);
                        }
                    }
                }
                GetLegendColorsUse();
            }
            catch (Exception exception)
            {
                new ExceptionHandler().HandleException(exception, "PageVm.GetLegendSettings", true);
            }
        }

        /// <summary>
        /// Writes the current legend back into the page sheet, but only when the page already has
        /// the User.LegendNames cell; the cells are not created here. Only the current name and
        /// property are written, not the full Names and Properties lists. The counts and
        /// colour-flag cells are updated only when they exist.
        /// </summary>
        public void SetLegendSettings()
        {
            try
            {

                Shape pageSheet = Page.PageSheet;
                if (pageSheet.CellExistsU["User.LegendNames", (short)VisExistsFlags.visExistsAnywhere] == 0)
                {
                    return;
                }
                if (LegendVm == null) return;
                // Values go in as quoted string formulas, so a name containing a double quote
                // would break the formula text.
                pageSheet.CellsU["User.LegendNames"].FormulaForceU = "=\"" + LegendVm.Name + "\"";
                pageSheet.CellsU["User.LegendFields"].FormulaForceU = "=\"" + LegendVm.Property + "\"";
                // All items are joined into one ';'-separated group with no '|'. GetLegendSettings
                // therefore reads them back as a single group, for example "Ann;Bob" with colours
                // "RGB(255,0,0);RGB(0,225,0)".
                var legendItemNames = String.Join(";", LegendVm.Items.Select(o => o.Name).ToArray());
                if (LegendVm.Items.Count == 0)
                {
                    legendItemNames = LegendVm.Name; // for default
                }
                var legendItemColors = String.Join(";", LegendVm.Items.Select(o => o.RGB).ToArray());
                // Counts use the same order as the names and colours, so positions line up when
                // they are read back.
                var legendItemCount = String.Join(";", LegendVm.Items.Select(o => o.Instances).ToArray());
                pageSheet.CellsU["User.LegendItemNames"].FormulaForceU = "=\"" + legendItemNames + "\"";
                pageSheet.CellsU["User.LegendItemColors"].FormulaForceU = "=\"" + legendItemColors + "\"";
                if (pageSheet.CellExistsU["User.LegendItemCounts", (short)VisExistsFlags.visExistsAnywhere] != 0)
                {
                    pageSheet.CellsU["User.LegendItemCounts"].FormulaForceU = "=\"" + legendItemCount + "\"";
                }
                if (pageSheet.CellExistsU["Prop.UseLegendColors", (short)VisExistsFlags.visExistsAnywhere] != 0)
                {
                    // The bool is concatenated directly, producing "=True" or "=False".
                    pageSheet.CellsU["Prop.UseLegendColors"].FormulaForceU = "=" + LegendVm.UseLegendColors;
                }
            }
            catch (Exception exception)
            {
                new ExceptionHandler().HandleException(exception, "PageVm.SetLegendSettings", true);
            }
        }

        /// <summary>
        /// Runs only the timetable and master update stage with screen updating and change display
        /// turned off, then turns the display back on. Returns false when UpdateTT fails or any
        /// setup step throws; tt and both masters come out null in that case.
        /// </summary>
        public bool PrepareForWBS(out Shape tt, out Master masterWBS, out Master masterTask)
        {
            bool ok = true;
            tt = null;
            masterWBS = null;
            masterTask = null;
            try
            {
                Application app = Page.Application;
                Window window = app.ActiveWindow;
                ProjectVm project = TimeTableVm.Project;
                //---set run options
                var screenUpdating = app.ScreenUpdating;
                // The current settings are read here but not restored afterwards: the display is
                // always set back to the fixed values below.
                var deferRecalc = app.DeferRecalc;
                var showChanges = app.ShowChanges;
                try
                {
                    // Screen updating is turned off so the many cell writes in UpdateTT do not
                    // repaint the window each time.
                    app.ScreenUpdating = 0;
                    app.ShowChanges = false;
                    Console.WriteLine("Started : " + DateTime.Now.ToLongTimeString());
                    //--------add/update the timetable
                    ok = UpdateTT(out tt, out masterWBS, out masterTask);

                }
                catch (Exception exception)
                {
                    new ExceptionHandler().HandleException(exception, "PageVm.PrepareForWBS", false);
                    ok = false;
                }
                // Runs whether or not UpdateTT succeeded, so the window is never left frozen.
                // DeferRecalc is forced to 0, and Zoom -1 fits the whole page in the window.
                app.ShowChanges = true;
                app.ScreenUpdating = 1;
                app.DeferRecalc = 0;
                window.Zoom = -1;
            }
            catch (Exception exception)
            {
                new ExceptionHandler().HandleException(exception, "PageVm.PrepareForWBS", false);
                return false;
            }
            return ok;
        }

        /// <summary>
        /// First stage of the stepwise path: sets the document title and subject if the title is
        /// empty, refills the legend, updates the timetable and masters, then resizes the page to
        /// the timetable. The display options are reset the same way as in PrepareForWBS. Later
        /// stages are AddWBSShapes, LinkShapesTogether and FinishDiagram.
        /// </summary>
        public bool StartDiagram(out Shape tt, out Master masterWBS, out Master masterTask)
        {
            bool ok = true;
            tt = null;
            masterWBS = null;
            masterTask = null;
            try
            {
                Application app = Page.Application;
                Window window = app.ActiveWindow;
                ProjectVm project = TimeTableVm.Project;
                //---set the document title and name
                if (DocumentVm.Document.Title.Length == 0)
                {
                    DocumentVm.Document.Title = project.Name;
                    DocumentVm.Document.Subject = "Created from TimeTable";
                }
                //---get legend details if any
                FillLegend();
                //---set run options
                var screenUpdating = app.ScreenUpdating;
                var deferRecalc = app.DeferRecalc;
                var showChanges = app.ShowChanges;
                try
                {
                    app.ScreenUpdating = 0;
                    app.ShowChanges = false;
                    Console.WriteLine("Started : " + DateTime.Now.ToLongTimeString());
                    //--------add/update the timetable
                    ok = UpdateTT(out tt, out masterWBS, out masterTask);
                    MakePageFitTimeTable(tt);
                }
                catch (Exception exception)
                {
                    new ExceptionHandler().HandleException(exception, "PageVm.StartDiagram", false);
                    ok = false;
                }
                app.ShowChanges = true;
                app.ScreenUpdating = 1;
                app.DeferRecalc = 0;
                window.Zoom = -1;
            }
            catch (Exception exception)
            {
                new ExceptionHandler().HandleException(exception, "PageVm.StartDiagram", false);
                return false;
            }
            return ok;
        }

        /// <summary>
        /// Finds the page's timetable through a by-master selection, pushes TimeTableVm settings
        /// into it, and rewrites the date cells of the WBS and Activity masters. It then clears the
        /// document's undo stack so that these writes cannot be undone piecemeal. On any exception
        /// all three out values are null and the result is false.
        /// </summary>
        public bool UpdateTT(out Shape tt, out Master masterWBS, out Master masterTask)
        {
            try
            {
                // PrimaryItem is the first shape from the TimeTable master on this page; with
                // several timetables, only that one is updated.
                Selection timeTableSelection = Page.CreateSelection(VisSelectionTypes.visSelTypeByMaster, 0, Page.Document.Masters["TimeTable"]);
                tt = timeTableSelection.PrimaryItem;
                //---update the timeTable shape---------------------
                UpdateTimeTable(tt);
                //---update the masters-------------
                masterWBS = UpdateMaster(TimeTableVm.Project, "WBS");
                masterTask = UpdateMaster(TimeTableVm.Project, "Activity");
                this.DocumentVm.Document.PurgeUndo();
                return true;
            }
            catch (Exception exception)
            {
                new ExceptionHandler().HandleException(exception, "PageVm.UpdateTT", false);
            }
            tt = null;
            masterWBS = null;
            masterTask = null;
            return false;
        }

        /// <summary>
        /// Adds WBS shapes, and tasks if includeTasks is set, using the instance option fields
        /// rather than parameters. Always returns true; failures inside AddWBSs are reported, not
        /// returned.
        /// </summary>
        public bool AddWBSShapes()
        {
            if (includeWBSs)
            {
                Console.WriteLine("Started includeWBSs : " + DateTime.Now.ToLongTimeString());
                AddWBSs(maxShapes, includeTasks, rowSpacing);
                Console.WriteLine("Finished includeWBSs : " + DateTime.Now.ToLongTimeString());
            }
            return true;
        }

        /// <summary>
        /// Adds link lines for predecessor links when linkShapes is set, capped by maxShapes.
        /// Always returns true.
        /// </summary>
        public bool LinkShapesTogether()
        {
            if (linkShapes)
            {
                Console.WriteLine("Started ConnectShapes : " + DateTime.Now.ToLongTimeString());
                ConnectShapes(maxShapes);
                Console.WriteLine("Finished ConnectShapes : " + DateTime.Now.ToLongTimeString());
            }
            return true;
        }

        /// <summary>
        /// Last stage of the stepwise path: turns screen updating and change display back on,
        /// clears DeferRecalc and fits the page in the window. Returns false only if the Visio
        /// calls throw.
        /// </summary>
        public bool FinishDiagram()
        {
            try
            {
                Application app = Page.Application;
                Window window = app.ActiveWindow;
                app.ShowChanges = true;
                app.ScreenUpdating = 1;
                app.DeferRecalc = 0;
                window.Zoom = -1;
            }
            catch (Exception exception)
            {
                new ExceptionHandler().HandleException(exception, "PageVm.FinishDiagram", false);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Single-call version of the whole diagram build. The steps run in order: set the document
        /// title, fill the legend, ensure the active page has a timetable, update the timetable and
        /// masters, drop WBS and task shapes, add links, fix the drawing resize type, restore the
        /// display, fit the page, and queue the page with the application view model. Returns false
        /// only when setup or the final steps throw; failures inside the frozen-display block are
        /// reported with a message and do not stop the rest.
        /// </summary>
        public bool DiagramProject()
        {
            try
            {
                Application app = Page.Application;
                Window window = app.ActiveWindow;
                ProjectVm project = TimeTableVm.Project;
                //---set the document title and name
                if (DocumentVm.Document.Title.Length == 0)
                {
                    DocumentVm.Document.Title = project.Name;
                    DocumentVm.Document.Subject = "Created from TimeTable";
                }
                //---get legend details if any
                FillLegend();
                //--------add/update the timetable
                //---------make sure there is a timetable on the page
                Selection timeTableSelection = app.ActivePage.CreateSelection(VisSelectionTypes.visSelTypeByMaster, 0, app.ActiveDocument.Masters["TimeTable"]);
                // The timetable is looked up on the application's active page and active document,
                // not through Page. A missing timetable is dropped at (0,0) from the TimeTable
                // master.
                Shape tt = null;
                if (timeTableSelection.Count == 0)
                {
                    tt = app.ActivePage.Drop(app.ActiveDocument.Masters["TimeTable"], 0, 0);
                }
                else
                {
                    tt = timeTableSelection.PrimaryItem;
                }
                //---set run options
                var screenUpdating = app.ScreenUpdating;
                var deferRecalc = app.DeferRecalc;
                var showChanges = app.ShowChanges;
                try
                {
                    app.ScreenUpdating = 0;
                    app.ShowChanges = false;
                    Console.WriteLine("Started : " + DateTime.Now.ToLongTimeString());
                    double maxTimeTableHeight = tt.CellsU["Height"].ResultIU;
                    // Copies the user's options into the fields that AddWBSShapes and
                    // LinkShapesTogether also read, so a later stepwise run reuses them.
                    includeTasks = TimeTableVm.IncludeTasks;
                    linkShapes = TimeTableVm.IncludeLinks;
                    // PurgeUndo sits between the timetable update and the master edits, so the
                    // timetable changes are already committed before the masters are opened.
                    if (updateTT)
                    {
                        UpdateTimeTable(tt);
                        this.DocumentVm.Document.PurgeUndo();
                        UpdateMaster(project, "WBS");
                        UpdateMaster(project, "Activity");
                    }

                    if (includeWBSs)
                    {
                        Console.WriteLine("Started includeWBSs : " + DateTime.Now.ToLongTimeString());
                        AddWBSs(maxShapes, includeTasks, rowSpacing);
                        Console.WriteLine("Finished includeWBSs : " + DateTime.Now.ToLongTimeString());
                    }
                    if (linkShapes)
                    {
                        Console.WriteLine("Started ConnectShapes : " + DateTime.Now.ToLongTimeString());
                        ConnectShapes(maxShapes);
                        Console.WriteLine("Finished ConnectShapes : " + DateTime.Now.ToLongTimeString());
                    }
                    // DrawingResizeType is set to 1 after all shapes are placed.
                    tt.ContainingPage.PageSheet.CellsU["DrawingResizeType"].FormulaForceU = "=1";
                    Console.WriteLine("Finished TT : " + DateTime.Now.ToLongTimeString());

                }
                catch (Exception exception)
                {
                    new ExceptionHandler().HandleException(exception, "PageVm.DiagramProject", true);
                }
                app.ShowChanges = true;
                app.ScreenUpdating = 1;
                app.DeferRecalc = 0;
                window.Zoom = -1;
                // Runs after the display is turned back on, so the page is resized against the
                // final set of shapes.
                MakePageFitTimeTable(tt);
                DocumentVm.AppVm.AddPageToQueue(this);
                Console.WriteLine("Finished : " + DateTime.Now.ToLongTimeString());
            }
            catch (Exception exception)
            {
                new ExceptionHandler().HandleException(exception, "PageVm.DiagramProject", false);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Opens an editable copy of the named master and sets its page-sheet User.TimeTableStart
        /// and its first shape's Prop.Start and Prop.Finish to day offsets around half the selected
        /// span. Close then writes the copy back to the document's master. Returns the master even
        /// if the cell edits fail, and null only when the master lookup itself fails.
        /// </summary>
        public Master UpdateMaster(ProjectVm project, string masterName)
        {
            Master result = null;
            try
            {
                // The span is truncated to whole days. For example, a 30-day selection gives 15,
                // so TimeTableStart is DATEVALUE(12), Start is DATEVALUE(13) and Finish is
                // DATEVALUE(17).
                int halfSpanDays = (int)((project.HighestSelectedOADate - project.LowestSelectedOADate) * 0.5);
                result = Page.Document.Masters[masterName];
                // Editing must go through Open and Close; edits made to the master directly would
                // not reach its instances.
                Master masterCopy = result.Open();
                try
                {
                    Shape bandShape = masterCopy.Shapes[1];
                    bandShape.ContainingMaster.PageSheet.CellsU["User.TimeTableStart"].FormulaForceU = string.Format("=DATEVALUE({0})", halfSpanDays - 3);
                    bandShape.CellsU["Prop.Start"].FormulaForceU = string.Format("=DATEVALUE({0})", halfSpanDays - 2);
                    bandShape.CellsU["Prop.Finish"].FormulaForceU = string.Format("=DATEVALUE({0})", halfSpanDays + 2);
                }
                catch (Exception exception)
                {
                    new ExceptionHandler().HandleException(exception, "PageVm.UpdateMaster", false);
                }
                // Close runs even when the cell writes failed, so the master copy is not left
                // open.
                masterCopy.Close();
            }
            catch (Exception exception)
            {
                new ExceptionHandler().HandleException(exception, "PageVm.UpdateMaster", false);
            }
            return result;
        }

        /// <summary>
        /// Drops the project's selected milestones and activities (when includeTasks is set), then
        /// the selected summary tasks as nested WBS containers. Shapes are placed relative to the
        /// timetable's pin, with X coming from each item's start date. Warns and stops when the
        /// page has no timetable. While it runs, the page sheet's User.IsBusy cell is 1, and it is
        /// set back to 0 afterwards even when dropping fails.
        /// </summary>
        public void AddWBSs(int maxShapes, bool includeTasks, int rowSpacing)
        {
            ProjectVm project = TimeTableVm.Project;
            //---get all selected WBSs for the project-----------
            List<SummaryTaskVm> wbsSelected = project.SummaryTasksSelected.ToList();
            //---get the TT on the current page---------
            Selection timeTableSelection = Page.CreateSelection(VisSelectionTypes.visSelTypeByMaster, 0, DocumentVm.Document.Masters["TimeTable"]);
            // A message box is used here, so this method must run on the UI thread.
            if (timeTableSelection.Count == 0)
            {
                System.Windows.MessageBox.Show("There is no TimeTable shape on this page!", "TimeTable", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
                return;
            }
            Shape timeTableSheet = timeTableSelection.PrimaryItem;
            // The IsBusy user cell lets formulas on the page see that shapes are being added in
            // bulk.
            VisiHelperFunctions.AddUserCell(Page.PageSheet, "IsBusy", "IsBusy", "\"Added by code\"", "1");
            try
            {
                //---get the WBS master used to copy on the page------------------
                Master wbsMaster = timeTableSheet.Document.Masters["WBS"];
                Master taskMaster = timeTableSheet.Document.Masters["Activity"];
                double pageScale = Page.PageSheet.CellsU["DrawingScale"].ResultIU / timeTableSheet.ContainingPage.PageSheet.CellsU["PageScale"].ResultIU;
                double masterWBSShapeHeight = wbsMaster.Shapes[1].CellsU["Height"].ResultIU;
                double masterTaskShapeHeight = taskMaster.Shapes[1].CellsU["Height"].ResultIU * rowSpacing;
                double masterWBSShapeHeaderHeight = wbsMaster.Shapes[1].CellsU["User.HeaderHeight"].ResultIU;
                double ttPinX = timeTableSheet.CellsU["PinX"].ResultIU;
                double ttPinY = timeTableSheet.CellsU["PinY"].ResultIU;
                double pageHeight = timeTableSheet.ContainingPage.PageSheet.CellsU["PageHeight"].ResultIU;
                double gridX = timeTableSheet.ContainingPage.PageSheet.CellsU["XGridSpacing"].ResultIU;
                //---calculate the total height we need----
                int totalTaskChildRows = project.SummaryTasksSelected.Sum(s => s.TotalChildRows);
                int totalSubtaskRows = project.SummaryTasksSelected.Sum(s => s.TotalTaskRows);
                double totalSelectedHeight = project.SummaryTasksSelected.Sum(s => s.TotalHeight);
                //---start dropping the shapes-----
                double dTopOffset = ttPinY;
                // Milestones are dropped first, starting at the timetable's PinY. Activities then
                // start after the highest milestone row. For example, with a task height of 0.25
                // and milestone rows 0 to 2, activities start 0.75 past the offset returned by the
                // milestone drop.
                if (includeTasks)
                {
                    dTopOffset = DropTasks(timeTableSheet, ttPinX, project.MilestonesSelected, maxShapes, rowSpacing, gridX, masterTaskShapeHeight, dTopOffset);
                    double taskTopOffset = dTopOffset;
                    if (project.MilestonesSelected.Count > 0)
                        taskTopOffset = dTopOffset + masterTaskShapeHeight * (project.MilestonesSelected.Max(m => m.Row) + 1);
                    dTopOffset = DropTasks(timeTableSheet, ttPinX, project.ActivitiesSelected, maxShapes, rowSpacing, gridX, masterTaskShapeHeight, taskTopOffset);
                }
                // The WBS containers start from the offset left by the task drops, and their own
                // task children are handled inside DropChildren.
                dTopOffset = DropChildren(timeTableSheet, ttPinX, project.SummaryTasksSelectedOrdered, includeTasks, maxShapes, rowSpacing, dTopOffset, gridX,
                    masterWBSShapeHeight, masterWBSShapeHeaderHeight, masterTaskShapeHeight);
                timeTableSheet.Document.PurgeUndo();
            }
            catch (Exception exception)
            {
                new ExceptionHandler().HandleException(exception, "PageVm.AddWBSs", false);
            }
            // Outside the try, so the busy flag is cleared whether or not dropping succeeded.
            Page.PageSheet.CellsU["User.IsBusy"].FormulaU = "=0";
        }

        /// <summary>
        /// Recursively places the given summary tasks, in list order, as WBS shapes, together with
        /// their milestones, activities and child summary tasks. Each summary task is one undo
        /// scope. Items on the same Row share a vertical band, and the band advances by the tallest
        /// TotalHeight seen when Row increases. Stops early once the page holds more than maxShapes
        /// shapes. The return value is always the starting offset it was given.
        /// </summary>
        public double DropChildren(Shape parentShape, double ttPinX, List<SummaryTaskVm> summaryTasks, bool includeTasks, int maxShapes, int rowSpacing,
            double parentPinY, double gridX,
            double wbsMasterHeight, double wbsMasterHeaderHeight, double taskMasterHeight)
        {
            // A null or empty list returns the caller's offset unchanged, which ends the recursion
            // at leaf summary tasks.
            if (summaryTasks == null) return parentPinY;
            try
            {
                if (summaryTasks.Count() == 0)
                {
                    return parentPinY;
                }
                ProjectVm project = TimeTableVm.Project;
                Master wbsMaster = DocumentVm.Document.Masters["WBS"];
                Master activityMaster = DocumentVm.Document.Masters["Activity"];
                double topOffset = parentPinY;
                double wbsPinY = topOffset;
                int previousRow = 0;
                double deltaHeight = 0;
                foreach (SummaryTaskVm wbs in summaryTasks)
                {
                    // Each summary task gets its own named undo scope, so Visio's undo list shows
                    // its drop, fill and container changes as one step.
                    int undoScopeId = Globals.ThisAddIn.Application.BeginUndoScope("DropChildren " + wbs.Name);
                    // Summary tasks with no available tasks and no available child summaries get
                    // no shape, and none of their descendants are visited.
                    if (wbs.TasksAvailable.Count() > 0 || wbs.SummaryTasksAvailable.Count > 0)
                    {
                        //-------always drop a shape if no shape assigned (not already in diagram)--------
                        double leftOffset = (int)(wbs.StartDate - project.LowestIncludedDate).TotalDays * gridX + ttPinX;
                        // A new Row moves the band down by the previous row's tallest height. For
                        // example, rows [0,0,1] with heights 2 and 3 put the third item at
                        // topOffset + 3.
                        if (wbs.Row > previousRow)
                        {
                            topOffset = topOffset + deltaHeight;
                            deltaHeight = 0;
                        }
                        Shape wbsShape = null;
                        // An existing shape is reused by its stored name and is not moved or
                        // refilled; only newly dropped shapes get PinY and cell data.
                        if (wbs.ShapeExists)
                        {
                            wbsShape = Page.Shapes[(wbs.ShapeName ?? "")];
                        }
                        else
                        {
                            wbsShape = Page.Drop(wbsMaster, leftOffset, topOffset);
                            wbs.PinY = topOffset;
                            UpdateWBS(wbsShape, wbs, parentShape, wbs.GetTotalHeight(taskMasterHeight, wbsMasterHeaderHeight), gridX);
                        }
                        double childOffset = topOffset;
                        double taskTopOffset = topOffset;
                        // Milestones and activities are dropped inside this WBS only when
                        // includeTasks and project.NoTasks are both true.
                        if (includeTasks && project.NoTasks)
                        {
                            //---drop the milestones-------
                            childOffset = DropTasks(wbsShape, ttPinX, wbs.MilestonesAvailable.OrderBy(t => t.Row).ToList(), maxShapes, rowSpacing, gridX, taskMasterHeight, taskTopOffset);
                        }
                        // The activity start and the child offset are computed even when no tasks
                        // are dropped, so child summary tasks are placed below the rows the tasks
                        // would occupy.
                        if (wbs.MilestonesAvailable.Count > 0)
                            taskTopOffset = taskTopOffset + taskMasterHeight * (wbs.MilestonesAvailable.Max(m => m.Row) + 1);
                        if (includeTasks && project.NoTasks)
                        {
                            //---drop the tasks--------
                            childOffset = DropTasks(wbsShape, ttPinX, wbs.ActivitiesAvailable.OrderBy(t => t.Row).ToList(), maxShapes, rowSpacing, gridX, taskMasterHeight, taskTopOffset);
                        }
                        // With a task height of 0.25 and activity rows 0 to 3, child summary tasks
                        // start 1.0 past taskTopOffset.
                        if (wbs.ActivitiesAvailable.Count > 0)
                            childOffset = taskTopOffset + taskMasterHeight * (wbs.ActivitiesAvailable.Max(m => m.Row) + 1);
                        //---recusively call for the children WBSs---------
                        childOffset = DropChildren(wbsShape, ttPinX, wbs.SummaryTasksAvailable.OrderBy(st => st.Row).ToList(),
                            includeTasks, maxShapes, rowSpacing, childOffset, gridX,
                            wbsMasterHeight, wbsMasterHeaderHeight, taskMasterHeight);
                        // deltaHeight keeps the tallest TotalHeight in the current row, and it is
                        // used when the next row begins.
                        if (wbs.TotalHeight > deltaHeight)
                        {
                            deltaHeight = wbs.TotalHeight;
                        }
                        // wbs.PinY is assigned here only for newly dropped shapes; for reused
                        // shapes it holds whatever value the model already had.
                        topOffset = wbs.PinY;
                        previousRow = wbs.Row;
                    }
                    Globals.ThisAddIn.Application.EndUndoScope(undoScopeId, true);
                    // Checked after each summary task, so the page may go past maxShapes by one
                    // summary task's worth of shapes before stopping.
                    if (maxShapes > 0 && parentShape.ContainingPage.Shapes.Count > maxShapes)
                    {
                        return wbsPinY;
                    }
                }
                parentShape.Document.PurgeUndo();
                // Undo is purged only on normal completion, not on the early return at the shape
                // limit.
                return wbsPinY;
            }
            catch (Exception exception)
            {
                new ExceptionHandler().HandleException(exception, "PageVm.DropChildren", false);
            }
            return parentPinY;
        }

        /// <summary>
        /// Drops one batch of task shapes from the Activity master and fills 18 cells per shape in
        /// a single SetFormulas call. The new shapes are then added to the containers that enclose
        /// them. Tasks whose shape is already on the page are skipped. Returns the offset just past
        /// the last task in list order, or the input offset when nothing is dropped or an error
        /// occurs.
        /// </summary>
        public double DropTasks(Shape parentShape, double ttPinX, List<TaskVm> tasks, int maxShapes, int rowSpacing, double gridX, double taskMasterHeight, double parentPinY)
        {
            // Tasks whose shape is already on this page are not dropped again.
            tasks = tasks.Where(t => !(t.ShapeExists && VisiHelperFunctions.GetShapeByName(Page, t.ShapeName) != null)).ToList();
            if (tasks.Count == 0)
            {
                return parentPinY;
            }
            try
            {
                ProjectVm project = TimeTableVm.Project;
                Master taskMaster = DocumentVm.Document.Masters["Activity"];
                double topOffset = parentPinY;
                //---set the shape data
                Dictionary<string, short> dictTaskPropNames = new Dictionary<string, short>();
                // Maps each Prop row name on the Activity master's first shape to its row index,
                // so UpdateTask can address the cells by index. A master with duplicate row names
                // makes Add throw here.
                short propsSection = (short)VisSectionIndices.visSectionProp;
                for (short i = 0; i < taskMaster.Shapes[1].get_RowCount(propsSection); i++)
                {
                    dictTaskPropNames.Add(taskMaster.Shapes[1].get_CellsSRC(propsSection, i, (short)VisCellIndices.visCustPropsLabel).RowName, i);
                }
                // Must equal the number of cells UpdateTask writes per task (indices 0 to 17),
                // because each task's slots start at shapeIndex * rowCount.
                short rowCount = 18;
                int shapeCount = tasks.Count;
                // DropMany takes one master per shape and an interleaved X,Y list: for two tasks,
                // posts is [x0, y0, x1, y1].
                Array array = Array.CreateInstance(typeof(object), shapeCount);
                Array posts = Array.CreateInstance(typeof(double), 2 * shapeCount);
                int ii = 0;
                foreach (TaskVm task in tasks)
                {
                    // This reaches only tasks flagged as existing whose named shape is no longer
                    // on the page, so they are logged and dropped again.
                    if (task.ShapeExists)
                    {
                        Console.Write(String.Format("{0} [{1}] exists already!", task.Name, task.UID));
                    }
                    // The flag is set before the drop so that ConnectShapes and later passes treat
                    // the task as present.
                    task.ShapeExists = true;
                    array.SetValue(taskMaster, ii);
                    double leftOffset = (int)(task.Start - project.LowestIncludedDate).TotalDays * gridX + ttPinX;
                    // Y grows with the task row. For example, parentPinY 5, row 2 and height 0.25
                    // give 5.5, and topOffset becomes 5.75 if this is the last task.
                    double taskPinY = parentPinY + task.Row * taskMasterHeight;
                    task.PinY = taskPinY;
                    posts.SetValue(leftOffset, (2 * ii));
                    posts.SetValue(taskPinY, (2 * ii) + 1);
                    ii = ii + 1;
                    topOffset = taskPinY + taskMasterHeight;
                }
                // The undo scope wraps the drop, the cell writes and the container changes, so all
                // of them undo together.
                var undoScopeId = Globals.ThisAddIn.Application.BeginUndoScope("DropTasks " + parentShape.Name);
                //drop all the shapes in one command for speed
                Page.DropMany(ref array, ref posts, out Array newShapeIDs);
                // Each cell needs four shorts (shape ID, section, row, cell) and one formula. For
                // example, 10 tasks need 720 shorts and 180 formulas.
                Array SID_SRCStream = Array.CreateInstance(typeof(short), 4 * shapeCount * rowCount);
                Array formulas = Array.CreateInstance(typeof(object), shapeCount * rowCount);
                ii = 0;
                foreach (TaskVm task in tasks)
                {
                    double leftOffset = (int)(task.Start - project.LowestIncludedDate).TotalDays * gridX + ttPinX;
                    short shapeId = (short)Convert.ToInt32(newShapeIDs.GetValue(ii));
                    UpdateTask(shapeId, task, parentShape, leftOffset, ii, rowCount, SID_SRCStream, dictTaskPropNames, formulas, gridX);
                    ii = ii + 1;
                }
                // BlastGuards lets the GUARD-wrapped values overwrite cells that are already
                // guarded. Universal syntax makes the formula text independent of the local
                // language.
                Page.SetFormulas(ref SID_SRCStream, ref formulas, (short)(VisGetSetArgs.visSetBlastGuards | VisGetSetArgs.visSetUniversalSyntax));
                //---now seelct new shapes and then add them to the containers
                Selection selection = Page.CreateSelection(VisSelectionTypes.visSelTypeEmpty, VisSelectMode.visSelModeSkipSuper);
                // The first task decides for the whole batch, so callers pass milestones and
                // activities as separate lists.
                bool milestones = tasks.First().Milestone;
                for (int i = newShapeIDs.GetLowerBound(0); i <= newShapeIDs.GetUpperBound(0); i++)
                {
                    Shape pShape = Page.Shapes.get_ItemFromID((short)newShapeIDs.GetValue(i));
                    selection.Select(pShape, (short)VisSelectArgs.visSelect);
                    if (milestones)
                    {
                        pShape.CellsU["Prop.Milestone"].FormulaForceU = "=GUARD(TRUE)";
                    }
                }
                // Adding as a selection lets Visio place each new shape in whichever containers
                // surround its drop position.
                selection.AddToContainers();
                Globals.ThisAddIn.Application.EndUndoScope(undoScopeId, true); //closes the undos
                if (maxShapes > 0)
                {
                    int allShapeCount = Page.Shapes.Count;
                    return topOffset;
                }
                return topOffset;
            }
            catch (Exception exception)
            {
                new ExceptionHandler().HandleException(exception, "PageVm.DropTasks", false);
            }
            return parentPinY;
        }

        /// <summary>
        /// Draws a Link Line shape for each predecessor link whose both ends have shapes, gluing
        /// its ends to the task shapes through formulas. When maxShapes is set, it is used as the
        /// batch size instead of the link count. Errors on single links are reported with a message
        /// and the loop continues.
        /// </summary>
        public void ConnectShapes(int maxShapes)
        {
            Master linkMaster = Page.Document.Masters["Link Line"];
            ProjectVm project = TimeTableVm.Project;
            try
            {
                Dictionary<string, short> dictLinkPropNames = DocumentVm.AppVm.GetMasterPropDictionary(linkMaster);
                // Links are gathered only from tasks with shapes, and both the predecessor and the
                // successor must have one, so no formula refers to a missing shape name.
                List<TaskVm> tasksToLink = project.Tasks.Where(t => t.ShapeExists && t.PredecessorLinks.Where(p => p.Predecessor.ShapeExists && p.Successor.ShapeExists).Count() > 0).ToList();
                List<PredecessorLink> predecessors = new List<PredecessorLink>();
                foreach (TaskVm task in tasksToLink)
                {
                    foreach (PredecessorLink predecessor in task.PredecessorLinks.Where(p => p.Predecessor.ShapeExists && p.Successor.ShapeExists))
                    {
                        predecessors.Add(predecessor);
                    }
                }

                // With maxShapes 0 this equals the number of qualifying links; with no qualifying
                // links the method returns before dropping anything.
                int shapeCount = maxShapes > 0 ? maxShapes : predecessors.Count();
                short rowCount = 13;
                if (shapeCount == 0)
                {
                    return;
                }
                Array array = Array.CreateInstance(typeof(object), shapeCount);
                Array posts = Array.CreateInstance(typeof(double), 2 * shapeCount);
                int ii = 0;
                foreach (PredecessorLink predecessor in predecessors)
                {
                    try
                    {
                        array.SetValue(linkMaster, ii);
                        // Each link is dropped at a slightly different spot near (1,1). The
                        // positions do not matter, because the end-point formulas written below
                        // move each link onto its tasks.
                        double leftOffset = 1 + (0.001 * ii);
                        double topOffset = 1 + (0.001 * ii);
                        posts.SetValue(leftOffset, (2 * ii));
                        posts.SetValue(topOffset, (2 * ii) + 1);
                        ii = ii + 1;
                        if (ii == shapeCount)
                        {
                            break;
                        }
                    }
                    catch (Exception exception)
                    {
                        new ExceptionHandler().HandleException(exception, "PageVm.ConnectShapes", true);
                    }
                }
                //drop all the shapes in one command - for speed
                Page.DropManyU(ref array, ref posts, out Array newShapeIDs);
                //---now fill the shape data----
                Array SID_SRCStream = Array.CreateInstance(typeof(short), 4 * shapeCount * rowCount);
                // rowCount 13 matches the cells UpdateLink fills per link (offsets 0 to 12). Both
                // loops stop at shapeCount, so the arrays and the new shape IDs stay aligned.
                Array formulas = Array.CreateInstance(typeof(object), shapeCount * rowCount);
                ii = 0;
                foreach (PredecessorLink predecessor in predecessors)
                {
                    try
                    {
                        short shapeId = (short)Convert.ToInt32(newShapeIDs.GetValue(ii));
                        UpdateLink(shapeId, predecessor, ii, rowCount, SID_SRCStream, dictLinkPropNames, formulas);
                        ii = ii + 1;
                        if (ii == shapeCount)
                        {
                            break;
                        }
                    }
                    catch (Exception exception)
                    {
                        new ExceptionHandler().HandleException(exception, "PageVm.ConnectShapes", true);
                    }
                }
                // One call sets every link's data and end points. Guarded cells are overwritten,
                // and universal syntax is used.
                Page.SetFormulas(ref SID_SRCStream, ref formulas, (short)(VisGetSetArgs.visSetBlastGuards | VisGetSetArgs.visSetUniversalSyntax));
            }
            catch (Exception exception)
            {
                new ExceptionHandler().HandleException(exception, "PageVm.ConnectShapes", true);
            }
        }

        /// <summary>
        /// Fills a newly dropped WBS shape with the summary task's data, sets its width and height,
        /// names it, and flags the summary task as having a shape. It then puts the shape into the
        /// parent WBS container unless it is already a member or the parent is the timetable. Warns
        /// and stops when the active page has no timetable.
        /// </summary>
        public void UpdateWBS(Shape wbsShape, SummaryTaskVm wbs, Shape parentShape, double totalHeight, double gridX)
        {
            try
            {
                // The timetable is looked up on the application's active page, so this expects
                // Page to be the active page.
                Selection selection = DocumentVm.Document.Application.ActivePage.CreateSelection(VisSelectionTypes.visSelTypeByMaster, VisSelectMode.visSelModeSkipSuper, DocumentVm.Document.Masters["TimeTable"]);
                if (selection.Count == 0)
                {
                    System.Windows.MessageBox.Show("There is no TimeTable shape in this page", "TimeTable", MessageBoxButton.OK);
                    return;
                }
                Shape timeTableSheet = selection.PrimaryItem;
                // Row names come from this shape's own Prop section, so lookups below throw when a
                // required row such as "OutlineNumber" is missing; the outer catch reports it.
                Dictionary<string, short> dictWbsPropNames = new Dictionary<string, short>();
                short propsSection = (short)VisSectionIndices.visSectionProp;
                for (short i = 0; i < wbsShape.get_RowCount(propsSection); i++)
                {
                    dictWbsPropNames.Add(wbsShape.get_CellsSRC(propsSection, i, (short)VisCellIndices.visCustPropsLabel).RowName, i);
                }
                Array array = wbsShape.MemberOfContainers;
                short rowCount = 1;
                short cellNum = 11;
                Array SID_SRCStream = Array.CreateInstance(typeof(short), 4 * rowCount * cellNum);
                Array formulas = Array.CreateInstance(typeof(object), rowCount * cellNum);
                short valueColumn = (short)VisCellIndices.visCustPropsValue;
                // With rowCount 1 and cellNum 11 the loop body runs only once, with i = 0, filling
                // slots 0 to 10.
                for (short i = 0; i < rowCount * cellNum; i = (short)(i + 1 + cellNum))
                {
                    DocumentVm.AppVm.FillSetFormulaArrays(SID_SRCStream, (short)wbsShape.ID, i, propsSection, dictWbsPropNames.First(pn => pn.Key.Equals("Start")).Value, valueColumn, formulas, "GUARD(" + wbs.LowestIncludedOADate.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")");
                    DocumentVm.AppVm.FillSetFormulaArrays(SID_SRCStream, (short)wbsShape.ID, (short)(i + 1), propsSection, dictWbsPropNames.First(pn => pn.Key.Equals("Finish")).Value, valueColumn, formulas, "GUARD(" + wbs.HighestIncludedOADate.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")");
                    DocumentVm.AppVm.FillSetFormulaArrays(SID_SRCStream, (short)wbsShape.ID, (short)(i + 2), propsSection, dictWbsPropNames.First(pn => pn.Key.Equals("ID")).Value, valueColumn, formulas, String.Format("GUARD({0})", wbs.ID));
                    DocumentVm.AppVm.FillSetFormulaArrays(SID_SRCStream, (short)wbsShape.ID, (short)(i + 3), propsSection, dictWbsPropNames.First(pn => pn.Key.Equals("UID")).Value, valueColumn, formulas, String.Format("GUARD(\"{0}\")", wbs.UID));
                    DocumentVm.AppVm.FillSetFormulaArrays(SID_SRCStream, (short)wbsShape.ID, (short)(i + 4), propsSection, dictWbsPropNames.First(pn => pn.Key.Equals("Name")).Value, valueColumn, formulas, "GUARD(" + new StringToFormulaString().StringToFormulaForString(wbs.Name) + ")");
                    DocumentVm.AppVm.FillSetFormulaArrays(SID_SRCStream, (short)wbsShape.ID, (short)(i + 5), propsSection, dictWbsPropNames.First(pn => pn.Key.Equals("WBS")).Value, valueColumn, formulas, "GUARD(\"" + wbs.WBS + "\")");
                    DocumentVm.AppVm.FillSetFormulaArrays(SID_SRCStream, (short)wbsShape.ID, (short)(i + 6), propsSection, dictWbsPropNames.First(pn => pn.Key.Equals("Summary")).Value, valueColumn, formulas, String.Format("GUARD({0})", wbs.IsSummary));
                    DocumentVm.AppVm.FillSetFormulaArrays(SID_SRCStream, (short)wbsShape.ID, (short)(i + 7), propsSection, dictWbsPropNames.First(pn => pn.Key.Equals("OutlineLevel")).Value, valueColumn, formulas, String.Format("GUARD({0})", wbs.OutlineLevel));
                    DocumentVm.AppVm.FillSetFormulaArrays(SID_SRCStream, (short)wbsShape.ID, (short)(i + 8), propsSection, dictWbsPropNames.First(pn => pn.Key.Equals("OutlineNumber")).Value, valueColumn, formulas, "GUARD(\"" + wbs.OutlineNumber + "\")");
                    // Section 1, row 1, cells 2 and 3 are the shape's Width and Height. Width
                    // spans Duration + 1 grid cells, so a duration of 4 with gridX 0.25 gives
                    // 1.25.
                    DocumentVm.AppVm.FillSetFormulaArrays(SID_SRCStream, (short)wbsShape.ID, (short)(i + 9), 1, 1, 2, formulas, String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}", (wbs.Duration + 1) * gridX));
                    DocumentVm.AppVm.FillSetFormulaArrays(SID_SRCStream, (short)wbsShape.ID, (short)(i + 10), 1, 1, 3, formulas, String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}", totalHeight));
                }
                // Written only after all eleven slots are filled, because SetFormulas needs a
                // complete stream.
                wbsShape.ContainingPage.SetFormulas(ref SID_SRCStream, ref formulas, (short)(VisGetSetArgs.visSetBlastGuards | VisGetSetArgs.visSetUniversalSyntax));
                wbsShape.Name = (wbs.ShapeName ?? "");
                wbs.ShapeExists = true;
                bool added = false;
                // MemberOfContainers holds container shape IDs. Finding the parent among them
                // means the shape is already inside it and must not be added again.
                for (int i = array.GetLowerBound(0); i <= array.GetUpperBound(0); i++)
                {
                    try
                    {
                        Shape s = wbsShape.ContainingPage.Shapes.get_ItemFromID(Convert.ToInt32(array.GetValue(i)));
                        if (parentShape == s)
                        {
                            added = true;
                        }
                    }
                    catch (Exception exception)
                    {
                        new ExceptionHandler().HandleException(exception, "PageVm.UpdateWBS", false);
                    }
                }
                // The timetable is excluded as a parent, so top-level WBS shapes are never made
                // members of it. DoNotExpand keeps the parent container's size as it is.
                if ((!added) && (parentShape != null) && (wbsShape != null) && (parentShape != timeTableSheet))
                {
                    try
                    {
                        parentShape.ContainerProperties.AddMember(wbsShape, VisMemberAddOptions.visMemberAddDoNotExpand);
                    }
                    catch (Exception exception)
                    {
                        new ExceptionHandler().HandleException(exception, "PageVm.UpdateWBS", false);
                    }
                }
            }
            catch (Exception exception)
            {
                new ExceptionHandler().HandleException(exception, "PageVm.UpdateWBS", false);
            }
        }

        /// <summary>
        /// Writes 18 cell assignments for one dropped task into the caller's shared arrays at slots
        /// shapeIndex * rowCount to +17, for a later SetFormulas call. It also names the shape and
        /// adds it to its containers straight away. rowCount must be at least 18, or this task's
        /// slots run into the next task's.
        /// </summary>
        public void UpdateTask(short shapeId, TaskVm task, Shape parentShape, double pinX, int shapeIndex, int rowCount, Array SID_SRCStream, Dictionary<string, short> dictTaskPropNames, Array formulas, double gridX)
        {
            try
            {
                // The shape is looked up on the parent's page by the ID that DropMany returned.
                Shape taskShape = parentShape.ContainingPage.Shapes.get_ItemFromID(shapeId);
                taskShape.Name = task.ShapeName ?? "";
                taskShape.AddToContainers();
                Array array = taskShape.MemberOfContainers;
                short propsSection = (short)VisSectionIndices.visSectionProp;
                //---use the SID_SRC Array method for speed
                short cellNum = (short)VisCellIndices.visCustPropsValue;
                // For example, the third task (index 2) with rowCount 18 starts at slot 36.
                short startIndex = (short)(shapeIndex * rowCount);
                try
                {
                    DocumentVm.AppVm.FillSetFormulaArrays(SID_SRCStream, shapeId, startIndex, propsSection, dictTaskPropNames.First(pn => pn.Key.Equals("Start")).Value, cellNum, formulas, "GUARD(" + task.Start.ToOADate().ToString(System.Globalization.CultureInfo.InvariantCulture) + ")");
                    DocumentVm.AppVm.FillSetFormulaArrays(SID_SRCStream, shapeId, (short)(startIndex + 1), propsSection, dictTaskPropNames.First(pn => pn.Key.Equals("Finish")).Value, cellNum, formulas, "GUARD(" + task.Finish.ToOADate().ToString(System.Globalization.CultureInfo.InvariantCulture) + ")");
                    DocumentVm.AppVm.FillSetFormulaArrays(SID_SRCStream, shapeId, (short)(startIndex + 2), propsSection, dictTaskPropNames.First(pn => pn.Key.Equals("ID")).Value, cellNum, formulas, String.Format("GUARD({0})", task.ID));
                    DocumentVm.AppVm.FillSetFormulaArrays(SID_SRCStream, shapeId, (short)(startIndex + 3), propsSection, dictTaskPropNames.First(pn => pn.Key.Equals("UID")).Value, cellNum, formulas, String.Format("GUARD(\"{0}\")", task.UID));
                    DocumentVm.AppVm.FillSetFormulaArrays(SID_SRCStream, shapeId, (short)(startIndex + 4), propsSection, dictTaskPropNames.First(pn => pn.Key.Equals("Name")).Value, cellNum, formulas, "GUARD(" + new StringToFormulaString().StringToFormulaForString(task.Name) + ")");
                    DocumentVm.AppVm.FillSetFormulaArrays(SID_SRCStream, shapeId, (short)(startIndex + 5), propsSection, dictTaskPropNames.First(pn => pn.Key.Equals("WBS")).Value, cellNum, formulas, "GUARD(\"" + task.WBS + "\")");
                    DocumentVm.AppVm.FillSetFormulaArrays(SID_SRCStream, shapeId, (short)(startIndex + 6), propsSection, dictTaskPropNames.First(pn => pn.Key.Equals("Milestone")).Value, cellNum, formulas, String.Format("GUARD({0})", task.Milestone));
                    // Percent complete is stored as a fraction: 75 becomes 0.75, formatted with
                    // '.' as the decimal separator.
                    DocumentVm.AppVm.FillSetFormulaArrays(SID_SRCStream, shapeId, (short)(startIndex + 7), propsSection, dictTaskPropNames.First(pn => pn.Key.Equals("PercentComplete")).Value, cellNum, formulas, String.Format(System.Globalization.CultureInfo.InvariantCulture, "GUARD({0})", task.PercentComplete / 100.0));
                    DocumentVm.AppVm.FillSetFormulaArrays(SID_SRCStream, shapeId, (short)(startIndex + 8), propsSection, dictTaskPropNames.First(pn => pn.Key.Equals("OutlineLevel")).Value, cellNum, formulas, String.Format("GUARD({0})", task.OutlineLevel));
                    if (task.OutlineNumber != null)
                    {
                        DocumentVm.AppVm.FillSetFormulaArrays(SID_SRCStream, shapeId, (short)(startIndex + 9), propsSection, dictTaskPropNames.First(pn => pn.Key.Equals("OutlineNumber")).Value, cellNum, formulas, "GUARD(\"" + task.OutlineNumber + "\")");
                    }
                    else
                    {
                        DocumentVm.AppVm.FillSetFormulaArrays(SID_SRCStream, shapeId, (short)(startIndex + 9), propsSection, dictTaskPropNames.First(pn => pn.Key.Equals("OutlineNumber")).Value, cellNum, formulas, "GUARD(\"\")");
                    }
                    // Width is Duration + 1 grid cells. Slot 11 sets PinX, section 1 row 1 cell 0,
                    // with an explicit inch unit, so the position does not depend on the page's
                    // unit settings.
                    DocumentVm.AppVm.FillSetFormulaArrays(SID_SRCStream, shapeId, (short)(startIndex + 10), 1, 1, 2, formulas, String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}", (task.Duration + 1) * gridX));
                    DocumentVm.AppVm.FillSetFormulaArrays(SID_SRCStream, shapeId, (short)(startIndex + 11), 1, 1, 0, formulas, String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} in", pinX));
                    // Contact is written without GUARD, so unlike the other values, Visio formulas
                    // may later replace it.
                    DocumentVm.AppVm.FillSetFormulaArrays(SID_SRCStream, shapeId, (short)(startIndex + 12), propsSection, dictTaskPropNames.First(pn => pn.Key.Equals("Contact")).Value, cellNum, formulas, "\"" + task.Contact + "\"");
                    DocumentVm.AppVm.FillSetFormulaArrays(SID_SRCStream, shapeId, (short)(startIndex + 13), propsSection, dictTaskPropNames.First(pn => pn.Key.Equals("FreeSlack")).Value, cellNum, formulas, String.Format("GUARD({0})", task.FreeSlack));
                    DocumentVm.AppVm.FillSetFormulaArrays(SID_SRCStream, shapeId, (short)(startIndex + 14), propsSection, dictTaskPropNames.First(pn => pn.Key.Equals("TotalSlack")).Value, cellNum, formulas, String.Format("GUARD({0})", task.TotalSlack));
                    DocumentVm.AppVm.FillSetFormulaArrays(SID_SRCStream, shapeId, (short)(startIndex + 15), propsSection, dictTaskPropNames.First(pn => pn.Key.Equals("StartSlack")).Value, cellNum, formulas, String.Format("GUARD({0})", task.StartSlack));
                    DocumentVm.AppVm.FillSetFormulaArrays(SID_SRCStream, shapeId, (short)(startIndex + 16), propsSection, dictTaskPropNames.First(pn => pn.Key.Equals("FinishSlack")).Value, cellNum, formulas, String.Format("GUARD({0})", task.FinishSlack));
                    DocumentVm.AppVm.FillSetFormulaArrays(SID_SRCStream, shapeId, (short)(startIndex + 17), propsSection, dictTaskPropNames.First(pn => pn.Key.Equals("NegativeSlack")).Value, cellNum, formulas, String.Format("GUARD({0})", task.NegativeSlack));
                }
                catch (Exception exception)
                {
                    new ExceptionHandler().HandleException(exception, "PageVm.UpdateTask", false);
                }
            }
            catch (Exception exception)
            {
                new ExceptionHandler().HandleException(exception, "PageVm.UpdateTask", false);
            }
        }

        /// <summary>
        /// Writes 13 cell assignments for one link shape into the shared arrays at slots shapeIndex
        /// * rowCount to +12. These are seven Prop values, the begin and end point formulas glued
        /// to connection points on the two task shapes, and two trigger cells. The shape is renamed
        /// at once to LINK_&lt;predecessor UID&gt;-&gt;&lt;successor UID&gt;.
        /// </summary>
        public void UpdateLink(short linkShapeId, PredecessorLink predecessorLink, int shapeIndex, int rowCount, Array SID_SRCStream, Dictionary<string, short> dictLinkPropNames, Array formulas)
        {
            try
            {
                // The name is set immediately, unlike the cell values, which wait for the caller's
                // SetFormulas call.
                Page.Shapes.get_ItemFromID(linkShapeId).Name = string.Format("LINK_{0}->{1}", predecessorLink.Predecessor.UID, predecessorLink.Successor.UID);
                string predecessorShapeName = (predecessorLink.Predecessor.ShapeName ?? "");
                string successorShapeName = (predecessorLink.Successor.ShapeName ?? "");
                short propsSection = (short)VisSectionIndices.visSectionProp;
                short cellNum = (short)VisCellIndices.visCustPropsValue;
                short startIndex = (short)(shapeIndex * rowCount);
                DocumentVm.AppVm.FillSetFormulaArrays(SID_SRCStream, linkShapeId, startIndex, propsSection, dictLinkPropNames.First(pn => pn.Key.Equals("PredecessorUID")).Value, cellNum, formulas, string.Format("GUARD(\"{0}\")", predecessorLink.PredecessorUID));
                DocumentVm.AppVm.FillSetFormulaArrays(SID_SRCStream, linkShapeId, startIndex + 1, propsSection, dictLinkPropNames.First(pn => pn.Key.Equals("LinkType")).Value, cellNum, formulas, string.Format("GUARD(INDEX({0},Prop.LinkType.Format))", predecessorLink.Type));
                DocumentVm.AppVm.FillSetFormulaArrays(SID_SRCStream, linkShapeId, startIndex + 2, propsSection, dictLinkPropNames.First(pn => pn.Key.Equals("LinkLag")).Value, cellNum, formulas, "GUARD(" + predecessorLink.LinkLag + ")");
                DocumentVm.AppVm.FillSetFormulaArrays(SID_SRCStream, linkShapeId, startIndex + 3, propsSection, dictLinkPropNames.First(pn => pn.Key.Equals("SucessorUID")).Value, cellNum, formulas, string.Format("GUARD(\"{0}\")", predecessorLink.Successor.UID));
                DocumentVm.AppVm.FillSetFormulaArrays(SID_SRCStream, linkShapeId, startIndex + 4, propsSection, dictLinkPropNames.First(pn => pn.Key.Equals("Predecessor")).Value, cellNum, formulas, "GUARD(\"" + predecessorLink.Predecessor.ShapeName + "\")");
                DocumentVm.AppVm.FillSetFormulaArrays(SID_SRCStream, linkShapeId, startIndex + 5, propsSection, dictLinkPropNames.First(pn => pn.Key.Equals("Sucessor")).Value, cellNum, formulas, "GUARD(\"" + predecessorLink.Successor.ShapeName + "\")");
                DocumentVm.AppVm.FillSetFormulaArrays(SID_SRCStream, linkShapeId, startIndex + 6, propsSection, dictLinkPropNames.First(pn => pn.Key.Equals("Link")).Value, cellNum, formulas, String.Format("GUARD(\"{0}->{1}\")", predecessorLink.Predecessor.UID, predecessorLink.Successor.UID));
                //---set the link ends----
                string predecessorConnectPoint = "";
                string successorConnectPoint = "";
                // Chooses the connection points from the link type. Types outside these four cases
                // leave both names empty, and the end formulas then refer to "Shape!.X", which
                // Visio cannot evaluate.
                switch ((PredecessorLink.Part)predecessorLink.Type)
                {
                    case PredecessorLink.Part.RIGHT_TO_RIGHT:
                        predecessorConnectPoint = "Connections.RT";
                        successorConnectPoint = "Connections.RB";
                        break;
                    case PredecessorLink.Part.RIGHT_TO_LEFT:
                        predecessorConnectPoint = "Connections.RT";
                        successorConnectPoint = "Connections.LT";
                        break;
                    case PredecessorLink.Part.LEFT_TO_RIGHT:
                        predecessorConnectPoint = "Connections.LB";
                        successorConnectPoint = "Connections.RB";
                        break;
                    case PredecessorLink.Part.LEFT_TO_LEFT:
                        predecessorConnectPoint = "Connections.LB";
                        successorConnectPoint = "Connections.LT";
                        break;
                }
                // Section 1 row 4 cells 0 to 3 are the begin X/Y and end X/Y of a 1-D shape.
                // PAR(PNT(...)) glues each end to the named connection point, and both coordinates
                // of one end use the same point formula.
                DocumentVm.AppVm.FillSetFormulaArrays(SID_SRCStream, linkShapeId, startIndex + 7, 1, 4, 0, formulas, "PAR(PNT(" + predecessorShapeName + "!" + predecessorConnectPoint + ".X," + predecessorShapeName + "!" + predecessorConnectPoint + ".Y))");
                DocumentVm.AppVm.FillSetFormulaArrays(SID_SRCStream, linkShapeId, startIndex + 8, 1, 4, 1, formulas, "PAR(PNT(" + predecessorShapeName + "!" + predecessorConnectPoint + ".X," + predecessorShapeName + "!" + predecessorConnectPoint + ".Y))");
                DocumentVm.AppVm.FillSetFormulaArrays(SID_SRCStream, linkShapeId, startIndex + 9, 1, 4, 2, formulas, "PAR(PNT(" + successorShapeName + "!" + successorConnectPoint + ".X," + successorShapeName + "!" + successorConnectPoint + ".Y))");
                DocumentVm.AppVm.FillSetFormulaArrays(SID_SRCStream, linkShapeId, startIndex + 10, 1, 4, 3, formulas, "PAR(PNT(" + successorShapeName + "!" + successorConnectPoint + ".X," + successorShapeName + "!" + successorConnectPoint + ".Y))");
                // _XFTRIGGER on each end shape's EventXFMod makes these cells re-evaluate when
                // either task shape is moved or resized.
                DocumentVm.AppVm.FillSetFormulaArrays(SID_SRCStream, linkShapeId, startIndex + 11, 1, 17, 11, formulas, "_XFTRIGGER(" + predecessorShapeName + "!EventXFMod)");
                DocumentVm.AppVm.FillSetFormulaArrays(SID_SRCStream, linkShapeId, startIndex + 12, 1, 17, 12, formulas, "_XFTRIGGER(" + successorShapeName + "!EventXFMod)");
            }
            catch (Exception exception)
            {
                new ExceptionHandler().HandleException(exception, "PageVm.UpdateLink", false);
            }
        }

        /// <summary>
        /// Pushes TimeTableVm's settings into the timetable shape. Returns null when the shape or
        /// TimeTableVm is null, otherwise the same shape, even when the settings write fails.
        /// </summary>
        public Shape UpdateTimeTable(Shape tt)
        {
            if (tt == null) return null;
            double maxTimeTableHeight = tt.CellsU["Height"].ResultIU;
            try
            {
                if (TimeTableVm == null) return null;
                TimeTableVm.SetShapeSettings();
            }
            catch (Exception exception)
            {
                new ExceptionHandler().HandleException(exception, "UpdateTimeTable", false);
            }
            return tt;
        }

        /// <summary>
        /// Counts this page's shapes that are instances of the named document master. An unknown
        /// master name throws to the caller.
        /// </summary>
        public int GetShapeCount(string masterName)
        {
            return Page.CreateSelection(VisSelectionTypes.visSelTypeByMaster, 0, DocumentVm.Document.Masters[masterName]).Count;
        }

        /// <summary>
        /// Creates a copy of the subshape shapeName inside parentShape, named shapeName + idx, with
        /// Prop.PeriodIdx set through INDEX to entry idx of that property's list. Nothing happens
        /// when a child with that name already exists. For example, shapeName "Band" and idx "3"
        /// give "Band3" with INDEX(3,Prop.PeriodIdx.Format). Errors are reported and then rethrown.
        /// </summary>
        public void DuplicateShape(Shape parentShape, string shapeName, string idx)
        {
            string field = "Prop.PeriodIdx";
            try
            {
                foreach (Shape s in parentShape.Shapes)
                {
                    if (s.Name.Equals(shapeName + idx)) return;
                }
                Shape shape = parentShape.Shapes[shapeName].Duplicate();
                shape.CellsU[field].FormulaForceU = "=INDEX(" + idx + "," + field + ".Format)";
                shape.Name = shapeName + idx;
            }
            catch (Exception exception)
            {
                new ExceptionHandler().HandleException(exception, "PageVm.DuplicateShape", false);
                // Unlike most methods here, the exception is passed back to the caller after being
                // reported.
                throw;
            }
        }

        public void WBSBand()
        {
        }

        /// <summary>
        /// For each selected shape from the WBS master, clears User.msvSDContainerNoRibbon and
        /// disbands the container, which frees its members. A shape without that user cell throws
        /// and stops the rest of the loop.
        /// </summary>
        public void WBSDisband()
        {
            try
            {
                foreach (Shape shape in Page.Application.ActiveWindow.Selection)
                {
                    if (shape.Master != null && shape.Master.Name.Equals("WBS"))
                    {
                        shape.CellsU["User.msvSDContainerNoRibbon"].FormulaForceU = "=FALSE";
                        shape.ContainerProperties.Disband();
                    }
                }
            }
            catch (Exception exception)
            {
                new ExceptionHandler().HandleException(exception, "PageVm.WBSDisband", false);
            }
        }

        public void WBSLock()
        {
            try
            {
                foreach (Shape shape in Page.Application.ActiveWindow.Selection)
                {
                    if (shape.Master != null && shape.Master.Name.Equals("WBS"))
                    {
                    }
                }
            }
            catch (Exception exception)
            {
                new ExceptionHandler().HandleException(exception, "PageVm.WBSLock", false);
            }
        }

        public void WBSAdd()
        {
            try
            {
                foreach (Shape shape in Page.Application.ActiveWindow.Selection)
                {
                    if (shape.Master != null && shape.Master.Name.Equals("WBS"))
                    {
                    }
                }
            }
            catch (Exception exception)
            {
                new ExceptionHandler().HandleException(exception, "PageVm.WBSAdd", false);
            }
        }

        /// <summary>
        /// For each selected Activity or Task shape whose text is not a field, replaces the text
        /// with a custom field showing Prop.Text. Text that is already a field is left as it is.
        /// </summary>
        public void ResetText()
        {
            try
            {
                foreach (Shape shape in Page.Application.ActiveWindow.Selection)
                {
                    if (shape.Master != null && (shape.Master.Name.Equals("Activity") || shape.Master.Name.Equals("Task")))
                    {
                        if (shape.Characters.IsField == 0)
                        {
                            shape.Characters.Delete();
                            shape.Characters.AddCustomField("Prop.Text", 0);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                new ExceptionHandler().HandleException(exception, "PageVm.WBSDisband", false);
            }
        }

        public void SelectLegend()
        {
            try
            {
                foreach (Shape shape in Page.Application.ActiveWindow.Selection)
                {
                    if (shape.Master != null && shape.Master.Name.Equals("Activity"))
                    {
                    }
                }
            }
            catch (Exception exception)
            {
                new ExceptionHandler().HandleException(exception, "PageVm.SelectLegend", false);
            }
        }

        /// <summary>
        /// Connects this page's timetable shape to a TimeTableVm, creating one from the document's
        /// project if needed. It then loads the shape's settings into it and refreshes the project.
        /// Shapes without Prop.HeaderUnits are ignored. Warns when the page has no timetable.
        /// </summary>
        public void SetTimeTable()
        {
            try
            {
                Selection timeTableSelection = Page.CreateSelection(VisSelectionTypes.visSelTypeByMaster, VisSelectMode.visSelModeSkipSuper, Page.Document.Masters["TimeTable"]);
                if (timeTableSelection.Count == 0)
                {
                    System.Windows.MessageBox.Show("There is no TimeTable shape in this page", "TimeTable", MessageBoxButton.OK);
                    return;
                }
                Shape timeTableShape = timeTableSelection.PrimaryItem;
                if (timeTableShape.CellExistsU["Prop.HeaderUnits", (short)VisExistsFlags.visExistsAnywhere] == 0)
                {
                    return;
                }
                // An existing TimeTableVm is kept, so a project already attached to it is not
                // replaced by DocumentVm.Project.
                if (TimeTableVm == null)
                {
                    TimeTableVm = new TimeTableVm(DocumentVm.Project);
                }
                if (TimeTableVm.Project != null)
                {
                    TimeTableVm.IncludedSummaryTasks = TimeTableVm.Project.GetIncludedSummaryTasks();
                }
                // The back references and flags are set before GetShapeSettings, so the view model
                // already knows its page and shape when it reads the settings.
                TimeTableVm.InDocument = true;
                TimeTableVm.InPage = true;
                TimeTableVm.PageVm = this;
                TimeTableVm.Shape = timeTableShape;
                TimeTableVm.GetShapeSettings();
                if (TimeTableVm.Project != null)
                {
                    TimeTableVm.Project.Refresh(true);
                }
            }
            catch (Exception exception)
            {
                new ExceptionHandler().HandleException(exception, "PageVm.SetTimeTable", true);
            }
        }

        /// <summary>
        /// Reloads the legend from the page sheet before returning it, so the result reflects the
        /// stored cells rather than in-memory edits.
        /// </summary>
        public LegendVm GetLegend()
        {
            GetLegendSettings();
            return LegendVm;
        }

        /// <summary>
        /// Runs on a worker thread with the argument array from ExecuteCommandDiagramProject: [0]
        /// is the project and [1] the page. It only makes sure the page has a timetable, dropping
        /// one at (0,0) if none is found, and reports success through e.Result.
        /// </summary>
        private void _worker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                // The cast and the index order must match the array built in
                // ExecuteCommandDiagramProject.
                object[] backgroundData = (object[])e.Argument;
                ProjectVm background_project = (ProjectVm)backgroundData.GetValue(0);
                Page page = (Page)backgroundData.GetValue(1);
                Application visioApp = page.Application;
                Window window = visioApp.ActiveWindow;
                Selection timeTableSelection = page.CreateSelection(VisSelectionTypes.visSelTypeByMaster, 0, page.Document.Masters["TimeTable"]);
                Shape tt = null;
                if (timeTableSelection.Count == 0)
                {
                    tt = page.Drop(page.Document.Masters["TimeTable"], 0, 0);
                }
                else
                {
                    tt = timeTableSelection.PrimaryItem;
                }
                e.Result = true;
            }
            catch (Exception exception)
            {
                new ExceptionHandler().HandleException(exception, "PageVm.worker_DoWork", false);
                e.Result = false;
            }
        }

        private void _worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {

        }

        /// <summary>
        /// Runs on the thread that started the worker. A cancellation or exception is written to
        /// the console, and a false result shows a message box. IsBusy is set to false on every
        /// path.
        /// </summary>
        private void _worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                if (e.Cancelled)
                {
                    Console.WriteLine("Operation cancelled");
                }
                else if (e.Error != null)
                {
                    Console.WriteLine("Error in process : " + e.Error);
                }
                else if (!(bool)e.Result)
                {
                    System.Windows.MessageBox.Show("Unable to load file", "Load Error");
                }
                else
                {
                    // Success clears IsBusy and returns directly; the other branches fall through
                    // to the same reset below.
                    IsBusy = false;
                    return;
                }
            }
            catch (Exception exception)
            {
                new ExceptionHandler().HandleException(exception, "PageVm.worker_RunWorkerCompleted", false);
            }

            IsBusy = false;
        }

        /// <summary>
        /// Copies a progress event into the bindable progress properties. UserState must be
        /// non-null, because ToString is called on it.
        /// </summary>
        private void ProgressChanged(Object sender, ProgressChangedEventArgs e)
        {
            CurrentProgress = e.ProgressPercentage;
            CurrentMessage = e.UserState.ToString();
        }

        private void Page_BeforeSelectionDeleteEventHandler(Selection sel)
        {
            return;
        }

        private void Page_PageChangedEventHandler(Page page)
        {
            return;
        }

        private void Page_ShapeAddedEventHandler(Shape shape)
        {
            return;
        }

        /// <summary>
        /// Returns at once for a null cell. Otherwise it only reads the cell's section, so any
        /// error from that read is reported with a message.
        /// </summary>
        private void Page_FormulaChangedEventHandler(Cell cell)
        {
            try
            {
                if (cell == null) return;
                Section sec = cell.Section;
            }
            catch (Exception exception)
            {
                new ExceptionHandler().HandleException(exception, "PageVm.Page_FormulaChangedEventHandler", true);
            }
            return;
        }

        /// <summary>
        /// Backing field for the DiagramProject command's CanExecute predicate; the command was
        /// created in Initialize.
        /// </summary>
        private bool _canExecuteCommandDiagramProject = true;
        public bool CanExecuteCommandDiagramProject
        {
            get { return _canExecuteCommandDiagramProject; }
            set
            {
                if (_canExecuteCommandDiagramProject == value)
                {
                    return;
                }

                _canExecuteCommandDiagramProject = value;

                // Update bindings, no broadcast
                RaisePropertyChanged();
            }
        }

        [Browsable(false)]
        public RelayCommand CommandDiagramProject { get; private set; }
        /// <summary>
        /// Starts the background worker with the project, or null, and the page. RunWorkerAsync
        /// throws if the worker is still running, and a null _worker, left when Initialize skipped
        /// setup, also throws; both cases are reported with a message instead of propagating.
        /// </summary>
        private void ExecuteCommandDiagramProject()
        {
            try
            {
                _worker.RunWorkerAsync(new object[] { TimeTableVm?.Project, Page });
            }
            catch (Exception exception)
            {
                new ExceptionHandler().HandleException(exception, "PageVm.ExecuteCommandDiagramProject", true);
            }
            return;
        }
    }
}
