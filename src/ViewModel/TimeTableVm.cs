/*
 * Keeps the settings of a timetable drawing on a Visio page as bindable properties and moves them
 * between this view model, a ProjectVm and the cells of the timetable shape. The date range,
 * timescale index and unit system feed UpdatePageWidth, which derives the scales, the day and week
 * counts and the page width. Assigning a PageVm while no shape is held finds the timetable shape
 * and marks summary tasks that already have WBS shapes. GetShapeSettings reads the shape's cells
 * into the properties, and SetShapeSettings writes changed values back while a page busy flag is
 * raised.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using GalaSoft.MvvmLight;
using AldeVio.Properties;
using AldeVio.Util;
using Visio = Microsoft.Office.Interop.Visio;

namespace AldeVio.ViewModel
{
    /// <summary>
    /// Extends MvvmLight's ViewModelBase, so RaisePropertyChanged notifies bindings. The
    /// DisplayName, Description, Category and Browsable attributes are System.ComponentModel
    /// metadata read by tools such as a property grid, where Browsable(false) hides a member.
    /// </summary>
    public class TimeTableVm : ViewModelBase
    {
        /// <summary>
        /// Timescale indices held in the int TimeScale. Day values use the calendar span (the
        /// PlusWe names) or the weekday count, and Week values use rounded-up weeks, each at a
        /// factor of 1, 0.75, 0.5 or 0.25. UpdatePageWidth holds the mapping, and SetShapeSettings
        /// shows the page grid only for values below WeekInch.
        /// </summary>
        public enum EnumTimeScale
        {
            DayInchPlusWe = 0,
            DayInch = 1,
            DayThreeQtrInchPlusWe = 2,
            DayThreeQtrInch = 3,
            DayHalfInchPlusWe = 4,
            DayHalfInch = 5,
            DayQtrInchPlusWe = 6,
            DayQtrInch = 7,
            WeekInch = 8,
            WeekThreeQtrInch = 9,
            WeekHalfInch = 10,
            WeekQtrInch = 11
        }

        /// <summary>
        /// Values stored as the int TimeScaleLocation. Each value has one matching boolean
        /// property, and the setters keep the two in step.
        /// </summary>
        public enum EnumTimeScaleVisibility
        {
            Top = 0,
            Bottom = 1,
            Both = 2
        }

        #region Private Properties

        /// <summary>
        /// Period lists for US and metric units, filled from the application settings in
        /// Initialize. TimescalePeriods hands out one of them depending on IsMetric.
        /// </summary>
        private ObservableCollection<string> _TimescalePeriodsU;
        private ObservableCollection<string> _TimescalePeriodsM;
        private DateTime _Start;
        private DateTime _Finish;
        private DateTime _SelectedStart;
        private DateTime _SelectedFinish;
        private bool _AutomateDatePeriod;
        private bool _canChangeAutomateDatePeriod;
        private DateTime _WeekNumbersStart;
        private bool _ShowWeekNumbers;
        private bool _ResetWeekNumbersAnnually;
        private bool _canChangeResetWeekNumbersAnnually;
        /// <summary>
        /// Holds an EnumTimeScaleVisibility value as an int, and the three flags below mirror it.
        /// _TimeScaleVisibility is separate and isn't touched by that syncing.
        /// </summary>
        private int _TimeScaleLocation;
        private bool _TimeScaleLocationTop;
        private bool _TimeScaleLocationBottom;
        private bool _TimeScaleLocationBoth;
        /// <summary>
        /// Index into EnumTimeScale, read by UpdatePageWidth to pick the span and factor.
        /// </summary>
        private int _TimeScale;
        private EnumTimeScaleVisibility _TimeScaleVisibility;

        private DateTime _ImportedOn;
        private DateTime _DataDate;
        private bool _ShowDataDate;
        private bool _ShowCritical;
        private bool _ShowProgress;
        private bool _ResizePageToFit;
        private bool _IncludeLinks;
        private int _SlackThreshold;
        /// <summary>
        /// Timetable shape whose cells GetShapeSettings and SetShapeSettings read and write. The
        /// PageVm setter fills it when it is still null.
        /// </summary>
        private Visio.Shape _Shape ;
        /// <summary>
        /// Semicolon-separated summary task UIDs, parsed in SetIncludedSummaryTasks and stored in
        /// the shape as a string formula.
        /// </summary>
        private string _IncludedSummaryTasks;
        /// <summary>
        /// InDocument gates SetIncludedSummaryTasks, and InPage gates the full read in
        /// GetShapeSettings. Nothing in this class sets either one.
        /// </summary>
        private bool _InDocument;
        private bool _InPage ;

        /// <summary>
        /// Project receives the selected dates and supplies the summary tasks. PageVm holds the
        /// Visio page that is searched for shapes.
        /// </summary>
        private ProjectVm _Project;
        private PageVm _PageVm;

        /// <summary>
        /// Unit system and the scales UpdatePageWidth derives from it, plus the page margins copied
        /// from the page sheet.
        /// </summary>
        private bool _IsMetric;
        private double _PageWidth;
        private double _PageLeftMargin;
        private double _PageRightMargin;
        private double _PageBottomMargin;
        private double _PageTopMargin;
        private double _PageScale;
        private double _DrawingScale;
        private double _PrintScale;


        #endregion

        #region Public Properties

        [DisplayName("Timescale Periods")]
        [Description("Timescale Periods")]
        [Category("Collections")]
        [Browsable(true)]
        public ObservableCollection<string> TimescalePeriods
        {
            // Chooses the list by IsMetric on every read, so it follows the unit system. The
            // setter stores nothing and only raises the notification, so bindings re-read the
            // getter.
            get { return (IsMetric) ? _TimescalePeriodsM : _TimescalePeriodsU; }
            set
            {
                RaisePropertyChanged("TimescalePeriods");
            }
        }

        [DisplayName("Timescale Periods US Units")]
        [Description("Timescale Periods US Units")]
        [Category("Collections")]
        [Browsable(true)]
        public ObservableCollection<string> TimescalePeriodsU
        {
            get { return _TimescalePeriodsU; }
            set
            {
                if (value == _TimescalePeriodsU) return;
                _TimescalePeriodsU = value;
                RaisePropertyChanged("TimescalePeriodsU");
            }
        }

        [DisplayName("Timescale Periods Metric")]
        [Description("Timescale Periods Metric")]
        [Category("Collections")]
        [Browsable(true)]
        public ObservableCollection<string> TimescalePeriodsM
        {
            get { return _TimescalePeriodsM; }
            set
            {
                if (value == _TimescalePeriodsM) return;
                _TimescalePeriodsM = value;
                RaisePropertyChanged("TimescalePeriodsM");
            }
        }

        [DisplayName("Start")]
        [Description("Start")]
        [Category("Properties")]
        [Browsable(true)]
        public DateTime Start
        {
            get { return _Start; }
            set
            {
                // Each date change recomputes Duration, Workdays, Weeks and the page width through
                // UpdatePageWidth. An equal value returns early and skips that work.
                if (value == _Start) return;
                _Start = value;
                RaisePropertyChanged("Start");
                UpdatePageWidth();
            }
        }

        [DisplayName("Finish")]
        [Description("Finish")]
        [Category("Properties")]
        [Browsable(true)]
        public DateTime Finish
        {
            get { return _Finish; }
            set
            {
                if (value == _Finish) return;
                _Finish = value;
                RaisePropertyChanged("Finish");
                UpdatePageWidth();
            }
        }

        /// <summary>
        /// Starts as true. These CanChange flags are bindable switches only; none of the setters in
        /// this class consult them.
        /// </summary>
        private bool _canChangeSelectedStart = true;
        [DisplayName("Selected Start")]
        [Description("Selected Start")]
        [Category("Properties")]
        [Browsable(true)]
        public DateTime SelectedStart
        {
            get { return _SelectedStart; }
            set
            {
                if (value == _SelectedStart) return;
                _SelectedStart = value;
                RaisePropertyChanged("SelectedStart");
                // The new start goes into the Project only once both a PageVm and a Project are
                // set. During construction PageVm is still null, so the Project is left alone. The
                // inner check skips the assignment when the Project already holds the same date.
                if (_PageVm != null && Project != null)
                    if (Project.LowestSelectedDate != _SelectedStart)
                        Project.LowestSelectedDate = _SelectedStart;
            }
        }

        [Browsable(false)]
        public bool CanChangeSelectedStart
        {
            get { return _canChangeSelectedStart; }
            set
            {
                if (_canChangeSelectedStart == value) return;
                _canChangeSelectedStart = value;
                RaisePropertyChanged("CanChangeSelectedStart");
            }
        }

        private bool _canChangeSelectedFinish = true;
        [DisplayName("Selected Finish")]
        [Description("Selected Finish")]
        [Category("Properties")]
        [Browsable(true)]
        public DateTime SelectedFinish
        {
            get { return _SelectedFinish; }
            set
            {
                if (value == _SelectedFinish) return;
                _SelectedFinish = value;
                RaisePropertyChanged("SelectedFinish");
                // Uses the same gate as SelectedStart, but HighestSelectedDate is assigned without
                // comparing first.
                if (_PageVm != null && Project != null)
                    Project.HighestSelectedDate = _SelectedFinish;

            }
        }

        [Browsable(false)]
        public bool CanChangeSelectedFinish
        {
            get { return _canChangeSelectedFinish; }
            set
            {
                if (_canChangeSelectedFinish == value) return;
                _canChangeSelectedFinish = value;
                RaisePropertyChanged("CanChangeSelectedFinish");
            }
        }

        public bool AutomateDatePeriod
        {
            get { return _AutomateDatePeriod; }
            set
            {
                if (value == _AutomateDatePeriod) return;
                _AutomateDatePeriod = value;
                RaisePropertyChanged("AutomateDatePeriod");
            }
        }

        [Browsable(false)]
        public bool CanChangeAutomateDatePeriod
        {
            get { return _canChangeAutomateDatePeriod; }
            set
            {
                if (_canChangeAutomateDatePeriod == value) return;
                _canChangeAutomateDatePeriod = value;
                RaisePropertyChanged("CanChangeAutomateDatePeriod");
            }
        }

        [DisplayName("Week Numbers Start")]
        [Description("Week Numbers Start")]
        [Category("Properties")]
        [Browsable(true)]
        public DateTime WeekNumbersStart
        {
            get { return _WeekNumbersStart; }
            set
            {
                if (value == _WeekNumbersStart) return;
                _WeekNumbersStart = value;
                RaisePropertyChanged("WeekNumbersStart");
            }
        }

        [DisplayName("Show Week Numbers")]
        [Description("Show Week Numbers")]
        [Category("Properties")]
        [Browsable(true)]
        public bool ShowWeekNumbers
        {
            get { return _ShowWeekNumbers; }
            set
            {
                if (value == _ShowWeekNumbers) return;
                _ShowWeekNumbers = value;
                RaisePropertyChanged("ShowWeekNumbers");
            }
        }

        [DisplayName("Reset Week Numbers Annually")]
        [Description("Reset Week Numbers Annually")]
        [Category("Properties")]
        [Browsable(true)]
        public bool ResetWeekNumbersAnnually
        {
            get { return _ResetWeekNumbersAnnually; }
            set
            {
                if (value == _ResetWeekNumbersAnnually) return;
                _ResetWeekNumbersAnnually = value;
                RaisePropertyChanged("ResetWeekNumbersAnnually");
            }
        }

        [Browsable(false)]
        public bool CanChangeResetWeekNumbersAnnually
        {
            get { return _canChangeResetWeekNumbersAnnually; }
            set
            {
                if (_canChangeResetWeekNumbersAnnually == value) return;
                _canChangeResetWeekNumbersAnnually = value;
                RaisePropertyChanged("CanChangeResetWeekNumbersAnnually");
            }
        }

        [DisplayName("Time Scale Location")]
        [Description("Time Scale Location")]
        [Category("Properties")]
        [Browsable(true)]
        public int TimeScaleLocation
        {
            get { return _TimeScaleLocation; }
            set
            {
                if (value == _TimeScaleLocation) return;
                _TimeScaleLocation = value;
                RaisePropertyChanged("TimeScaleLocation");

                // The field is stored before the flags are touched. When a flag setter below calls
                // back into TimeScaleLocation, it finds the same value and returns at once. For
                // example, setting 0 turns Top on and Bottom and Both off. A value outside 0 to 2
                // matches no case and leaves the flags as they were.
                switch ((EnumTimeScaleVisibility)_TimeScaleLocation)
                {
                    case EnumTimeScaleVisibility.Top:
                        if (!TimeScaleLocationTop)
                            TimeScaleLocationTop = true;
                        if (TimeScaleLocationBottom)
                            TimeScaleLocationBottom = false;
                        if (TimeScaleLocationBoth)
                            TimeScaleLocationBoth = false;

                        break;
                    case EnumTimeScaleVisibility.Bottom:
                        if (TimeScaleLocationTop)
                            TimeScaleLocationTop = false;
                        if (!TimeScaleLocationBottom)
                            TimeScaleLocationBottom = true;
                        if (TimeScaleLocationBoth)
                            TimeScaleLocationBoth = false;
                        break;
                    case EnumTimeScaleVisibility.Both:
                        if (TimeScaleLocationTop)
                            TimeScaleLocationTop = false;
                        if (TimeScaleLocationBottom)
                            TimeScaleLocationBottom = false;
                        if (!TimeScaleLocationBoth)
                            TimeScaleLocationBoth = true;
                        break;
                }
            }
        }

        [DisplayName("Time Scale Location Top")]
        [Description("Time Scale Location Top")]
        [Category("Properties")]
        [Browsable(true)]
        public bool TimeScaleLocationTop
        {
            get { return _TimeScaleLocationTop; }
            set
            {
                if (value == _TimeScaleLocationTop) return;
                _TimeScaleLocationTop = value;
                RaisePropertyChanged("TimeScaleLocationTop");
                // Only turning a flag on drives TimeScaleLocation, which then clears the other two
                // flags. Turning a flag off changes nothing else, so all three can end up false.
                if ((_TimeScaleLocationTop) && (TimeScaleLocation != Convert.ToInt32(EnumTimeScaleVisibility.Top)))
                    TimeScaleLocation = Convert.ToInt32(EnumTimeScaleVisibility.Top);
            }
        }

        [DisplayName("Time Scale Location Bottom")]
        [Description("Time Scale Location Bottom")]
        [Category("Properties")]
        [Browsable(true)]
        public bool TimeScaleLocationBottom
        {
            get { return _TimeScaleLocationBottom; }
            set
            {
                if (value == _TimeScaleLocationBottom) return;
                _TimeScaleLocationBottom = value;
                RaisePropertyChanged("TimeScaleLocationBottom");
                if ((_TimeScaleLocationBottom) && (TimeScaleLocation != Convert.ToInt32(EnumTimeScaleVisibility.Bottom)))
                    TimeScaleLocation = Convert.ToInt32(EnumTimeScaleVisibility.Bottom);
            }
        }

        [DisplayName("Time Scale Location Both")]
        [Description("Time Scale Location Both")]
        [Category("Properties")]
        [Browsable(true)]
        public bool TimeScaleLocationBoth
        {
            get { return _TimeScaleLocationBoth; }
            set
            {
                if (value == _TimeScaleLocationBoth) return;
                _TimeScaleLocationBoth = value;
                RaisePropertyChanged("TimeScaleLocationBoth");
                if ((_TimeScaleLocationBoth) && (TimeScaleLocation != Convert.ToInt32(EnumTimeScaleVisibility.Both)))
                    TimeScaleLocation = Convert.ToInt32(EnumTimeScaleVisibility.Both);
            }
        }

        [DisplayName("Time Scale")]
        [Description("Time Scale")]
        [Category("Properties")]
        [Browsable(true)]
        public int TimeScale
        {
            get { return _TimeScale; }
            set
            {
                if (value == _TimeScale) return;
                _TimeScale = value;
                RaisePropertyChanged("TimeScale");
                // A new index changes the span and factor, so the page width is recomputed.
                UpdatePageWidth();
            }
        }

        [DisplayName("Time Scale Visibilit")]
        [Description("Time Scale Visibilit")]
        [Category("Properties")]
        [Browsable(true)]
        public EnumTimeScaleVisibility TimeScaleVisibility
        {
            get { return _TimeScaleVisibility; }
            set
            {
                if (value == _TimeScaleVisibility) return;
                _TimeScaleVisibility = value;
                RaisePropertyChanged("TimeScaleVisibility");
            }
        }

        [DisplayName("Import Date")]
        [Description("The date the data was imported")]
        [Category("Properties")]
        [Browsable(true)]
        public DateTime ImportedOn
        {
            get { return _ImportedOn; }
            set 
            {
                if (value == _ImportedOn) return;
                _ImportedOn = value;
                RaisePropertyChanged("ImportedOn");
            }
        }

        [DisplayName("Data Date")]
        [Description("The date the data was created")]
        [Category("Properties")]
        [Browsable(true)]
        public DateTime DataDate
        {
            get { return _DataDate; }
            set
            {
                if (value == _DataDate) return;
                _DataDate = value;
                RaisePropertyChanged("DataDate");
            }
        }

        [DisplayName("Show Data Date")]
        [Description("Toggle the visibility of the Data Date vertical green bar")]
        [Category("Properties")]
        [Browsable(true)]
        public bool ShowDataDate
        {
            get { return _ShowDataDate; }
            set
            {
                if (value == _ShowDataDate) return;
                _ShowDataDate = value;
                RaisePropertyChanged("ShowDataDate");
            }
        }

        [DisplayName("Show Data Date")]
        [Description("Toggle the visibility of the critical indicator on Activity shapes when over slack threshold")]
        [Category("Properties")]
        [Browsable(true)]
        public bool ShowCritical
        {
            get { return _ShowCritical; }
            set
            {
                if (value == _ShowCritical) return;
                _ShowCritical = value;
                RaisePropertyChanged("ShowCritical");
                // Asks the Office ribbon to re-query its callbacks for the slack threshold edit
                // box, so that control is refreshed when ShowCritical changes.
                ThisAddIn.e_ribbon.InvalidateControl("editBoxTTSlackThreshold");
            }
        }

        [DisplayName("Show Progress")]
        [Description("Toggle the visibility of the Progress overlay on each Activity shape")]
        [Category("Properties")]
        [Browsable(true)]
        public bool ShowProgress
        {
            get { return _ShowProgress; }
            set
            {
                if (value == _ShowProgress) return;
                _ShowProgress = value;
                RaisePropertyChanged("ShowProgress");
            }
        }

        /// <summary>
        /// Starts at 3. Every GetShapeSettings call that gets past its shape check overwrites it
        /// from Prop.HeaderUnits.
        /// </summary>
        private int _HeaderUnits = 3;
        [DisplayName("Header Units")]
        [Description("Number of vertical grid units above the header")]
        [Category("Properties")]
        [Browsable(true)]
        public int HeaderUnits
        {
            get { return _HeaderUnits; }
            set
            {
                if (value == _HeaderUnits) return;
                _HeaderUnits = value;
                RaisePropertyChanged("HeaderUnits");
            }
        }

        [DisplayName("Resize Page To Fit")]
        [Description("Resize the page to Fit the TimeTable shape")]
        [Category("Properties")]
        [Browsable(true)]
        public bool ResizePageToFit
        {
            get { return _ResizePageToFit; }
            set
            {
                if (value == _ResizePageToFit) return;
                _ResizePageToFit = value;
                RaisePropertyChanged("ResizePageToFit");
            }
        }

        [DisplayName("Include Links")]
        [Description("Include Links between activities and milestones")]
        [Category("Properties")]
        [Browsable(true)]
        public bool IncludeLinks
        {
            get { return _IncludeLinks; }
            set
            {
                if (value == _IncludeLinks) return;
                _IncludeLinks = value;
                RaisePropertyChanged("IncludeLinks");
            }
        }

        /// <summary>
        /// Starts as true. Like IncludeLinks and ResizePageToFit, it is neither read from nor
        /// written to the shape in this class.
        /// </summary>
        private bool _IncludeTasks = true;
        [DisplayName("Include Tasks")]
        [Description("Include activities and milestones")]
        [Category("Properties")]
        [Browsable(true)]
        public bool IncludeTasks
        {
            get { return _IncludeTasks; }
            set
            {
                if (value == _IncludeTasks) return;
                _IncludeTasks = value;
                RaisePropertyChanged("IncludeTasks");
            }
        }

        [DisplayName("Slack Threshold")]
        [Description("Set the Slack Threshold days")]
        [Category("Properties")]
        [Browsable(true)]
        public int SlackThreshold
        {
            get { return _SlackThreshold; }
            set
            {
                if (value == _SlackThreshold) return;
                _SlackThreshold = value;
                RaisePropertyChanged("SlackThreshold");
            }
        }

        [Browsable(false)]
        public Visio.Shape Shape
        {
            get { return _Shape; }
            set
            {
                if (value == _Shape) return;
                _Shape = value;
                RaisePropertyChanged("Shape");
            }
        }

        [DisplayName("Included Summary Tasks")]
        [Description("Included SummaryTasks")]
        [Category("Properties")]
        [Browsable(true)]
        public string IncludedSummaryTasks
        {
            get { return _IncludedSummaryTasks; }
            set
            {
                if (value == _IncludedSummaryTasks) return;
                _IncludedSummaryTasks = value;
                RaisePropertyChanged("IncludedSummaryTasks");
            }
        }

        [Browsable(false)]
        public bool InDocument
        {
            get { return _InDocument; }
            set
            {
                if (value == _InDocument) return;
                _InDocument = value;
                RaisePropertyChanged("InDocument");
            }
        }

        [Browsable(false)]
        public bool InPage
        {
            get { return _InPage; }
            set
            {
                if (value == _InPage) return;
                _InPage = value;
                RaisePropertyChanged("InPage");
            }
        }

        public ProjectVm Project
        {
            get { return _Project; }
            set
            {
                if (_Project == value) return;
                _Project = value;
                RaisePropertyChanged("Project");
            }
        }

        public PageVm PageVm
        {
            get { return _PageVm; }
            set
            {
                // Compares by reference, so assigning the same PageVm again does nothing,
                // including the shape lookup below.
                if (_PageVm == value) return;
                _PageVm = value;

                RaisePropertyChanged("PageVm");
                // IsEmpty depends on _PageVm, so its notification is raised here too.
                RaisePropertyChanged("IsEmpty");

                try
                {
                    // The lookup runs only while no shape is held, so a later PageVm assignment
                    // keeps the shape found first.
                    if (Shape == null && _PageVm != null)
                    {
                        // Selects the page's instances of the TimeTable master, skipping
                        // superselection of their sub-shapes. When there are several, PrimaryItem
                        // takes one of them.
                        Visio.Selection selection = _PageVm.Page.CreateSelection(Visio.VisSelectionTypes.visSelTypeByMaster, Visio.VisSelectMode.visSelModeSkipSuper, _PageVm.Page.Document.Masters["TimeTable"]);
                        if (selection.Count > 0)
                        {
                            Shape = selection.PrimaryItem;
                            // Setting IsMetric through its setter also swaps the period list and
                            // recomputes the page width.
                            IsMetric = Convert.ToBoolean(Shape.CellsU["Prop.IsMetric"].ResultIU);
                            PageLeftMargin = Shape.ContainingPage.PageSheet.CellsU["PageLeftMargin"].ResultIU;
                            PageRightMargin = Shape.ContainingPage.PageSheet.CellsU["PageRightMargin"].ResultIU;
                            PageBottomMargin = Shape.ContainingPage.PageSheet.CellsU["PageBottomMargin"].ResultIU;
                            PageTopMargin = Shape.ContainingPage.PageSheet.CellsU["PageTopMargin"].ResultIU;
                        }
                        // Each shape of the WBS master is matched to a summary task by its name
                        // with WBS_ removed. For example, a shape named WBS_1.2 marks the task
                        // whose WBS is 1.2 as ShapeExists. Shapes with no matching task are
                        // ignored. With duplicate WBS values only the first task is marked, and
                        // nothing here sets ShapeExists back to false.
                        if (Project != null)
                        {
                            selection = _PageVm.Page.CreateSelection(Visio.VisSelectionTypes.visSelTypeByMaster, Visio.VisSelectMode.visSelModeSkipSuper, _PageVm.Page.Document.Masters["WBS"]);
                            foreach (Visio.Shape shape in selection)
                            {
                                if (Project.SummaryTasks.Any(st => st.WBS.Equals(shape.Name.Replace("WBS_", ""))))
                                    Project.SummaryTasks.First(st => st.WBS.Equals(shape.Name.Replace("WBS_", ""))).ShapeExists = true;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }

        public bool IsEmpty
        {
            get
            {
                // True when there is no page or the page holds one shape or none. The setter
                // ignores its value and only raises the notification, so bindings re-read this
                // getter.
                return ((_PageVm == null) || (_PageVm.Page.Shapes.Count <= 1));
            }
            set { RaisePropertyChanged("IsEmpty"); }
        }

        public bool IsLicensed
        {
            // Asks the add-in each time the property is read. As with IsEmpty, the setter only
            // raises the notification.
            get { return Globals.ThisAddIn.IsLicensed(); }
            set { RaisePropertyChanged("IsLicensed"); }
        }

        public bool IsMetric
        {
            get { return _IsMetric; }
            set
            {
                if (_IsMetric == value) return;
                _IsMetric = value;
                RaisePropertyChanged("IsMetric");
                // TimeScale is saved and set again after the period list is swapped, so the
                // selected index holds through the change of list. The setter returns early when
                // the value is equal, so the width is recomputed here in the new units.
                int ts = _TimeScale;
                RaisePropertyChanged("TimescalePeriods");
                TimeScale = ts;
                UpdatePageWidth();
            }
        }

        public double PageWidth
        {
            get { return _PageWidth; }
            set
            {
                // PageWidthString is derived from the width, so both notifications are raised.
                if (_PageWidth == value) return;
                _PageWidth = value;
                RaisePropertyChanged("PageWidth");
                RaisePropertyChanged("PageWidthString");
            }
        }

        public string PageWidthString
        {
            get
            {
                // Metric widths are shown with thousands separators and up to two decimals, so 1.8
                // gives 1.8 m and 1234.567 gives 1,234.57 m.
                if (IsMetric)
                    return _PageWidth.ToString("#,##0.##") + " m";
                else
                {
                    // Splits the width into feet and inches, rounding the inches up. For example
                    // 17.5 gives 1' 6", and 23.5 gives 2' 0".
                    double numFeet = Math.Floor(Math.Ceiling(_PageWidth) / 12);
                    double numInches = Math.Ceiling(_PageWidth) - numFeet * 12;

                    return string.Format("{0}' {1}\"", numFeet, numInches);
                }
            }
        }

        public double PageLeftMargin
        {
            get { return _PageLeftMargin; }
            set
            {
                if (_PageLeftMargin == value) return;
                _PageLeftMargin = value;
                RaisePropertyChanged("PageLeftMargin");
            }
        }

        public double PageRightMargin
        {
            get { return _PageRightMargin; }
            set
            {
                if (_PageRightMargin == value) return;
                _PageRightMargin = value;
                RaisePropertyChanged("PageRightMargin");
            }
        }

        public double PageBottomMargin
        {
            get { return _PageBottomMargin; }
            set
            {
                if (_PageBottomMargin == value) return;
                _PageBottomMargin = value;
                RaisePropertyChanged("PageBottomMargin");
            }
        }

        public double PageTopMargin
        {
            get { return _PageTopMargin; }
            set
            {
                if (_PageTopMargin == value) return;
                _PageTopMargin = value;
                RaisePropertyChanged("PageTopMargin");
            }
        }

        public double PageScale
        {
            get { return _PageScale; }
            set
            {
                if (_PageScale == value) return;
                _PageScale = value;
                RaisePropertyChanged("PageScale");
            }
        }

        public double DrawingScale
        {
            get { return _DrawingScale; }
            set
            {
                if (_DrawingScale == value) return;
                _DrawingScale = value;
                RaisePropertyChanged("DrawingScale");
            }
        }

        public double PrintScale
        {
            get { return _PrintScale; }
            set
            {
                if (_PrintScale == value) return;
                _PrintScale = value;
                RaisePropertyChanged("PrintScale");
            }
        }

        /// <summary>
        /// Calendar span in days, which is fractional when the times of day differ; midnight to
        /// noon two days later gives 2.5. Weeks rounds up, so 30 days give 5. Workdays counts
        /// weekdays through Weekdays.
        /// </summary>
        public double Duration { get { return (Finish - Start).TotalDays; } }
        public double Weeks { get { return Math.Ceiling(Duration         / 7); } }
        public double Workdays { get { return Weekdays(Start, Finish); } }

        #endregion

        #region Constructor

        /// <summary>
        /// Sets up the period lists and defaults only. Project, the dates and the shape are
        /// assigned later.
        /// </summary>
        public TimeTableVm()
        {
            Initialize();
        }


        public TimeTableVm(ProjectVm project)
        {
            // Defaults are set first, so the project values assigned below overwrite them.
            Initialize();

            if (project != null)
            {
                try
                {
                    // Project is assigned first. SelectedStart and SelectedFinish don't write back
                    // into it here, because PageVm is still null. Start and Finish each trigger
                    // UpdatePageWidth, so the width matches the project range once both are set.
                    Project = project;
                    Start = Project.LowestIncludedDate;
                    Finish = Project.HighestIncludedDate;
                    SelectedStart = Project.LowestSelectedDate;
                    SelectedFinish = Project.HighestSelectedDate;
                    ImportedOn = Project.StatusDate;
                    DataDate = Project.CurrentDate;
                    WeekNumbersStart = Project.StartDate;
                }
                catch (Exception exception)
                {
                    // A failure while reading the project goes to the shared handler. Properties
                    // assigned before the failure keep their values.
                    new ExceptionHandler().HandleException(exception, "TimeTableVm", true);
                }
            }

        }

        /// <summary>
        /// The finalizer clears Project and Shape through their fields, so that no PropertyChanged
        /// is raised on the finalizer thread.
        /// </summary>
        ~TimeTableVm()
        {
            _Project = null;
            _Shape = null;
        }

        private void Initialize()
        {
            // The lists are filled item by item from string collections in the application
            // settings. The metric list comes from TimeScalesM.
            TimescalePeriodsU = new ObservableCollection<string>();
            foreach (string s in Settings.Default.TimeScales)
            {
                TimescalePeriodsU.Add(s);
            }

            TimescalePeriodsM = new ObservableCollection<string>();
            foreach (string s in Settings.Default.TimeScalesM)
            {
                TimescalePeriodsM.Add(s);
            }

            // Defaults go through the setters, so fields that start as false raise notifications.
            // ShowCritical is already false and returns early, which leaves the ribbon untouched
            // during construction.
            AutomateDatePeriod = true;
            ShowWeekNumbers = true;
            ShowCritical = false;
            ShowDataDate = true;
            ShowProgress = true;
            ResetWeekNumbersAnnually = true;
            // Both turns on TimeScaleLocationBoth through the switch in the setter.
            TimeScaleLocation = (int)EnumTimeScaleVisibility.Both;
            // Index 6 triggers UpdatePageWidth. Start and Finish still hold their default value
            // here, so the span is zero and PageWidth stays 0 without a notification.
            TimeScale = (int)EnumTimeScale.DayQtrInchPlusWe;
            SlackThreshold = 7;
        }

        /// <summary>
        /// Counts Monday-to-Friday days from dtmStart to dtmEnd, with both ends included. Sunday is
        /// renumbered to 7, so Monday to Saturday are 1 to 6. Whole weeks, taken from ts.Days, add
        /// 5 each, and the remainder is worked out from the two weekday numbers.
        /// </summary>
        public int Weekdays(DateTime dtmStart, DateTime dtmEnd)
        {
            int startDOW = Convert.ToInt32((dtmStart.DayOfWeek == DayOfWeek.Sunday) ? (DayOfWeek)7 : dtmStart.DayOfWeek);
            int endDOW = Convert.ToInt32((dtmEnd.DayOfWeek == DayOfWeek.Sunday) ? (DayOfWeek)7 : dtmEnd.DayOfWeek);
            TimeSpan ts = dtmEnd - dtmStart;
            if (startDOW <= endDOW)
            {
                // The end weekday is the same as or later than the start, so the count runs from
                // start through end and is capped at Friday by Min with 6. Monday to Friday of one
                // week gives 0 + (6 - 1) = 5. Monday to the next Monday gives 5 + (2 - 1) = 6.
                // Saturday to Sunday gives 0.
                return ts.Days / 7 * 5 + Math.Max((Math.Min(endDOW + 1, 6) - startDOW), 0);
            }
            else
            {
                // The end weekday comes earlier, so the range wraps over a weekend. Friday to the
                // following Tuesday is 4 days and gives 0 + Min(2 + 6 - 5, 5) = 3, counting
                // Friday, Monday and Tuesday. Sunday to Monday gives Min(1 + 6 - 6, 5) = 1.
                return ts.Days / 7 * 5 + Math.Min((endDOW + 6 - Math.Min(startDOW, 6)), 5);
            }
        }

        /// <summary>
        /// Recomputes the printed page width from the date range and the timescale index. It is
        /// called from the Start, Finish, TimeScale and IsMetric setters.
        /// </summary>
        private void UpdatePageWidth()
        { 

            try
            {
                // Metric uses PageScale 10 and DrawingScale 100, and US uses 1 and 12, so
                // PrintScale comes out as 10 for metric and 12 for US.
                if (_IsMetric)
                {
                    PageScale = 10.0;
                    DrawingScale = 100.0;
                }
                else
                {
                    PageScale = 1.0;
                    DrawingScale = 12.0;
                }

                PrintScale = DrawingScale/PageScale;

                // The derived spans depend on Start and Finish, whose setters lead here, so their
                // notifications are raised before the width is worked out.
                RaisePropertyChanged("Duration");
                RaisePropertyChanged("Workdays");
                RaisePropertyChanged("Weeks");

                double width = 0.0;
                // Each case picks a span and a factor of 1, 0.75, 0.5 or 0.25. PlusWe day scales
                // use calendar days, the other day scales use weekdays, and week scales use
                // rounded-up weeks. For US units at index 6 with a 30-day span, the width is 30 *
                // 12 * 0.25 = 90. An index outside 0 to 11 leaves the width at 0.
                switch ((EnumTimeScale)TimeScale)
                {
                    case EnumTimeScale.DayInchPlusWe:
                        width = Duration * PrintScale;
                        break;
                    case EnumTimeScale.DayInch:
                        width = Workdays * PrintScale;
                        break;
                    case EnumTimeScale.DayThreeQtrInchPlusWe:
                        width = Duration * PrintScale * 0.75;
                        break;
                    case EnumTimeScale.DayThreeQtrInch:
                        width = Workdays * PrintScale * 0.75;
                        break;
                    case EnumTimeScale.DayHalfInchPlusWe:
                        width = Duration * PrintScale * 0.5;
                        break;
                    case EnumTimeScale.DayHalfInch:
                        width = Workdays * PrintScale * 0.5;
                        break;
                    case EnumTimeScale.DayQtrInchPlusWe:
                        width = Duration * PrintScale * 0.25;
                        break;
                    case EnumTimeScale.DayQtrInch:
                        width = Workdays * PrintScale * 0.25;
                        break;
                    case EnumTimeScale.WeekInch:
                        width = Weeks * PrintScale * 1;
                        break;
                    case EnumTimeScale.WeekThreeQtrInch:
                        width = Weeks * PrintScale * 0.75;
                        break;
                    case EnumTimeScale.WeekHalfInch:
                        width = Weeks * PrintScale * 0.5;
                        break;
                    case EnumTimeScale.WeekQtrInch:
                        width = Weeks * PrintScale * 0.25;
                        break;
                }

                // Converts the raw width for display. US divides by 12, so 90 gives 7.5, which
                // PageWidthString shows as 0' 8". Metric multiplies by 24 / 1000, so a 30-day span
                // at index 6 gives 30 * 10 * 0.25 = 75 and then 1.8 m.
                if (IsMetric)
                    PageWidth = width * 24 / 1000;
                else
                    PageWidth = width / 12;

            }
            catch (Exception exception)
            {
                new ExceptionHandler().HandleException(exception, "TimeTableVm.UpdatePageWidth", true);
            }
        }


        /// <summary>
        /// Loads the timetable shape's cells into the properties, and does nothing when no shape is
        /// held.
        /// </summary>
        public void GetShapeSettings()
        {
            try
            {
                if (_Shape == null) return;

                // The dates, flags, indices and included task list are read only when InPage is
                // set; otherwise their current values stay. Each assignment runs its setter, so
                // Start, Finish and TimeScale recompute the width. SelectedStart and
                // SelectedFinish also write into the Project when PageVm and Project are set.
                if (InPage)
                {
                    // Date cells are read as numbers and converted with FromOADate, so each result
                    // is taken as an OLE Automation day count.
                    Start = DateTime.FromOADate(_Shape.CellsU["Prop.TimePeriodStart"].ResultIU);
                    Finish = DateTime.FromOADate(_Shape.CellsU["Prop.TimePeriodFinish"].ResultIU);
                    SelectedStart = DateTime.FromOADate(_Shape.CellsU["Prop.SelectedPeriodStart"].ResultIU);
                    SelectedFinish = DateTime.FromOADate(_Shape.CellsU["Prop.SelectedPeriodFinish"].ResultIU);
                    ImportedOn = DateTime.FromOADate(_Shape.CellsU["Prop.ImportDate"].ResultIU);
                    DataDate = DateTime.FromOADate(_Shape.CellsU["Prop.DataDate"].ResultIU);
                    WeekNumbersStart = DateTime.FromOADate(_Shape.CellsU["Prop.WeekNumbersStartsOn"].ResultIU);
                    // Boolean cells are read as numbers, and any nonzero result becomes true.
                    AutomateDatePeriod = Convert.ToBoolean(_Shape.CellsU["Prop.AutoTimePeriod"].ResultIU);
                    ShowWeekNumbers = Convert.ToBoolean(_Shape.CellsU["Prop.ShowWeekNumbers"].ResultIU);
                    ShowDataDate = Convert.ToBoolean(_Shape.CellsU["Prop.ShowDataDate"].ResultIU);
                    ShowProgress = Convert.ToBoolean(_Shape.CellsU["Prop.ShowProgress"].ResultIU);
                    ShowCritical = Convert.ToBoolean(_Shape.CellsU["Prop.ShowCritical"].ResultIU);
                    ResetWeekNumbersAnnually = Convert.ToBoolean(_Shape.CellsU["Prop.WeeKNumbersResetAnnually"].ResultIU);
                    // Location and scale are read from the User index cells, the same cells
                    // SetShapeSettings compares against.
                    TimeScaleLocation = Convert.ToInt32(_Shape.CellsU["User.TimescaleLocationIdx"].ResultIU);
                    TimeScale = Convert.ToInt32(_Shape.CellsU["User.TimePeriodScaleIdx"].ResultIU);
                    SlackThreshold = Convert.ToInt32(_Shape.CellsU["Prop.SlackThreshold"].ResultIU);
                    // Reads the cell's string result, not its formula.
                    IncludedSummaryTasks = _Shape.CellsU["User.IncludedSummaryTasks"].get_ResultStrU("");
                }
                // HeaderUnits and IsMetric are read whether or not InPage is set. IsMetric is set
                // after TimeScale, so a change of units recomputes the width with the index just
                // read.
                HeaderUnits = Convert.ToInt32(_Shape.CellsU["Prop.HeaderUnits"].ResultIU);
                IsMetric = Convert.ToBoolean(_Shape.CellsU["Prop.IsMetric"].ResultIU);
                // With no Project, one named <no project> is created from the values now held.
                // When InPage is set, those values were read from the shape just above.
                if (Project == null)
                {
                    Project = new ProjectVm
                    {
                        Name = "<no project>",
                        StartDate = Start,
                        FinishDate = Finish,
                        LowestSelectedDate = SelectedStart,
                        HighestSelectedDate = SelectedFinish
                    };
                }

                // Project is non-null at this point, but the method still returns early unless
                // InDocument and PageVm are set.
                SetIncludedSummaryTasks();

                // Margins come from the page sheet of the page that contains the shape.
                PageLeftMargin = _Shape.ContainingPage.PageSheet.CellsU["PageLeftMargin"].ResultIU;
                PageRightMargin = _Shape.ContainingPage.PageSheet.CellsU["PageRightMargin"].ResultIU;
                PageBottomMargin = _Shape.ContainingPage.PageSheet.CellsU["PageBottomMargin"].ResultIU;
                PageTopMargin = _Shape.ContainingPage.PageSheet.CellsU["PageTopMargin"].ResultIU;

            }
            catch (Exception exception)
            {
                new ExceptionHandler().HandleException(exception, "DocumentVm.GetShapeSettings", true);
            }
        }

        /// <summary>
        /// Sets each summary task's Include flag from the UID list in IncludedSummaryTasks.
        /// </summary>
        private void SetIncludedSummaryTasks()
        {
            if (!InDocument || _PageVm == null || Project == null) return;

            try
            {
                // "12;15" splits into two entries, and each is parsed as a double and then
                // converted to int, so "12.0" also gives 12. An entry that doesn't parse, such as
                // the empty one after a trailing semicolon, throws before any flag changes, and
                // the handler below receives it.
                string[] ids = IncludedSummaryTasks.Split(';');


                // With no summary tasks the list isn't parsed at all.
                if (Project.SummaryTasks.Count > 0)
                {
                    List<int> included = new List<int>();

                    for (int i = ids.GetLowerBound(0); i <= ids.GetUpperBound(0); i++)
                    {
                        included.Add(Convert.ToInt32(Convert.ToDouble(ids.GetValue(i))));
                    }

                    foreach (SummaryTaskVm summaryTaskVm in Project.SummaryTasks)
                    {
                        // A task is included only if its UID is in the list; every other task is
                        // set to not included.
                        summaryTaskVm.Include = included.Contains(summaryTaskVm.UID);
                    }

                }
            }
            catch (Exception exception)
            {
                new ExceptionHandler().HandleException(exception, "DocumentVm.SetIncludedSummaryTasks", true);
            }
        }

        /// <summary>
        /// Writes the properties back into the timetable shape's cells, then forces formulas on
        /// cells of some sub-shapes.
        /// </summary>
        public void SetShapeSettings()
        {
            try
            {
                // Returns without touching the busy flag when there is no shape or the shape isn't
                // on a page (ContainingPageID -1).
                if (_Shape == null || _Shape.ContainingPageID == -1) return;

                // The page's User.IsBusy row is added when missing. It is set to 1 for the
                // duration of the writes and reset to 0 by the last line of the method.
                if (_Shape.ContainingPage.PageSheet.CellExistsU["User.IsBusy", (short)Visio.VisExistsFlags.visExistsAnywhere] == 0)
                    _Shape.ContainingPage.PageSheet.AddNamedRow((short)Visio.VisSectionIndices.visSectionUser, "IsBusy", 0);
                _Shape.ContainingPage.PageSheet.CellsU["User.IsBusy"].FormulaU = "=1";


                // Each cell is written only when its current value differs, which avoids needless
                // formula changes and recalculation. Dates are written as whole OLE Automation day
                // numbers, so a time of day is dropped. For example 45000.75 is written as
                // DATETIME(45000).
                if (_Shape.CellsU["Prop.TimePeriodStart"].ResultIU != Start.ToOADate())
                    _Shape.CellsU["Prop.TimePeriodStart"].FormulaU = "=DATETIME(" + (int)Start.ToOADate() + ")";

                if (_Shape.CellsU["Prop.TimePeriodFinish"].ResultIU != Finish.ToOADate())
                    _Shape.CellsU["Prop.TimePeriodFinish"].FormulaU = "=DATETIME(" + (int)Finish.ToOADate() + ")";

                if (_Shape.CellsU["Prop.SelectedPeriodStart"].ResultIU != SelectedStart.ToOADate())
                    _Shape.CellsU["Prop.SelectedPeriodStart"].FormulaU = "=DATETIME(" + (int)SelectedStart.ToOADate() + ")";

                if (_Shape.CellsU["Prop.SelectedPeriodFinish"].ResultIU != SelectedFinish.ToOADate())
                    _Shape.CellsU["Prop.SelectedPeriodFinish"].FormulaU = "=DATETIME(" + (int)SelectedFinish.ToOADate() + ")";

                if (_Shape.CellsU["Prop.ImportDate"].ResultIU != ImportedOn.ToOADate())
                    _Shape.CellsU["Prop.ImportDate"].FormulaU = "=DATETIME(" + (int)ImportedOn.ToOADate() + ")";

                if (_Shape.CellsU["Prop.DataDate"].ResultIU != DataDate.ToOADate())
                    _Shape.CellsU["Prop.DataDate"].FormulaU = "=DATETIME(" + (int)DataDate.ToOADate() + ")";

                if (_Shape.CellsU["Prop.WeekNumbersStartsOn"].ResultIU != WeekNumbersStart.ToOADate())
                    _Shape.CellsU["Prop.WeekNumbersStartsOn"].FormulaU = "=DATETIME(" + (int)WeekNumbersStart.ToOADate() + ")";

                // Booleans compare as 1 or 0 and are written as the bool's text, giving =True or
                // =False.
                if (_Shape.CellsU["Prop.AutoTimePeriod"].ResultIU != Convert.ToDouble(AutomateDatePeriod))
                    _Shape.CellsU["Prop.AutoTimePeriod"].FormulaU = "=" + AutomateDatePeriod;

                if (_Shape.CellsU["Prop.ShowWeekNumbers"].ResultIU != Convert.ToDouble(ShowWeekNumbers))
                    _Shape.CellsU["Prop.ShowWeekNumbers"].FormulaU = "=" + ShowWeekNumbers;

                if (_Shape.CellsU["Prop.ShowDataDate"].ResultIU != Convert.ToDouble(ShowDataDate))
                    _Shape.CellsU["Prop.ShowDataDate"].FormulaU = "=" + ShowDataDate;

                if (_Shape.CellsU["Prop.ShowProgress"].ResultIU != Convert.ToDouble(ShowProgress))
                    _Shape.CellsU["Prop.ShowProgress"].FormulaU = "=" + ShowProgress;

                if (_Shape.CellsU["Prop.ShowCritical"].ResultIU != Convert.ToDouble(ShowCritical))
                    _Shape.CellsU["Prop.ShowCritical"].FormulaU = "=" + ShowCritical;

                if (_Shape.CellsU["Prop.WeeKNumbersResetAnnually"].ResultIU != Convert.ToDouble(ResetWeekNumbersAnnually))
                    _Shape.CellsU["Prop.WeeKNumbersResetAnnually"].FormulaU = "=" + ResetWeekNumbersAnnually;

                // The compare reads the User index cell, but the write goes to the Prop cell and
                // picks the entry at that position of the property's own Format list. Location 2,
                // for example, writes =INDEX(2,Prop.TimescaleLocation.Format). The scale below
                // works the same way.
                if (_Shape.CellsU["User.TimescaleLocationIdx"].ResultIU != TimeScaleLocation)
                    _Shape.CellsU["Prop.TimescaleLocation"].FormulaU = "=INDEX(" + TimeScaleLocation + ",Prop.TimescaleLocation.Format)";

                if (_Shape.CellsU["User.TimePeriodScaleIdx"].ResultIU != TimeScale)
                    _Shape.CellsU["Prop.TimePeriodScale"].FormulaU = "=INDEX(" + TimeScale + ",Prop.TimePeriodScale.Format)";

                if (_Shape.CellsU["Prop.SlackThreshold"].ResultIU != SlackThreshold)
                    _Shape.CellsU["Prop.SlackThreshold"].FormulaU = String.Format("={0}", SlackThreshold);

                // The string is written as a quoted formula, so 3;7 becomes ="3;7".
                if (_Shape.CellsU["User.IncludedSummaryTasks"].FormulaU != IncludedSummaryTasks)
                    _Shape.CellsU["User.IncludedSummaryTasks"].FormulaU = "=\"" + IncludedSummaryTasks + "\"";

                if (_Shape.CellsU["Prop.HeaderUnits"].ResultIU != HeaderUnits)
                    _Shape.CellsU["Prop.HeaderUnits"].FormulaU = String.Format("={0}", HeaderUnits);

                if (_Shape.CellsU["Prop.IsMetric"].ResultIU != Convert.ToDouble(IsMetric))
                    _Shape.CellsU["Prop.IsMetric"].FormulaU = "=" + IsMetric;

                // Sub-shapes are matched by name, and the blocks don't exclude each other: a name
                // containing both Days and Months gets both. FormulaForceU writes even into cells
                // protected with GUARD.
                foreach (Visio.Shape shape in _Shape.Shapes)
                {
                    if (shape.Name.StartsWith("NonWorking"))
                    {
                        shape.CellsU["User.GetDayNoFill"].FormulaForceU = "=";

                    }

                    if (shape.Name.Contains("Weeks"))
                    {
                        shape.CellsU["User.GetWeekColor"].FormulaForceU = "=";
                    }

                    if (shape.Name.Contains("Days"))
                    {
                        shape.CellsU["User.Labels"].FormulaForceU = "=";
                        shape.CellsU["User.GetDayNoFill"].FormulaForceU = "=";
                        shape.CellsU["User.GetDayNoLine"].FormulaForceU = "=";
                    }
                    if (shape.Name.Contains("Months"))
                    {
                        shape.CellsU["User.Labels"].FormulaForceU = "=";
                        shape.CellsU["User.GetDayNoLine"].FormulaForceU = "=";
                    }

                }

                // The window's drawing grid is shown for the day timescales (indices below 8) and
                // hidden for the week ones.
                if (TimeScale < (int)EnumTimeScale.WeekInch)
                    _Shape.Application.ActiveWindow.ShowGrid = 1;
                else
                    _Shape.Application.ActiveWindow.ShowGrid = 0;
            }
            catch (Exception exception)
            {
                new ExceptionHandler().HandleException(exception, "TimeTableVm.SetShapeSettings", true);
            }

            // Sits outside the try, so the busy flag is reset both after normal completion and
            // after a handled exception. The early return above skips it.
            _Shape.ContainingPage.PageSheet.CellsU["User.IsBusy"].FormulaU = "=0";
        }


        #endregion
    }
}
