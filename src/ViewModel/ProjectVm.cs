/*
 * Holds one scheduling project for a WPF view: it parses a project XML export into TaskVm items
 * and SummaryTaskVm groups, builds the group hierarchy from WBS codes and outline levels, and
 * exposes date-windowed lists for binding. ImportMSProject drives a load in a fixed order: header
 * fields, then tasks, then AssignPredecessors, SplitWBSCodes, CompressLevels and SummarizeTasks,
 * and finally Refresh. MaxLevel is set before the later steps read it. The selected window
 * (LowestSelectedDate/HighestSelectedDate and their OA twins) and the Include flag filter what the
 * computed lists return; their setters call Refresh, which raises change notifications, pushes
 * dates to the active page's time table and refreshes each summary. Rows and columns are assigned
 * by sweeping items in start order, and commands open task windows, toggle inclusion and run
 * diagram creation beside a BackgroundWorker that reports progress.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Xml.Linq;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using AldeVio.Model;
using AldeVio.Util;
using AldeVio.View;
using System.Collections.ObjectModel;

namespace AldeVio.ViewModel
{
    /// <summary>
    /// Project view model built on MVVM Light's ViewModelBase, whose RaisePropertyChanged notifies
    /// bindings by property name. Many getters here are computed rather than stored, so setters and
    /// Refresh raise the names of the derived properties by hand. A computed property whose name is
    /// not raised after its inputs change keeps showing its old value in the view.
    /// </summary>
    public class ProjectVm : ViewModelBase
    {
		#region Members

        /// <summary>
        /// Application-level view model. When the project is not in a document, ImportMSProject
        /// reads the XML root from it and AddProjectFromMSXml stores the Tasks element back on it.
        /// </summary>
        private ApplicationVm _AppVm;
        /// <summary>
        /// Signature of TaskRefreshed; OnTaskRefreshed passes this project as sender and
        /// EventArgs.Empty as arguments.
        /// </summary>
        public delegate void TaskRefreshedEventHandler(Object sender, EventArgs args);
        private string _SaveVersion;
        private string _Name;
        private string _Title;
        private DateTime _StartDate;
        private DateTime _FinishDate;
        /// <summary>
        /// These three header values are integer codes parsed with Convert.ToInt32 and stored as
        /// read; nothing in this class interprets them.
        /// </summary>
        private int _DurationFormat;
        private int _CriticalSlackLimit;
        private int _ScheduleFromStart;
        private DateTime _StatusDate;
        private DateTime _CurrentDate;
        private string _SourceFile = "";
        /// <summary>
        /// Deepest outline level of summary groups that survives CompressLevels. ImportMSProject
        /// overwrites the default with the deepest task outline level minus one, and
        /// AddLevelledChild compares parent levels against it.
        /// </summary>
        private int _MaxLevel = 1;
        /// <summary>
        /// Set to the same value as MaxLevel during import; this class only stores and notifies it.
        /// </summary>
        private int _Levels = 4;
        /// <summary>
        /// The field initializers give each collection a starting instance, and Initialize then
        /// replaces them with new ones through their setters, raising a change for each.
        /// </summary>
        private ObservableCollection<OutlineCode> _OutlineCodes = new ObservableCollection<OutlineCode>();
        private ObservableCollection<ExtendedAttribute> _ExtendedAttributes = new ObservableCollection<ExtendedAttribute>();
        private ObservableCollection<Calendar> _Calendars = new ObservableCollection<Calendar>();
        /// <summary>
        /// Can hold any object; the setter treats a SummaryTaskVm specially, and IsSelected and
        /// RefreshLevels store this project here.
        /// </summary>
        private object _SelectedObject;
        public event TaskRefreshedEventHandler TaskRefreshed;

        /// <summary>
        /// Every parsed task whose ID is above zero, summary and non-summary alike, in XML order;
        /// the filtered lists below are all derived from it.
        /// </summary>
        private ObservableCollection<TaskVm> _Tasks;
        /// <summary>
        /// Holds the first task seen for each distinct WBS code; later tasks with an already
        /// present code are not added.
        /// </summary>
        private ObservableCollection<TaskVm> _WBSs;
        /// <summary>
        /// Flat list of all summary groups at every depth. Nesting is carried by each group's
        /// Parent and its own SummaryTasks list, so top-level groups are those whose Parent is
        /// null.
        /// </summary>
        private ObservableCollection<SummaryTaskVm> _SummaryTasks;
        /// <summary>
        /// Every predecessor link parsed; each link is also held in its successor task's own
        /// PredecessorLinks list.
        /// </summary>
        private ObservableCollection<PredecessorLink> _PredecessorLinks = new ObservableCollection<PredecessorLink>();
        private SummaryTaskVm _SelectedSummaryTask;
        /// <summary>
        /// Starts true and is set false by AddTasksFromMSXml as soon as one task has an outline
        /// level above zero but an empty WBS.
        /// </summary>
        private bool _HasOutlines = true;
        private bool _UseWBS = true;
        /// <summary>
        /// When true, TasksAvailable returns only this project's own loose tasks and
        /// SummaryTasksAvailable returns groups; when false, group tasks are folded into
        /// TasksAvailable and no groups are returned.
        /// </summary>
        private bool _IsExpanded = true;
        private bool _KeepSummaries = true;
        /// <summary>
        /// Nullable: true, false or null. TasksIncluded returns nothing only for false, so null
        /// filters the same way as true there, while the included-date getters skip loose tasks
        /// unless it is true.
        /// </summary>
        private bool? _Include = true;
        private bool _IsSelected;
        /// <summary>
        /// Cleared by Refresh and by any change of the selected window; ExecuteCommandCreateDiagram
        /// calls RefreshLevels first while it is false.
        /// </summary>
        private bool _IsProcessed;
        private bool _IsEmpty;
        private bool _NoTasks;
        private bool _NoLinks;
        /// <summary>
        /// Chooses the XML source: true reads and stores the Tasks element through DocumentVm,
        /// false through AppVm.
        /// </summary>
        private bool _InDocument = false;
        private DocumentVm _DocumentVm;
        /// <summary>
        /// Besides showing work in progress, this flag blocks the Include cascade while it is true,
        /// so an Include change arriving during a cascade does not start another.
        /// </summary>
        private bool _IsBusy;
        /// <summary>
        /// Backing values written only by the included-date setters; the getters compute the range
        /// from tasks and groups instead of returning these.
        /// </summary>
        private DateTime _LowestIncludedDate = new DateTime(1900, 1, 1);
        private DateTime _HighestIncludedDate = DateTime.MaxValue;
        /// <summary>
        /// The selected window is kept in two forms, DateTime and OLE Automation double; each
        /// setter updates its twin, and the equality checks in both setters end the back-and-forth
        /// once they agree.
        /// </summary>
        private DateTime _LowestSelectedDate;
        private DateTime _HighestSelectedDate;
        private double _LowestSelectedOADate;
        private double _HighestSelectedOADate;
        private string _currentMessage = "";
        private double _currentProgress;
        /// <summary>
        /// Read by the RelayCommand predicates built in Initialize; all start true, so every
        /// command is enabled until a setter changes its flag.
        /// </summary>
        private bool _canExecuteCommandCancelDiagram = true;
        private bool _canExecuteCommandCreateDiagram = true;
        private bool _canExecuteCommandSummarizeTasksXml = true;
        private bool _canExecuteCommandIncludeNone = true;
        private bool _canExecuteCommandIncludeAll = true;
        private bool _canExecuteCommandOpenTimeline = true;
        private bool _canExecuteCommandPreviewTimeline = true;
        private bool _canExecuteCommandOpenSummaryTasks = true;
        private bool _canExecuteCommandOpenMilestones = true;
        private bool _canExecuteCommandOpenActivities = true;
        private Visibility _Visibility;
        /// <summary>
        /// Created and wired in Initialize; ExecuteCommandCreateDiagram starts it and
        /// ExecuteCommandCancelDiagram asks it to stop.
        /// </summary>
        private BackgroundWorker _worker;

		#endregion

		#region Dependent Properties
        #region AppVm

        /// <summary>
        /// Most setters in this class share one pattern: return at once when the value is
        /// unchanged, otherwise store it and raise a change by name. The early return also stops
        /// paired setters such as LowestSelectedDate and LowestSelectedOADate from calling each
        /// other forever.
        /// </summary>
        [Browsable(false)]
        public ApplicationVm AppVm
        {
            get
            {
                return _AppVm;
            }

            set
            {
                if (_AppVm == value)
                {
                    return;
                }

                _AppVm = value;
                RaisePropertyChanged("AppVm");
            }
        }

        #endregion
        #region SaveVersion

        /// <summary>
        /// Copied as raw text from the SaveVersion header element.
        /// </summary>
        [DisplayName("Save Version")]
        [Category("Properties")]
        [Browsable(true)]
        public string SaveVersion
        {
            get
            {
                return _SaveVersion;
            }

            set
            {
                if (_SaveVersion == value)
                {
                    return;
                }

                _SaveVersion = value;
                RaisePropertyChanged("SaveVersion");
            }
        }

        #endregion
        #region Name

        /// <summary>
        /// Read from the header; SplitWBSCodes also gives this name to every task whose own name is
        /// empty.
        /// </summary>
        [DisplayName("Name")]
        [Category("Properties")]
        [Browsable(true)]
        public string Name
        {
            get
            {
                return _Name;
            }

            set
            {
                if (_Name == value)
                {
                    return;
                }

                _Name = value;
                RaisePropertyChanged("Name");
            }
        }

        #endregion
        #region Title

        [DisplayName("Title")]
        [Category("Properties")]
        [Browsable(true)]
        public string Title
        {
            get
            {
                return _Title;
            }

            set
            {
                if (_Title == value)
                {
                    return;
                }

                _Title = value;
                RaisePropertyChanged("Title");
            }
        }

        #endregion
        #region StartDate

        /// <summary>
        /// Read from the header, then possibly moved earlier by SplitWBSCodes and CompressLevels;
        /// AddTasksFromMSXml copies it into LowestSelectedDate once the tasks are parsed.
        /// </summary>
        [DisplayName("Start Date")]
        [Description("The Proposed Start Date field contains the estimated beginning date for the current proposal. This field is controlled by the workflow.")]
        [Category("Properties")]
        [Browsable(true)]
        public DateTime StartDate
        {
            get
            {
                return _StartDate;
            }

            set
            {
                if (_StartDate == value)
                {
                    return;
                }

                _StartDate = value;
                RaisePropertyChanged("StartDate");
            }
        }

        #endregion
        #region StartOADate

        /// <summary>
        /// Clamps the start to the fixed floor date before converting, so an unset start
        /// (DateTime.MinValue) or any date on or before the floor yields the floor's OA value
        /// instead of a smaller number.
        /// </summary>
        [Browsable(false)]
        public double StartOADate
        {
            get
            {
                if (StartDate > new DateTime(1900, 1, 1))
                    return StartDate.ToOADate();
                else
                    return new DateTime(1900, 1, 1).ToOADate();
            }
        }

        #endregion
        #region FinishDate

        /// <summary>
        /// Read from the header and then only raised by AddTasksFromMSXml when a task finishes
        /// later; SplitWBSCodes and CompressLevels may widen it again from groups and tasks.
        /// </summary>
        [DisplayName("Finish Date")]
        [Description("The Proposed Finish Date field contains the estimated end date for the current proposal. This field is controlled by the workflow.")]
        [Category("Properties")]
        [Browsable(true)]
        public DateTime FinishDate
        {
            get
            {
                return _FinishDate;
            }

            set
            {
                if (_FinishDate == value)
                {
                    return;
                }

                _FinishDate = value;
                RaisePropertyChanged("FinishDate");
            }
        }

        #endregion
        #region FinishOADate

        /// <summary>
        /// Same clamp as StartOADate: dates on or before the fixed floor date, including an unset
        /// finish, return the floor's OA value.
        /// </summary>
        [Browsable(false)]
        public double FinishOADate
        {
            get
            {
                if (FinishDate > new DateTime(1900, 1, 1))
                    return FinishDate.ToOADate();
                else
                    return new DateTime(1900, 1, 1).ToOADate();
            }
        }

        #endregion
        #region DurationFormat

        /// <summary>
        /// Parsed with Convert.ToInt32; a non-numeric header value throws, and AddProjectFromMSXml
        /// then stops reading the header and returns false.
        /// </summary>
        [DisplayName("Duration Format")]
        [Category("Properties")]
        [Browsable(true)]
        public int DurationFormat
        {
            get
            {
                return _DurationFormat;
            }

            set
            {
                if (_DurationFormat == value)
                {
                    return;
                }

                _DurationFormat = value;
                RaisePropertyChanged("DurationFormat");
            }
        }

        #endregion
        #region CriticalSlackLimit

        [DisplayName("Crtical Slack Limit")]
        [Category("Properties")]
        [Browsable(true)]
        public int CriticalSlackLimit
        {
            get
            {
                return _CriticalSlackLimit;
            }

            set
            {
                if (_CriticalSlackLimit == value)
                {
                    return;
                }

                _CriticalSlackLimit = value;
                RaisePropertyChanged("CriticalSlackLimit");
            }
        }

        #endregion
        #region ScheduleFromStart

        [DisplayName("Schedule From Start")]
        [Category("Properties")]
        [Browsable(true)]
        public int ScheduleFromStart
        {
            get
            {
                return _ScheduleFromStart;
            }

            set
            {
                if (_ScheduleFromStart == value)
                {
                    return;
                }

                _ScheduleFromStart = value;
                RaisePropertyChanged("ScheduleFromStart");
            }
        }

        #endregion
        #region StatusDate

        /// <summary>
        /// Parsed with Convert.ToDateTime, which uses the current culture, and only stored.
        /// </summary>
        [DisplayName("Status Date")]
        [Category("Properties")]
        [Browsable(true)]
        public DateTime StatusDate
        {
            get
            {
                return _StatusDate;
            }

            set
            {
                if (_StatusDate == value)
                {
                    return;
                }

                _StatusDate = value;
                RaisePropertyChanged("StatusDate");
            }
        }

        #endregion
        #region CurrentDate

        [DisplayName("Current Date")]
        [Category("Properties")]
        [Browsable(true)]
        public DateTime CurrentDate
        {
            get
            {
                return _CurrentDate;
            }

            set
            {
                if (_CurrentDate == value)
                {
                    return;
                }

                _CurrentDate = value;
                RaisePropertyChanged("CurrentDate");
            }
        }

        #endregion
        #region SourceFile

        [DisplayName("Source File")]
        [Description("The source XML file")]
        [Category("Graphics")]
        [Browsable(true)]
        public string SourceFile
        {
            get
            {
                return _SourceFile;
            }

            set
            {
                if (_SourceFile == value)
                {
                    return;
                }

                _SourceFile = value;
                RaisePropertyChanged("SourceFile");
            }
        }

        #endregion
        #region MaxLevel

        /// <summary>
        /// Also consulted by CompressLevels, which removes groups deeper than this, and by
        /// AddLevelledChild, which folds tasks instead of nesting below it.
        /// </summary>
        [DisplayName("Max. Level")]
        [Description("The maximum level of WBS summary tasks to display")]
        [Category("Graphics")]
        [Browsable(true)]
        public int MaxLevel
        {
            get
            {
                return _MaxLevel;
            }

            set
            {
                if (_MaxLevel == value)
                {
                    return;
                }

                _MaxLevel = value;
                RaisePropertyChanged("MaxLevel");
            }
        }

        #endregion
        #region Levels

        /// <summary>
        /// Holds the same value as MaxLevel after an import.
        /// </summary>
        [DisplayName("Levels")]
        [Description("The highest level of WBS summary tasks in the project")]
        [Category("Graphics")]
        [Browsable(true)]
        public int Levels
        {
            get
            {
                return _Levels;
            }

            set
            {
                if (_Levels == value)
                {
                    return;
                }

                _Levels = value;
                RaisePropertyChanged("Levels");
            }
        }

        #endregion
        #region OutlineCodes

        /// <summary>
        /// Rebuilt from the OutlineCodes header element; AddProjectFromMSXml clears it before
        /// reading, so a second import does not append duplicates.
        /// </summary>
        [DisplayName("Outline Codes")]
        [Category("Collections")]
        [Browsable(false)]
        public ObservableCollection<OutlineCode> OutlineCodes
        {
            get { return _OutlineCodes; }
            set
            {
                if (value != _OutlineCodes)
                {
                    _OutlineCodes = value;
                    RaisePropertyChanged("OutlineCodes");
                }
            }
        }

        #endregion
        #region ExtendedAttributes

        /// <summary>
        /// Rebuilt from the ExtendedAttributes header element and cleared first, like OutlineCodes.
        /// </summary>
        [DisplayName("Extended Attributes")]
        [Category("Collections")]
        [Browsable(false)]
        public ObservableCollection<ExtendedAttribute> ExtendedAttributes
        {
            get { return _ExtendedAttributes; }
            set
            {
                if (value != _ExtendedAttributes)
                {
                    _ExtendedAttributes = value;
                    RaisePropertyChanged("ExtendedAttributes");
                }
            }
        }

        #endregion
        #region Calendars

        [DisplayName("Calendars")]
        [Category("Collections")]
        [Browsable(false)]
        public ObservableCollection<Calendar> Calendars
        {
            get { return _Calendars; }
            set
            {
                if (value != _Calendars)
                {
                    _Calendars = value;
                    RaisePropertyChanged("Calendars");
                }
            }
        }

        #endregion
        #region SelectedObject

        /// <summary>
        /// Raises SelectedObjectTasksAvailable on every real change, because that list depends on
        /// which kind of object is selected.
        /// </summary>
        [DisplayName("SelectedObject")]
        [Category("Properties")]
        [Browsable(false)]
        public object SelectedObject
        {
            get
            {
                return _SelectedObject;
            }

            set
            {
                if (_SelectedObject == value)
                {
                    return;
                }

                _SelectedObject = value;
                RaisePropertyChanged("SelectedObject");
                // Only a SummaryTaskVm updates SelectedSummaryTask; selecting this project or any
                // other object leaves the previous summary selection in place, and RefreshLevels
                // clears it separately.
                if (_SelectedObject is SummaryTaskVm)
                {
                    SelectedSummaryTask = (SummaryTaskVm)_SelectedObject;
                }
                RaisePropertyChanged("SelectedObjectTasksAvailable");
            }
        }

        #endregion
        #region PredecessorLinks

        /// <summary>
        /// Cleared and refilled by AddTasksFromMSXml; AssignPredecessors resolves the predecessor
        /// side of each link afterwards.
        /// </summary>
        public ObservableCollection<PredecessorLink> PredecessorLinks
        {
            get { return _PredecessorLinks; }
            set
            {
                if (value != _PredecessorLinks)
                {
                    _PredecessorLinks = value;
                    RaisePropertyChanged("PredecessorLinks");
                }
            }
        }

        #endregion
        #region Tasks

        /// <summary>
        /// Replacing the collection notifies every list derived from it. Adding or removing items
        /// inside the existing collection does not pass through this setter, so those names are
        /// raised again by Refresh instead.
        /// </summary>
        [DisplayName("Tasks")]
        [Category("Collections")]
        [Browsable(false)]
        public ObservableCollection<TaskVm> Tasks
        {
            get { return _Tasks; }
            set
            {
                if (_Tasks == value)
                {
                    return;
                }

                _Tasks = value;
                RaisePropertyChanged("Tasks");
                RaisePropertyChanged("SummaryTasks");
                RaisePropertyChanged("Activities");
                RaisePropertyChanged("Milestones");
                RaisePropertyChanged("TasksIncluded");
                RaisePropertyChanged("ActivitiesIncluded");
                RaisePropertyChanged("MilestonesIncluded");
                RaisePropertyChanged("TasksAvailable");
                RaisePropertyChanged("ActivitiesAvailable");
                RaisePropertyChanged("MilestonesAvailable");
                RaisePropertyChanged("SelectedObjectTasksAvailable");
            }
        }

        #endregion
        #region SelectedObjectTasksAvailable

        /// <summary>
        /// Returns the selected summary's available tasks, turning a null list into a new empty one
        /// so bindings never receive null; with anything other than a summary selected, it falls
        /// back to this project's TasksAvailable.
        /// </summary>
        [DisplayName("Selected Object Tasks")]
        [Category("Collections")]
        [Browsable(false)]
        public List<TaskVm> SelectedObjectTasksAvailable
        {
            get
            {
                if (SelectedObject is SummaryTaskVm)
                {
                    if((SelectedObject as SummaryTaskVm).TasksAvailable == null)
                        return new List<TaskVm>() { };
                    else 
                        return (SelectedObject as SummaryTaskVm).TasksAvailable;
                }
                else
                    return TasksAvailable;
            }
        }

        #endregion
        #region TasksIncluded

        /// <summary>
        /// Top-level non-summary tasks that touch the selected window, ends inclusive. With the
        /// window from day 10 to day 20, a task from day 5 to day 10 is kept (finish 10 ≥ 10) and
        /// one from day 21 to day 25 is dropped (start 21 &gt; 20). Include false returns an empty
        /// list; true and null both apply the filter.
        /// </summary>
        [DisplayName("Included Tasks")]
        [Category("Collections")]
        [Browsable(false)]
        public List<TaskVm> TasksIncluded
        {
            get
            {
                if (Include.HasValue)
                    if (!(bool)Include)
                        return new List<TaskVm>() { };
                return (from t in Tasks
                        where t.Parent == null &&
                        t.Summary == false &&
                        t.Start <= HighestSelectedDate &&
                        t.Finish >= LowestSelectedDate
                        select t).ToList();
            }
        }

        #endregion
        #region TasksSelected

        /// <summary>
        /// Same list as TasksIncluded; kept as a separate name for bindings.
        /// </summary>
        [DisplayName("Selected Tasks")]
        [Category("Collections")]
        [Browsable(false)]
        public List<TaskVm> TasksSelected
        {
            get
            {
                return TasksIncluded;
            }
        }

        #endregion
        #region TasksAvailable

        /// <summary>
        /// Expanded, this is just the project's own loose tasks. Collapsed, it also gathers the
        /// available tasks of every selected summary and of those summaries' available child
        /// summaries.
        /// </summary>
        [DisplayName("Available Tasks")]
        [Category("Collections")]
        [Browsable(false)]
        public List<TaskVm> TasksAvailable
        {
            get
            {
                if (IsExpanded)
                    return TasksSelected;
                // Union drops repeats, so a task reached through both a summary and its child
                // summary appears once; ToList builds a new list on each read.
                return TasksSelected.Union(SummaryTasksSelected.SelectMany(st => st.TasksAvailable).Union(SummaryTasksSelected.SelectMany(st => st.SummaryTasksAvailable).SelectMany(st => st.TasksAvailable))).ToList();
            }
        }

        #endregion
        #region WBSs

        /// <summary>
        /// Filled by AddTask with one task per distinct WBS code, the first task seen for that
        /// code.
        /// </summary>
        [DisplayName("WBSs")]
        [Category("Collections")]
        [Browsable(false)]
        public ObservableCollection<TaskVm> WBSs
        {
            get { return _WBSs; }
            set
            {
                if (value != _WBSs)
                {
                    _WBSs = value;
                    RaisePropertyChanged("WBSs");
                }
            }
        }

        #endregion
        #region Activities

        /// <summary>
        /// All non-summary, non-milestone tasks, ignoring the window, Include and nesting; ToString
        /// reports its count.
        /// </summary>
        [DisplayName("Activities")]
        [Category("Filters")]
        [Browsable(false)]
        public List<TaskVm> Activities
        {
            get
            {
                return (from t in Tasks
                        where t.Milestone == false &&
                            t.Summary == false
                        select t).ToList();
            }
        }

        #endregion
        #region Milestones

        /// <summary>
        /// All non-summary milestones, ignoring the window, Include and nesting.
        /// </summary>
        [DisplayName("Milestones")]
        [Category("Filters")]
        [Browsable(false)]
        public List<TaskVm> Milestones
        {
            get
            {
                return (from t in Tasks
                        where t.Milestone == true &&
                            t.Summary == false
                        select t).ToList();
            }
        }

        #endregion
        #region SummaryTasks

        /// <summary>
        /// Also raises ChildSummaryTasks, since that query reads this collection.
        /// </summary>
        [DisplayName("Summary Tasks")]
        [Category("Collections")]
        [Browsable(false)]
        public ObservableCollection<SummaryTaskVm> SummaryTasks
        {
            get { return _SummaryTasks; }
            set
            {
                if (value != _SummaryTasks)
                {
                    _SummaryTasks = value;
                    RaisePropertyChanged("SummaryTasks");
                    RaisePropertyChanged("ChildSummaryTasks");
                }
            }
        }

        #endregion
        #region SummaryTasksAvailable

        /// <summary>
        /// Groups to show at this project's level. Expanded with KeepSummaries, it is
        /// SummaryTasksSelected as is; collapsed, it is empty.
        /// </summary>
        [DisplayName("Available Summary Tasks")]
        [Category("Collections")]
        [Browsable(false)]
        public List<SummaryTaskVm> SummaryTasksAvailable
        {
            get
            {
                if (IsExpanded)
                {
                    if (KeepSummaries)
                        return SummaryTasksSelected;
                    // Without KeepSummaries, each expanded group that has selected child groups is
                    // replaced by those children's available groups. With S1 collapsed and S2
                    // expanded over selected C1 and C2, the result is S1 plus what S2 returns as
                    // available, which holds C1 and C2 or their own replacements.
                    return SummaryTasksSelected.Where(st => !st.IsExpanded || st.SummaryTasksSelected.Count == 0).Union(SummaryTasksSelected.Where(st => st.IsExpanded && st.SummaryTasksSelected.Count > 0).SelectMany(st => st.SummaryTasksAvailable)).ToList();
                }
                else return new List<SummaryTaskVm>() { };
            }
        }

        #endregion
        #region SummaryTaskShapes

        /// <summary>
        /// Groups whose ShapeExists flag is set; Refresh raises this name at its end.
        /// </summary>
        [DisplayName("Summary Task Shapes")]
        [Category("Collections")]
        [Browsable(false)]
        public List<SummaryTaskVm> SummaryTaskShapes
        {
            get
            {
                return (from t in SummaryTasks
                        where t.ShapeExists
                        select t).ToList();
            }
        }

        #endregion
        #region SummaryTasksVisibility

        /// <summary>
        /// Visible only when at least one group is selected; Refresh raises this name so the view
        /// re-reads it.
        /// </summary>
        [Browsable(false)]
        public Visibility SummaryTasksVisibility
        {
            get
            {
                if (SummaryTasksSelected.Count > 0)
                    return Visibility.Visible;
                return Visibility.Collapsed;
            }
        }

        #endregion
        #region ActivitiesVisibility

        /// <summary>
        /// Visible only when ActivitiesSelected is non-empty; raised by Refresh.
        /// </summary>
        [Browsable(false)]
        public Visibility ActivitiesVisibility
        {
            get
            {
                if (ActivitiesSelected.Count > 0)
                    return Visibility.Visible;
                return Visibility.Collapsed;
            }
        }

        #endregion
        #region MilestonesVisibility

        /// <summary>
        /// Visible only when MilestonesSelected is non-empty; raised by Refresh.
        /// </summary>
        [Browsable(false)]
        public Visibility MilestonesVisibility
        {
            get
            {
                if (MilestonesSelected.Count > 0)
                    return Visibility.Visible;
                return Visibility.Collapsed;
            }
        }
        #endregion
        #region EditTimelineVisibility

        /// <summary>
        /// Fixed at Visible; no state in this class changes it.
        /// </summary>
        [Browsable(false)]
        public Visibility EditTimelineVisibility
        {
            get
            {
                return Visibility.Visible;
            }
        }

        #endregion
        #region ViewTimelineVisibility

        /// <summary>
        /// Fixed at Collapsed; no state in this class changes it.
        /// </summary>
        [Browsable(false)]
        public Visibility ViewTimelineVisibility
        {
            get
            {
                return Visibility.Collapsed;
            }
        }

        #endregion
        #region EditableDates

        /// <summary>
        /// Fixed at true; no state in this class changes it.
        /// </summary>
        [Browsable(false)]
        public bool EditableDates
        {
            get
            {
                return true;
            }
        }
        #endregion
        #region SelectedSummaryTask

        /// <summary>
        /// Also raises SelectedObjectTasksAvailable, so views bound to the selection's tasks
        /// refresh whenever the summary changes.
        /// </summary>
        [DisplayName("Selected Summary Task")]
        [Category("Collections")]
        [Browsable(false)]
        public SummaryTaskVm SelectedSummaryTask
        {
            get
            {
                return _SelectedSummaryTask;
            }

            set
            {
                if (value == _SelectedSummaryTask)
                {
                    return;
                }

                _SelectedSummaryTask = value;
                RaisePropertyChanged("SelectedSummaryTask");
                RaisePropertyChanged("SelectedObjectTasksAvailable");
            }
        }

		#endregion
		#region HasOutlines

		/// <summary>
		/// Read by bindings only; AddTasksFromMSXml sets it false and nothing in this class sets it
		/// back to true.
		/// </summary>
		[Browsable(false)]
		public bool HasOutlines
		{
			get
			{
				return _HasOutlines;
			}

			set
			{
				if (value != _HasOutlines)
				{
					_HasOutlines = value;
					RaisePropertyChanged("HasOutlines");
				}
			}
		}

		#endregion
        #region UseWBS

        [Browsable(false)]
        public bool UseWBS
        {
            get
            {
                return _UseWBS;
            }

            set
            {
                if (value != _UseWBS)
                {
                    _UseWBS = value;
                    RaisePropertyChanged("UseWBS");
                }
            }
        }

        #endregion
        #region IsExpanded

        /// <summary>
        /// A real change calls Refresh, because TasksAvailable and SummaryTasksAvailable switch
        /// their whole rule on this flag.
        /// </summary>
        [Browsable(false)]
        public bool IsExpanded
        {
            get
            {
                return _IsExpanded;
            }

            set
            {
                if (value != _IsExpanded)
                {
                    _IsExpanded = value;
                    RaisePropertyChanged("IsExpanded");
                    Refresh(false);
                }
            }
        }

        #endregion
        #region IsSelected

        /// <summary>
        /// Becoming selected puts this project into SelectedObject; becoming unselected leaves
        /// SelectedObject alone.
        /// </summary>
        [Browsable(false)]
        public bool IsSelected
        {
            get
            {
                return _IsSelected;
            }

            set
            {
                if (value != _IsSelected)
                {
                    _IsSelected = value;
                    RaisePropertyChanged("IsSelected");
                    if (_IsSelected)
                        SelectedObject = this;
                }
            }
        }

        #endregion
        #region KeepSummaries

        /// <summary>
        /// No refresh runs here; the new value takes effect the next time SummaryTasksAvailable is
        /// read.
        /// </summary>
        [Browsable(false)]
        public bool KeepSummaries
        {
            get
            {
                return _KeepSummaries;
            }

            set
            {
                if (value != _KeepSummaries)
                {
                    _KeepSummaries = value;
                    RaisePropertyChanged("KeepSummaries");
                }
            }
        }

        #endregion
        #region IsProcessed

        /// <summary>
        /// Nothing in this class sets it to true; Refresh and the selected-date setters set it to
        /// false.
        /// </summary>
        [Browsable(false)]
        public bool IsProcessed
        {
            get
            {
                return _IsProcessed;
            }

            set
            {
                if (value != _IsProcessed)
                {
                    _IsProcessed = value;
                    RaisePropertyChanged("IsProcessed");
                }
            }
        }

        #endregion
        #region IsEmpty

        /// <summary>
        /// IsEmpty, NoTasks and NoLinks are stored and notified only; the parsing methods in this
        /// class do not set them.
        /// </summary>
        [Browsable(false)]
        public bool IsEmpty
        {
            get
            {
                return _IsEmpty;
            }

            set
            {
                if (_IsEmpty == value)
                {
                    return;
                }

                _IsEmpty = value;
                RaisePropertyChanged("IsEmpty");
            }
        }

        #endregion
        #region NoTasks

        [Browsable(false)]
        public bool NoTasks
        {
            get
            {
                return _NoTasks;
            }

            set
            {
                if (_NoTasks == value)
                {
                    return;
                }

                _NoTasks = value;
                RaisePropertyChanged("NoTasks");
            }
        }

        #endregion
        #region NoLinks

        [Browsable(false)]
        public bool NoLinks
        {
            get
            {
                return _NoLinks;
            }

            set
            {
                if (_NoLinks == value)
                {
                    return;
                }

                _NoLinks = value;
                RaisePropertyChanged("NoLinks");
            }
        }

        #endregion
        #region InDocument

        /// <summary>
        /// Decides whether ImportMSProject and AddProjectFromMSXml use DocumentVm or AppVm as the
        /// XML source and store.
        /// </summary>
        [Browsable(false)]
        public bool InDocument
        {
            get
            {
                return _InDocument;
            }

            set
            {
                if (value != _InDocument)
                {
                    _InDocument = value;
                    RaisePropertyChanged("InDocument");
                }
            }
        }

        #endregion
        #region DocumentVm

        /// <summary>
        /// Unlike most setters this one has no equality check, so every assignment raises a change,
        /// even with the same object.
        /// </summary>
        [Browsable(false)]
        public DocumentVm DocumentVm
        {
            get { return _DocumentVm; }
            set
            {
                _DocumentVm = value;
                RaisePropertyChanged("DocumentVm");
            }
        }

        #endregion
        #region IsBusy

        /// <summary>
        /// Set true around the Include cascade and diagram creation and during RefreshLevels; while
        /// true, Include changes do not cascade to summaries.
        /// </summary>
        [Browsable(false)]
        public bool IsBusy
        {
            get
            {
                return _IsBusy;
            }

            set
            {
                if (value != _IsBusy)
                {
                    _IsBusy = value;
                    RaisePropertyChanged("IsBusy");
                }
            }
        }

        #endregion
        #region IsTriState

        /// <summary>
        /// True when at least one summary group exists; the Include setter treats null differently
        /// in that case.
        /// </summary>
        [Browsable(false)]
        public bool IsTriState
        {
            get
            {
                return SummaryTasks.Count() > 0;
            }
        }

        #endregion
        #region Include

        /// <summary>
        /// A real change stores the value, may cascade it to every group, and always ends with
        /// Refresh.
        /// </summary>
        [Browsable(false)]
        public bool? Include
        {
            get
            {
                return _Include;
            }

            set
            {
                if (_Include != value)
                {
                    // Writing null while groups exist flips the previous value instead of storing
                    // null: from true it becomes false, from false it becomes true. With no
                    // groups, null is stored as given.
                    bool? previousIncludeState = _Include;
                    _Include = value;
                    if (_Include == null)
                    {
                        if (SummaryTasks.Count > 0)
                        {
                            _Include = previousIncludeState == null ? (bool?)null : !(bool)previousIncludeState;
                        }
                    }


                    RaisePropertyChanged("Include");
                    // The cascade only runs for a non-null result and when no cascade is already
                    // in progress; a null result leaves each group's own Include untouched.
                    if (_Include != null && _Include != null && !IsBusy)
                    {
                        if (IsTriState && _Include != null || !IsTriState)
                        {
                            IsBusy = true;
                            foreach (SummaryTaskVm st in SummaryTasks)
                            {
                                // Each group's busy flag is forced on while its Include is set and
                                // then put back, so a group that was already busy stays busy
                                // afterwards.
                                bool busy = st.IsBusy;
                                st.IsBusy = true;
                                st.Include = _Include == null ? false : (bool)_Include;
                                st.IsBusy = busy;
                            }
                            IsBusy = false;
                        }
                    }
                    // Runs after every real change, whether or not the cascade ran, so derived
                    // lists and the time table catch up.
                    Refresh(true);
                }


            }
        }
        #endregion
        #region MinimumTotalSlack

        /// <summary>
        /// Lowest TotalSlack over all tasks, 0 for an empty list; values are the parser's results
        /// after its integer division.
        /// </summary>
        [DisplayName("MinimumTotalSlack")]
        [Category("Views")]
        [Browsable(false)]
        public int MinimumTotalSlack
        {
            get
            {
                if (Tasks.Count == 0)
                    return 0;
                return Tasks.Min(t => t.TotalSlack);
            }
        }

        #endregion
        #region MaximumTotalSlack

        /// <summary>
        /// Highest TotalSlack over all tasks, 0 for an empty list.
        /// </summary>
        [DisplayName("MaximumTotalSlack")]
        [Category("Views")]
        [Browsable(false)]
        public int MaximumTotalSlack
        {
            get
            {
                if (Tasks.Count == 0)
                    return 0;
                return Tasks.Max(t => t.TotalSlack);
            }
        }
        #endregion
        #region ThisProject

        /// <summary>
        /// Builds a new one-item list holding this project on every read, so it can be bound where
        /// a list is expected.
        /// </summary>
        [DisplayName("This Project")]
        [Category("Views")]
        [Browsable(false)]
        public List<ProjectVm> ThisProject
        {
            get
            {
                return new List<ProjectVm> { this };
            }
        }

        #endregion
        #region ChildSummaryTasks

        /// <summary>
        /// Top-level groups ordered by start date. The query is lazy and runs again each time it is
        /// enumerated, so it always reflects the current SummaryTasks.
        /// </summary>
        [DisplayName("Child Summary Tasks")]
        [Category("Filters")]
        [Browsable(false)]
        public IOrderedEnumerable<SummaryTaskVm> ChildSummaryTasks
        {
            get
            {
                return from o in SummaryTasks
                       where o.Parent == null
                       orderby o.StartDate
                       select o;
            }
        }

        #endregion
        #region ActivitiesIncluded

        /// <summary>
        /// Non-milestones from TasksIncluded sorted by Row; returns a fresh empty list when there
        /// are none.
        /// </summary>
        [Browsable(false)]
        public List<TaskVm> ActivitiesIncluded
        {
            get
            {
                if (!TasksIncluded.Any(t => t.Milestone == false))
                    return new List<TaskVm>();
                return (from o in (from t in TasksIncluded
                        where t.Milestone == false
                        select t)
                        orderby o.Row
                        select o).ToList();
            }
        }

        #endregion
        #region MilestonesIncluded

        /// <summary>
        /// Milestones from TasksIncluded sorted by Row; returns a fresh empty list when there are
        /// none.
        /// </summary>
        [Browsable(false)]
        public List<TaskVm> MilestonesIncluded
        {
            get
            {
                if (!TasksIncluded.Any(t => t.Milestone == true))
                    return new List<TaskVm>();
                return (from o in (from t in TasksIncluded
                        where t.Milestone == true
                        select t)
                        orderby o.Row
                        select o).ToList();
            }
        }

        #endregion
        #region SummaryTasksIncluded

        /// <summary>
        /// Top-level groups that have at least one included child group or included task, sorted by
        /// Row. Groups with no parent but nothing included are left out.
        /// </summary>
        [Browsable(false)]
        public List<SummaryTaskVm> SummaryTasksIncluded
        {
            get
            {
                if (!SummaryTasks.Any(t => t.Parent == null))
                    return new List<SummaryTaskVm>();
                return (from o in (from o in SummaryTasks
                                   where o.Parent == null &&
                                        (o.SummaryTasksIncluded.Count > 0 ||
                                            o.TasksIncluded.Count > 0)
                                   select o)
                        orderby o.Row
                        select o).ToList();
            }
        }

        #endregion
        #region ActivitiesSelected

        /// <summary>
        /// Same list as ActivitiesIncluded; the window filter already applied there.
        /// </summary>
        [Browsable(false)]
        public List<TaskVm> ActivitiesSelected
        {
            get
            {
                return ActivitiesIncluded;
            }
        }

        #endregion
        #region ActivitiesAvailable

        /// <summary>
        /// Non-milestones from TasksAvailable, so collapsing the project also pulls group
        /// activities into this list.
        /// </summary>
        [DisplayName("Available Activities")]
        [Category("Collections")]
        [Browsable(false)]
        public List<TaskVm> ActivitiesAvailable
        {
            get
            {
                return TasksAvailable.Where(t => t.Milestone == false).ToList();
            }
        }

        #endregion
        #region MilestonesSelected

        /// <summary>
        /// Same list as MilestonesIncluded.
        /// </summary>
        [Browsable(false)]
        public List<TaskVm> MilestonesSelected
        {
            get
            {
                return MilestonesIncluded;
            }
        }

        #endregion
        #region MilestonesAvailable

        /// <summary>
        /// Milestones from TasksAvailable.
        /// </summary>
        [DisplayName("Available Milestones")]
        [Category("Collections")]
        [Browsable(false)]
        public List<TaskVm> MilestonesAvailable
        {
            get
            {
                return TasksAvailable.Where(t => t.Milestone == true).ToList();
            }
        }

        #endregion
        #region SummaryTasksSelected

        /// <summary>
        /// Narrows SummaryTasksIncluded to groups that touch the selected window, ends inclusive,
        /// and still have selected content of their own, then sorts by Y.
        /// </summary>
        [Browsable(false)]
        public List<SummaryTaskVm> SummaryTasksSelected
        {
            get
            {
                return SummaryTasksIncluded.Where(o => o.StartDate <= HighestSelectedDate
                                && o.EndDate >= LowestSelectedDate
                                && (o.SummaryTasksSelected.Count > 0 || o.MilestonesSelected.Count > 0 || o.ActivitiesSelected.Count > 0)
                            ).OrderBy(m => m.Y).ToList();
            }
        }

        #endregion
        #region SummaryTasksSelectedOrdered

        /// <summary>
        /// Sorts by Column and then by Row; because LINQ ordering is stable, the result is by Row,
        /// with items in the same row kept in Column order. Rows 2/col 1, 1/col 3 and 1/col 2 come
        /// out as 1/2, 1/3, 2/1.
        /// </summary>
        [Browsable(false)]
        public List<SummaryTaskVm> SummaryTasksSelectedOrdered
        {
            get
            {
                return (from o in
                            (SummaryTasksSelected.OrderBy(o => o.Column)).OrderBy(o => o.Row)
                        select o).ToList();
            }
        }

        #endregion
        #region LowestIncludedDate

        /// <summary>
        /// Earliest date reached by included content inside the window. Loose top-level tasks count
        /// only when Include is true; top-level included groups are then weighed against them, and
        /// any exception is reported and falls through to the fallback below.
        /// </summary>
        [DisplayName("Lowest Included Date")]
        [Category("Range")]
        [ReadOnly(true)]
        [Browsable(true)]
        public DateTime LowestIncludedDate
        {
            get
            {
                DateTime result = DateTime.MaxValue;
                try
                {
                    if (SummaryTasks.Count > 0 || Tasks.Count > 0)
                    {
                        if (Include != null)
                        {
                            if (Include == true)
                            {
                                // Only loose top-level activities that overlap the selected window
                                // count here. The overlap test is strict (< and >), so a task
                                // finishing exactly on LowestSelectedDate is left out.
                                if (Tasks.Where(t => t.Parent == null &&
                                    t.Summary == false &&
                                    t.Start < HighestSelectedDate &&
                                    t.Finish > LowestSelectedDate).ToList().Count > 0)
                                {
                                    result = (from t in Tasks
                                              where t.Parent == null &&
                                              t.Summary == false &&
                                              t.Start < HighestSelectedDate &&
                                              t.Finish > LowestSelectedDate
                                              select t.Start).Min();
                                }
                            }
                        }
                        // The query is lazy, so each Count and Min below runs it again against the
                        // current groups.
                        var includedSummaryTasks = from s in SummaryTasks
                                                   where s.Parent == null &&
                                                   s.Include == true
                                                   select s;

                        if (includedSummaryTasks.Count() > 0)
                        {
                            try
                            {
                                if(includedSummaryTasks.Count(s => s.StartDate < HighestSelectedDate && s.EndDate > LowestSelectedDate) > 0)
                                {
                                    DateTime resultTest = (from s in includedSummaryTasks
                                            where s.StartDate < HighestSelectedDate && s.EndDate > LowestSelectedDate
                                            select s.LowestIncludedDate).Min();
                                    // A group date replaces the task date only if it is earlier
                                    // and either at or before the window start or no task date was
                                    // found. With the window starting on day 3 and tasks giving
                                    // day 5, a group date of day 4 is refused and day 5 stays; day
                                    // 2 is taken.
                                    if (resultTest < result)
                                    {
                                        if (resultTest <= LowestSelectedDate || result == DateTime.MaxValue)
                                        {
                                            result = resultTest;
                                        }
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                new ExceptionHandler().HandleException(e, "ProjectVm.LowestIncludedDate", true);
                            }
                        }
                    }
                }
                catch (Exception exc)
                {
                    new ExceptionHandler().HandleException(exc, "ProjectVm.LowestIncludedDate", true);
                }
                // Nothing found, or an exception occurred: the later of the project StartDate and
                // the window start is returned. With the project starting on day 1 and the window
                // on day 3, the result is day 3.
                if (result.Equals(DateTime.MaxValue))
                {
                    if (StartDate > LowestSelectedDate)
                        return StartDate;
                    return LowestSelectedDate;

                }
                return result;
            }
            // Stores the value and raises this name and its OA twin, which makes bindings read the
            // computed getter again.
            set
            {
                if (_LowestIncludedDate == value)
                {
                    return;
                }

                _LowestIncludedDate = value;
                RaisePropertyChanged("LowestIncludedDate");
                RaisePropertyChanged("LowestIncludedOADate");
            }
        }

        #endregion
        #region HighestIncludedDate

        /// <summary>
        /// Mirror of LowestIncludedDate: latest finish of included loose tasks when Include is
        /// true, weighed against included top-level groups, with the same exception handling.
        /// </summary>
        [DisplayName("Highest Included Date")]
        [Category("Range")]
        [ReadOnly(true)]
        [Browsable(true)]
        public DateTime HighestIncludedDate
        {
            get
            {
                DateTime result = DateTime.MinValue;
                try
                {
                    if (SummaryTasks.Count > 0 || Tasks.Count > 0)
                    {
                        if (Include != null)
                        {
                            if (Include == true)
                            {
                                if (Tasks.Where(t => t.Parent == null &&
                                    t.Summary == false &&
                                    t.Start < HighestSelectedDate &&
                                    t.Finish > LowestSelectedDate).ToList().Count > 0)
                                {
                                    result = (from t in Tasks
                                              where t.Parent == null &&
                                              t.Summary == false &&
                                              t.Start < HighestSelectedDate &&
                                              t.Finish > LowestSelectedDate
                                              select t.Finish).Max();
                                }
                            }
                        }
                        var includedSummaryTasks = from s in SummaryTasks
                                                   where s.Parent == null &&
                                                   s.Include == true
                                                   select s;

                        if (includedSummaryTasks.Count() > 0)
                        {
                            try
                            {
                                if (includedSummaryTasks.Count(s => s.StartDate < HighestSelectedDate && s.EndDate > LowestSelectedDate) > 0)
                                {
                                    DateTime resultTest = (from s in includedSummaryTasks
                                                           where s.StartDate < HighestSelectedDate && s.EndDate > LowestSelectedDate
                                                           select s.HighestIncludedDate).Max();
                                    // A group date replaces the task date only if it is later and
                                    // either at or after the window end or no task date was found.
                                    // With the window ending on day 20 and tasks giving day 18, a
                                    // group date of day 19 is refused and day 22 is taken.
                                    if (resultTest > result)
                                    {
                                        if (resultTest >= HighestSelectedDate || result == DateTime.MinValue)
                                        {
                                            result = resultTest;
                                        }
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                new ExceptionHandler().HandleException(e, "ProjectVm.HighestIncludedDate", true);
                            }
                        }
                    }
                }
                catch (Exception exc)
                {
                    new ExceptionHandler().HandleException(exc, "ProjectVm.HighestIncludedDate", true);
                }
                // Nothing found: the earlier of the project FinishDate and the window end is
                // returned, keeping the result inside both.
                if (result.Equals(DateTime.MinValue))
                {
                    if (FinishDate < HighestSelectedDate)
                        return FinishDate;
                    return HighestSelectedDate;

                }
                return result;
            }
            // Stores the value and raises this name and its OA twin so bindings read the computed
            // getter again.
            set
            {
                if (_HighestIncludedDate == value)
                {
                    return;
                }

                _HighestIncludedDate = value;
                RaisePropertyChanged("HighestIncludedDate");
                RaisePropertyChanged("HighestIncludedOADate");
            }
        }

        #endregion
        #region LowestIncludedOADate

        /// <summary>
        /// Clamps the computed date at the fixed floor date before converting; the included-date
        /// getter runs once for the test and again for the result.
        /// </summary>
        [Browsable(false)]
        public double LowestIncludedOADate
        {
            get
            {
                if (LowestIncludedDate > new DateTime(1900, 1, 1))
                    return LowestIncludedDate.ToOADate();
                else
                    return new DateTime(1900, 1, 1).ToOADate();
            }
        }

        #endregion
        #region HighestIncludedOADate

        /// <summary>
        /// Same clamp as LowestIncludedOADate, applied to the computed highest date.
        /// </summary>
        [Browsable(false)]
        public double HighestIncludedOADate
        {
            get
            {
                if (HighestIncludedDate > new DateTime(1900, 1, 1))
                    return HighestIncludedDate.ToOADate();
                else
                    return new DateTime(1900, 1, 1).ToOADate();
            }
        }

        #endregion
        #region LowestSelectedDate

        /// <summary>
        /// A real change syncs the OA twin, moves the time table's selected start, marks the
        /// project unprocessed, refreshes, and renotifies the computed start.
        /// </summary>
        [DisplayName("Lowest Selected Date")]
        [Category("Range")]
        [ReadOnly(true)]
        [Browsable(true)]
        public DateTime LowestSelectedDate
        {
            get
            {
                return _LowestSelectedDate;
            }

            set
            {
                if (_LowestSelectedDate == value)
                {
                    return;
                }

                _LowestSelectedDate = value;
                RaisePropertyChanged("LowestSelectedDate");
                // Setting the twin calls back into this setter with the converted date, which ends
                // at the equality check once both hold the same moment.
                if (LowestSelectedOADate != _LowestSelectedDate.ToOADate())
                {
                    LowestSelectedOADate = _LowestSelectedDate.ToOADate();
                }
                // Each link of the chain is checked for null, so with no document, page or time
                // table the push is skipped; the value is written only when it differs.
                if (DocumentVm != null)
                    if (DocumentVm.ActivePageVm != null)
                        if (DocumentVm.ActivePageVm.TimeTableVm != null)
                            if (DocumentVm.ActivePageVm.TimeTableVm.SelectedStart != _LowestSelectedDate)
                                DocumentVm.ActivePageVm.TimeTableVm.SelectedStart = _LowestSelectedDate;
                // Refresh must run after the window is stored, because every derived list it
                // announces reads the new window.
                IsProcessed = false;
                Refresh(false);
                RaisePropertyChanged("LowestIncludedDate");
                RaisePropertyChanged("LowestIncludedOADate");

            }
        }

        #endregion
        #region HighestSelectedDate

        /// <summary>
        /// Same steps as LowestSelectedDate for the end of the window; errors while syncing the
        /// twin or the time table are reported but do not stop the refresh below.
        /// </summary>
        [DisplayName("Highest Selected Date")]
        [Category("Range")]
        [ReadOnly(true)]
        [Browsable(true)]
        public DateTime HighestSelectedDate
        {
            get
            {
                return _HighestSelectedDate;
            }

            set
            {
                if (_HighestSelectedDate == value)
                {
                    return;
                }

                try
                {
                    _HighestSelectedDate = value;
                    RaisePropertyChanged("HighestSelectedDate");
                    try
                    {
                        if (HighestSelectedOADate != _HighestSelectedDate.ToOADate())
                        {
                            HighestSelectedOADate = _HighestSelectedDate.ToOADate();
                        }
                        if (DocumentVm != null)
                            if (DocumentVm.ActivePageVm != null)
                                if (DocumentVm.ActivePageVm.TimeTableVm != null)
                                    if (DocumentVm.ActivePageVm.TimeTableVm.SelectedFinish != _HighestSelectedDate)
                                        DocumentVm.ActivePageVm.TimeTableVm.SelectedFinish = _HighestSelectedDate;
                    }
                    catch (Exception e1)
                    {
                        new ExceptionHandler().HandleException(e1, "Project.HighestSelectedDate(1)", true);
                    }
                }
                catch (Exception e2)
                {
                    new ExceptionHandler().HandleException(e2, "Project.HighestSelectedDate", true);
                }
                // Runs even if syncing failed, so derived lists still follow the new window end.
                IsProcessed = false;
                Refresh(false);
                RaisePropertyChanged("HighestIncludedDate");
                RaisePropertyChanged("HighestIncludedOADate");

            }
        }

        #endregion
        #region LowestSelectedOADate

        /// <summary>
        /// FromOADate throws ArgumentException for values outside its range; that exception is not
        /// caught here and passes to whoever set the value.
        /// </summary>
        [DisplayName("Lowest Selected OA Date")]
        [Category("Range")]
        [ReadOnly(true)]
        [Browsable(false)]
        public double LowestSelectedOADate
        {
            get
            {
                return _LowestSelectedOADate;
            }

            set
            {
                if (_LowestSelectedOADate == value)
                {
                    return;
                }

                _LowestSelectedOADate = value;
                RaisePropertyChanged("LowestSelectedOADate");
                if (LowestSelectedDate != DateTime.FromOADate(_LowestSelectedOADate))
                    LowestSelectedDate = DateTime.FromOADate(_LowestSelectedOADate);
            }
        }

        #endregion
        #region HighestSelectedOADate

        /// <summary>
        /// Unlike its low twin, this setter assigns HighestSelectedDate without comparing first;
        /// that setter's own equality check stops the loop.
        /// </summary>
        [DisplayName("Highest Selected OA Date")]
        [Category("Range")]
        [ReadOnly(true)]
        [Browsable(false)]
        public double HighestSelectedOADate
        {
            get
            {
                return _HighestSelectedOADate;
            }

            set
            {
                if (_HighestSelectedOADate == value)
                {
                    return;
                }

                _HighestSelectedOADate = value;
                RaisePropertyChanged("HighestSelectedOADate");
                HighestSelectedDate = DateTime.FromOADate(_HighestSelectedOADate);
            }
        }

        #endregion
        #region CurrentProgress

        /// <summary>
        /// Progress figure written by the worker's ProgressChanged handler (0 to 99) and by
        /// ExecuteCommandCreateDiagram (0, 5, 95); every assignment raises a change, even an equal
        /// value.
        /// </summary>
        [Browsable(false)]
        public double CurrentProgress
        {
            get
            {
                return _currentProgress;
            }
            set
            {
                _currentProgress = value;
                RaisePropertyChanged("CurrentProgress");
            }
        }

        #endregion
        #region CurrentMessage

        /// <summary>
        /// Status text shown during work; every assignment raises a change, even an equal value.
        /// </summary>
        [Browsable(false)]
        public string CurrentMessage
        {
            get
            {
                return _currentMessage;
            }
            set
            {
                _currentMessage = value;
                RaisePropertyChanged("CurrentMessage");
            }
        }
        #endregion
        #region FontStyle

        /// <summary>
        /// FontStyle, FontWeight and FontColor are fixed values with no backing state.
        /// </summary>
        public FontStyle FontStyle
        {
            get
            {
                return FontStyles.Normal;
            }
        }

        #endregion
        #region FontWeight

        public FontWeight FontWeight
        {
            get
            {
                return FontWeights.Bold;
            }
        }

        #endregion
        #region FontColor

        public SolidColorBrush FontColor
        {
            get
            {
                return Brushes.Black;
            }
        }

        #endregion
        #region Color

        /// <summary>
        /// A new brush from a fixed RGB triple is built on every read, so each binding gets its own
        /// instance.
        /// </summary>
        public SolidColorBrush Color
        {
            get
            {
                return new SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 112, 192));
            }
        }

        #endregion
        #region Visibility

        [Browsable(false)]
        public Visibility Visibility
        {
            get { return _Visibility; }
            set
            {
                if (value != _Visibility)
                {
                    _Visibility = value;
                    RaisePropertyChanged("Visibility");
                }
            }
        }

        #endregion
		#endregion
		#region Constructors

		public ProjectVm()
		{
            Initialize();
		}

        /// <summary>
        /// AppVm is stored before Initialize runs, so an application view model is in place before
        /// the collections and commands are set up.
        /// </summary>
        public ProjectVm(ApplicationVm appVm)
        {
            AppVm = appVm;
            Initialize();
        }

        /// <summary>
        /// Runs on the finalizer thread when the object is collected; both references are cleared
        /// through their setters, which raise change notifications.
        /// </summary>
        ~ProjectVm()
        {
            AppVm = null;
            DocumentVm = null;
        }

		#endregion
		#region Private Methods

        /// <summary>
        /// Order: fresh collections first, then commands, then the worker. Any exception is
        /// reported, and the members after the failing step stay unset.
        /// </summary>
        private void Initialize()
        {
            try
            {
                OutlineCodes = new ObservableCollection<OutlineCode>();
                ExtendedAttributes = new ObservableCollection<ExtendedAttribute>();
                Calendars = new ObservableCollection<Calendar>();
                Tasks = new ObservableCollection<TaskVm>();
                WBSs = new ObservableCollection<TaskVm>();
                SummaryTasks = new ObservableCollection<SummaryTaskVm>();


                // Each command's predicate reads its _canExecute field when the command is asked,
                // not when it is built, so later changes to a flag take effect.
                CommandIncludeAll = new RelayCommand(ExecuteCommandIncludeAll, () => _canExecuteCommandIncludeAll);
                CommandIncludeNone = new RelayCommand(ExecuteCommandIncludeNone, () => _canExecuteCommandIncludeNone);
                CommandPreviewTimeline = new RelayCommand(ExecuteCommandPreviewTimeline, () => _canExecuteCommandPreviewTimeline);
                CommandCreateDiagram = new RelayCommand(ExecuteCommandCreateDiagram, () => _canExecuteCommandCreateDiagram);
                CommandCancelDiagram = new RelayCommand(ExecuteCommandCancelDiagram, () => _canExecuteCommandCancelDiagram);
                CommandOpenSummaryTasks = new RelayCommand(ExecuteCommandOpenSummaryTasks, () => _canExecuteCommandOpenSummaryTasks);
                CommandOpenMilestones = new RelayCommand(ExecuteCommandOpenMilestones, () => _canExecuteCommandOpenMilestones);
                CommandOpenActivities = new RelayCommand(ExecuteCommandOpenActivities, () => _canExecuteCommandOpenActivities);
                CommandOpenTimeline = new RelayCommand(ExecuteCommandOpenTimeline, () => _canExecuteCommandOpenTimeline);
                CommandSummarizeTasksXml = new RelayCommand(ExecuteCommandSummarizeTasksXml, () => _canExecuteCommandSummarizeTasksXml);

                // Cancellation and progress reporting are switched on here because
                // ExecuteCommandCancelDiagram and the DoWork loop rely on both.
                _worker = new BackgroundWorker();
                _worker.WorkerSupportsCancellation = true;
                _worker.WorkerReportsProgress = true;
                _worker.DoWork += new DoWorkEventHandler(_worker_DoWork);
                _worker.ProgressChanged += new ProgressChangedEventHandler(_worker_ProgressChanged);
                _worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_worker_RunWorkerCompleted);
            }
            catch (Exception exc)
            {
                new ExceptionHandler().HandleException(exc, "ProjectVm", true);
            }
        }

        public void SetLowestIncludedDate()
        {

        }

        public void SetHighestIncludedDate()
        {

        }

        /// <summary>
        /// Re-announces derived lists, pushes the computed included range into the active time
        /// table, marks the project unprocessed, refreshes every group, and then announces the
        /// lists that depend on group state.
        /// </summary>
        public void Refresh(bool updateIncludedDates)
        {
            try
            {
                RaisePropertyChanged("OrderedChildren");
                RaisePropertyChanged("SummaryTasksIncluded");
                RaisePropertyChanged("SummaryTasksSelected");
                RaisePropertyChanged("MilestonesIncluded");
                RaisePropertyChanged("MilestonesSelected");
                RaisePropertyChanged("ActivitiesIncluded");
                RaisePropertyChanged("ActivitiesSelected");
                
                // The included-date getters run here, so the time table gets a fresh computation
                // of both ends of the range.
                if (DocumentVm != null)
                    if (DocumentVm.ActivePageVm != null)
                        if (DocumentVm.ActivePageVm.TimeTableVm != null)
                            DocumentVm.ActivePageVm.TimeTableVm.Start = LowestIncludedDate;
                if (DocumentVm != null)
                    if (DocumentVm.ActivePageVm != null)
                        if (DocumentVm.ActivePageVm.TimeTableVm != null)
                            DocumentVm.ActivePageVm.TimeTableVm.Finish = HighestIncludedDate;
                RaisePropertyChanged("SummaryTasksVisibility");
                RaisePropertyChanged("ActivitiesVisibility");
                RaisePropertyChanged("MilestonesVisibility");
                RaisePropertyChanged("MaximumTotalSlack");
                RaisePropertyChanged("MinimumTotalSlack");
                RaisePropertyChanged("CanExecuteCommandOpenSummaryTasks");
                RaisePropertyChanged("CanExecuteCommandOpenMilestones");
                RaisePropertyChanged("CanExecuteCommandOpenActivities");
                
                IsProcessed = false;

                // Each group's busy flag is raised around its Refresh and restored afterwards,
                // keeping a group that was already busy busy.
                foreach (SummaryTaskVm st in SummaryTasks)
                {
                    bool busy = st.IsBusy;
                    st.IsBusy = true;
                    st.Refresh();
                    st.IsBusy = busy;
                }
                // Raised after the group loop because these lists read the groups' own available
                // lists, which the loop has just refreshed.
                RaisePropertyChanged("SummaryTasksAvailable");
                RaisePropertyChanged("TasksAvailable");
                RaisePropertyChanged("ActivitiesAvailable");
                RaisePropertyChanged("MilestonesAvailable");
                RaisePropertyChanged("SummaryTaskShapes");
            }
            catch (Exception exc)
            {
                new ExceptionHandler().HandleException(exc, "Project.Refresh", true);
            }
        }

        /// <summary>
        /// Full import pipeline; it returns true only when at least one task was added. Each later
        /// step needs the earlier ones: links need all tasks, and grouping needs MaxLevel.
        /// </summary>
        public bool ImportMSProject()
        {
            try
            {
                // Inside a document, only the task element already stored on DocumentVm is parsed;
                // the header is not read on this path.
                if (InDocument && DocumentVm != null)
                {
                    if (!AddTasksFromMSXml(DocumentVm.XTasks))
                    {
                        return false;
                    }
                }
                else
                {
                    // Outside a document, the header is parsed first because that pass stores the
                    // Tasks element on AppVm, which the task parse then reads.
                    if (AppVm.XDoc == null || AppVm.XDoc.Root == null)
                        return false;
                    if (AddProjectFromMSXml(AppVm.XDoc.Root))
                    {
                        AddTasksFromMSXml(AppVm.XTasks);
                    }
                    else
                    {
                        return false;
                    }
                }

                // A file with no usable tasks stops here, before Max below is called on an empty
                // list.
                if (Tasks.Count == 0)
                    return false;
                AssignPredecessors();
                // With tasks reaching outline level 4, MaxLevel becomes 3, so CompressLevels
                // removes the groups at level 4.
                MaxLevel = Tasks.Max(t => t.OutlineLevel) - 1;
                Levels = MaxLevel;
                SplitWBSCodes();
                CompressLevels();
                SummarizeTasks();
                Refresh(true);
                return true;
            }
            catch (Exception e)
            {
                new ExceptionHandler().HandleException(e, "Project.ImportMSProject", true);
            }
            return false;
        }

        /// <summary>
        /// Reads the header children into properties and collections and stores the Tasks element
        /// for the task parse. It returns false for a null root or for any failing header child.
        /// </summary>
        public bool AddProjectFromMSXml(XElement xProject)
        {
            try
            {
                if (xProject != null)
                {
                    OutlineCodes.Clear();
                    ExtendedAttributes.Clear();
                    foreach (XElement xProjectChild in xProject.Elements())
                    {
                        try
                        {
                            // Element names are matched by local name, so the namespace of the
                            // file does not matter; names without a case are skipped silently.
                            switch (xProjectChild.Name.LocalName)
                            {
                                case "SaveVersion":
                                    SaveVersion = xProjectChild.Value;
                                    break;
                                case "Name":
                                    Name = xProjectChild.Value;
                                    break;
                                case "Title":
                                    Title = xProjectChild.Value;
                                    break;
                                case "CriticalSlackLimit":
                                    CriticalSlackLimit = Convert.ToInt32(xProjectChild.Value);
                                    break;
                                case "StartDate":
                                    StartDate = Convert.ToDateTime(xProjectChild.Value);
                                    break;
                                case "FinishDate":
                                    FinishDate = Convert.ToDateTime(xProjectChild.Value);
                                    break;
                                case "StatusDate":
                                    StatusDate = Convert.ToDateTime(xProjectChild.Value);
                                    break;
                                case "CurrentDate":
                                    CurrentDate = Convert.ToDateTime(xProjectChild.Value);
                                    break;
                                case "DurationFormat":
                                    DurationFormat = Convert.ToInt32(xProjectChild.Value);
                                    break;
                                case "ScheduleFromStart":
                                    ScheduleFromStart = Convert.ToInt32(xProjectChild.Value);
                                    break;
                                // One failing outline code is reported and skipped, while the
                                // others are still read.
                                case "OutlineCodes":
                                    foreach (XElement xOutCodeElem in xProjectChild.Elements())
                                    {
                                        try
                                        {
                                            // Children other than OutlineCode elements are
                                            // ignored.
                                            OutlineCode outCode = null;
                                            if (xOutCodeElem.Name.LocalName.Equals("OutlineCode"))
                                            {
                                                outCode = new OutlineCode();
                                                foreach (XElement outElem in xOutCodeElem.Elements())
                                                {
                                                    switch (outElem.Name.LocalName)
                                                    {
                                                        case "Guid":
                                                            outCode.Guid = outElem.Value;
                                                            break;
                                                        case "Alias":
                                                            outCode.Alias = outElem.Value;
                                                            break;
                                                        case "OutlineCodeValues":
                                                            foreach (XElement outCodeValueElem in outElem.Elements())
                                                            {
                                                                if (outCodeValueElem.Name.LocalName.Equals("OutlineCodeValue"))
                                                                {
                                                                    OutlineCodeValue ov = new OutlineCodeValue();
                                                                    foreach (XElement ovElem in outCodeValueElem.Elements())
                                                                    {
                                                                        switch (ovElem.Name.LocalName)
                                                                        {
                                                                            case "Guid":
                                                                                ov.Guid = ovElem.Value;
                                                                                break;
                                                                            case "ValueID":
                                                                                ov.ValueID = ovElem.Value;
                                                                                break;
                                                                            case "ParentValueID":
                                                                                ov.ParentValueID = ovElem.Value;
                                                                                break;
                                                                            case "Type":
                                                                                ov.Type = ovElem.Value;
                                                                                break;
                                                                            case "Value":
                                                                                ov.Value = ovElem.Value;
                                                                                break;
                                                                            case "Description":
                                                                                ov.Description = ovElem.Value;
                                                                                break;
                                                                            // Unknown child names are written to the console and
                                                                            // otherwise ignored.
                                                                            default:
                                                                                Console.WriteLine("outCodeValueElem:" + ovElem.Name.LocalName);
                                                                                break;
                                                                        }
                                                                    }
                                                                    outCode.OutlineCodeValues.Add(ov);
                                                                }
                                                            }
                                                            break;
                                                        default:
                                                            Console.WriteLine("xOutCodeElem:" + outElem.Name.LocalName);
                                                            break;
                                                    }
                                                }

                                                // The code is added after all its child elements are
                                                // read, including its value list.
                                                OutlineCodes.Add(outCode);
                                            }

                                        }
                                        catch (Exception ex)
                                        {
                                            new ExceptionHandler().HandleException(ex, "Project.AddProjectFromMSXml.OutlineCodes", true);
                                        }
                                    }
                                    break;
                                // Same scheme as outline codes: each ExtendedAttribute child is
                                // read alone, and a failing one is reported and skipped.
                                case "ExtendedAttributes":
                                    foreach (XElement xExtAttribHolderElem in xProjectChild.Elements())
                                    {
                                        try
                                        {
                                            if (xExtAttribHolderElem.Name.LocalName.Equals("ExtendedAttribute"))
                                            {
                                                ExtendedAttribute ext = new ExtendedAttribute();
                                                foreach (XElement xExtAttribElem in xExtAttribHolderElem.Elements())
                                                {
                                                    switch (xExtAttribElem.Name.LocalName)
                                                    {
                                                        case "FieldID":
                                                            ext.FieldID = xExtAttribElem.Value;
                                                            break;
                                                        case "Alias":
                                                            ext.Alias = xExtAttribElem.Value;
                                                            break;
                                                        case "Ltuid":
                                                            ext.Ltuid = xExtAttribElem.Value;
                                                            break;
                                                        case "Value":
                                                            ext.Value = xExtAttribElem.Value;
                                                            break;
                                                        default:
                                                            Console.WriteLine("xExtAttribElem:" + xExtAttribElem.Name.LocalName);
                                                            break;
                                                    }
                                                }

                                                ExtendedAttributes.Add(ext);
                                            }

                                        }
                                        catch (Exception ex)
                                        {
                                            new ExceptionHandler().HandleException(ex, "Project.AddProjectFromMSXmlExtendedAttribs", true);
                                        }
                                    }
                                    break;
                                // The element is stored as is, not parsed; AddTasksFromMSXml reads
                                // it later through DocumentVm.XTasks or AppVm.XTasks.
                                case "Tasks":
                                    {
                                        if (InDocument)
                                        {
                                            DocumentVm.XTasks = xProjectChild;
                                        }
                                        else
                                        {
                                            AppVm.XTasks = xProjectChild;
                                        }
                                        break;
                                    }
                            }
                        }
                        catch (Exception e)
                        {
                            // A failure on any header child ends the whole header parse at once,
                            // so the children after it are never read.
                            new ExceptionHandler().HandleException(e, "Project.AddProjectFromMSXml", true);
                            return false;
                        }
                    }
                }
                else
                    return false;
            }
            catch (Exception e)
            {
                new ExceptionHandler().HandleException(e, "Project.AddProjectFromMSXml", true);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds a TaskVm per Task element, collects predecessor links, extends FinishDate, and
        /// finally sets the selected window to the project dates. It returns false for a null
        /// element or an unexpected error.
        /// </summary>
        public bool AddTasksFromMSXml(XElement xTasks)
        {
            try
            {
                // The collections are cleared before each parse, so re-importing replaces the
                // tasks and links rather than appending to them.
                SummaryTasks.Clear();
                Tasks.Clear();
                PredecessorLinks.Clear();
                if (xTasks != null)
                {
                    // Only direct Task children are read; other elements under the tasks element
                    // are ignored.
                    foreach (XElement xParent in xTasks.Elements())
                    {
                        if (xParent.Name.LocalName.Equals("Task"))
                        {
                            TaskVm t = new TaskVm(this);

                            foreach (XElement xChild in xParent.Elements())
                            {
                                try
                                {
                                    // Empty elements are skipped, so a task with an empty Start
                                    // element keeps the TaskVm default for that field.
                                    if (xChild.Value.Length > 0)
                                    {
                                        String childName = xChild.Name.LocalName;
                                        switch (childName)
                                        {
                                            case "OutlineLevel":
                                                // Each child sits in its own try, so a value that
                                                // fails to convert is reported and the rest of the
                                                // task is still read.
                                                t.OutlineLevel = Convert.ToInt32(xChild.Value);
                                                break;
                                            case "OutlineNumber":
                                                t.OutlineNumber = xChild.Value;
                                                break;
                                            case "Name":
                                                t.Name = xChild.Value;
                                                break;
                                            case "Notes":
                                                t.Notes = xChild.Value;
                                                break;
                                            case "WBS":
                                                t.WBS = xChild.Value;
                                                break;
                                            case "UID":
                                                t.UID = Convert.ToInt32(xChild.Value);
                                                break;
                                            case "ID":
                                                t.ID = Convert.ToInt32(xChild.Value);
                                                break;
                                            case "GUID":
                                                t.GUID = xChild.Value;
                                                break;
                                            case "Contact":
                                                t.Contact = xChild.Value;
                                                break;
                                            case "Active":
                                                // Flags arrive as integers: "1" becomes true and "0"
                                                // false, while text such as "true" fails
                                                // Convert.ToInt32 and leaves the field unchanged.
                                                t.Active = Convert.ToBoolean(Convert.ToInt32(xChild.Value));
                                                break;
                                            case "Manual":
                                                t.Manual = Convert.ToBoolean(Convert.ToInt32(xChild.Value));
                                                break;
                                            case "Critical":
                                                t.Critical = Convert.ToBoolean(Convert.ToInt32(xChild.Value));
                                                break;
                                            case "ConstraintType":
                                                t.ConstraintType = Convert.ToInt32(xChild.Value);
                                                break;
                                            case "Summary":
                                                t.Summary = Convert.ToBoolean(Convert.ToInt32(xChild.Value));
                                                break;
                                            case "Milestone":
                                                t.Milestone = Convert.ToBoolean(Convert.ToInt32(xChild.Value));
                                                break;
                                            case "ConstraintDate":
                                                t.ConstraintDate = Convert.ToDateTime(xChild.Value);
                                                break;
                                            case "DurationFormat":
                                                t.DurationFormat = Convert.ToInt32(xChild.Value);
                                                break;
                                            case "PercentComplete":
                                                // Read as a double and then rounded by
                                                // Convert.ToInt32, which rounds halves to even:
                                                // "50.5" gives 50 and "51.5" gives 52.
                                                t.PercentComplete = Convert.ToInt32(Convert.ToDouble(xChild.Value));
                                                break;
                                            case "Priority":
                                                t.Priority = Convert.ToInt32(xChild.Value);
                                                break;
                                            case "Start":
                                                t.Start = Convert.ToDateTime(xChild.Value);
                                                break;
                                            case "Finish":
                                                t.Finish = Convert.ToDateTime(xChild.Value);
                                                break;
                                            case "ActualStart":
                                                t.ActualStart = Convert.ToDateTime(xChild.Value);
                                                break;
                                            case "ActualFinish":
                                                t.ActualFinish = Convert.ToDateTime(xChild.Value);
                                                break;
                                            case "CalendarUID":
                                                t.CalendarUID = Convert.ToInt32(xChild.Value);
                                                break;
                                            case "FreeSlack":
                                                // All slack values are divided by 4800 using integer
                                                // division, which truncates toward zero: 9600 gives
                                                // 2, 4799 gives 0 and -4800 gives -1.
                                                t.FreeSlack = (Convert.ToInt32(xChild.Value) / 4800);
                                                break;
                                            case "TotalSlack":
                                                t.TotalSlack = (Convert.ToInt32(xChild.Value) / 4800);
                                                break;
                                            case "StartSlack":
                                                t.StartSlack = (Convert.ToInt32(xChild.Value) / 4800);
                                                break;
                                            case "FinishSlack":
                                                t.FinishSlack = (Convert.ToInt32(xChild.Value) / 4800);
                                                break;
                                            case "NegativeSlack":
                                                t.NegativeSlack = (Convert.ToInt32(xChild.Value) / 4800);
                                                break;
                                            // Every PredecessorLink element makes a new link with
                                            // this task as successor; unknown child names are
                                            // skipped silently.
                                            case "PredecessorLink":
                                                PredecessorLink pl = new PredecessorLink();
                                                pl.Successor = t;
                                                foreach (XElement xChildPre in xChild.Elements())
                                                {
                                                    try
                                                    {
                                                        childName = xChildPre.Name.LocalName;
                                                        switch (childName)
                                                        {
                                                            case "PredecessorUID":
                                                                pl.PredecessorUID = Convert.ToInt32(xChildPre.Value);
                                                                break;
                                                            case "Type":
                                                                pl.Type = Convert.ToInt32(xChildPre.Value);
                                                                break;
                                                            case "CrossProject":
                                                                pl.CrossProject = Convert.ToInt32(xChildPre.Value);
                                                                break;
                                                            case "LinkLag":
                                                                pl.LinkLag = Convert.ToInt64(xChildPre.Value);
                                                                break;
                                                            case "LagFormat":
                                                                pl.LagFormat = Convert.ToInt32(xChildPre.Value);
                                                                break;
                                                        }
                                                    }
                                                    catch (Exception e)
                                                    {
                                                        new ExceptionHandler().HandleException(e, "Project.AddTasksFromMSXml(11)", true);
                                                    }
                                                }
                                                // The link goes into both the task's list and the
                                                // project list; AssignPredecessors later fills in
                                                // the predecessor task.
                                                t.PredecessorLinks.Add(pl);
                                                PredecessorLinks.Add(pl);
                                                break;
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    new ExceptionHandler().HandleException(e, "Project.AddTasksFromMSXml(1)", true);
                                }
                            }
                            try
                            {
                                // A task with a level but no WBS marks the whole project as
                                // lacking outlines.
                                if (t.OutlineLevel > 0 && t.WBS.Length == 0)
                                {
                                    HasOutlines = false;
                                }
                                // FinishDate only grows here; the project start is not touched
                                // during the task parse.
                                if (t.Finish > FinishDate)
                                {
                                    FinishDate = t.Finish;
                                }
                                // An unset actual finish becomes DateTime.MaxValue, so later
                                // comparisons treat the task as not yet finished.
                                if (t.ActualFinish.Equals(DateTime.MinValue))
                                {
                                    t.ActualFinish = DateTime.MaxValue;
                                }
                            }
                            catch (Exception e)
                            {
                                new ExceptionHandler().HandleException(e, "Project.AddTasksFromMSXml(2)", true);
                            }
                            // AddTask decides whether the task is kept at all and which group it
                            // joins.
                            AddTask(t);
                        }
                    }
                    // Assigning the window runs both selected-date setters, which sync the time
                    // table and call Refresh.
                    LowestSelectedDate = StartDate;
                    HighestSelectedDate = FinishDate;
                }
                else
                    return false;
                return true;
            }
            catch (Exception e)
            {
                new ExceptionHandler().HandleException(e, "Project.AddTasksFromMSXml", true);
            }
            return false;
        }

        /// <summary>
        /// Adds a task and, where possible, hangs it under a group. A task reaches a group here
        /// only if that group was created earlier; SummarizeTasks repeats the parenting after all
        /// tasks exist.
        /// </summary>
        public void AddTask(TaskVm task)
        {
            try
            {
                try
                {
                    if (task != null)
                    {
                        if (Tasks != null)
                        {
                            // Tasks with an ID of zero or below join no collection at all.
                            if (task.ID > 0)
                            {
                                Tasks.Add(task);
                                // WBSs keeps only the first task per code.
                                if (!WBSs.Any(wbs => wbs.WBS == task.WBS))
                                    WBSs.Add(task);
                                // A summary task creates its group from its own fields, unless a
                                // group with the same WBS or the same UID already exists, so the
                                // first summary seen for a code wins.
                                if (task.Summary == true && !SummaryTasks.Any(wbs => wbs.WBS.Equals(task.WBS) || wbs.UID.Equals(task.UID)))
                                {
                                    SummaryTasks.Add(new SummaryTaskVm(this)
                                    {
                                        UID = task.UID,
                                        ID = task.ID,
                                        GUID = task.GUID,
                                        Name = task.Name,
                                        WBS = task.WBS,
                                        IsSummary = task.Summary,
                                        StartDate = task.Start,
                                        EndDate = task.Finish,
                                        OutlineLevel = task.OutlineLevel,
                                        OutlineNumber = task.OutlineNumber
                                    });
                                }
                                // A non-summary task joins the group whose WBS equals its own, if
                                // that group does not already hold a task with its UID.
                                if (SummaryTasks.Any(wbs => wbs.WBS == task.WBS))
                                {
                                    SummaryTaskVm summary = SummaryTasks.First(wbs => wbs.WBS == task.WBS);
                                    if (task.Summary == false && !summary.Tasks.Any(t => t.UID.Equals(task.UID)))
                                    {
                                        // A task already under another group is removed from that
                                        // group first, so re-adding it moves it instead of listing
                                        // it twice.
                                        if(task.Parent != null)
                                            if(task.Parent != summary)
                                                task.Parent.Tasks.Remove(task);
                                        task.Parent = summary;
                                        summary.Tasks.Add(task);
                                    }
                                }
                                else
                                {
                                    // Without an exact code match, a non-summary task joins a
                                    // group one outline level up whose code is a dotted prefix of
                                    // its own: task "1.2.3" at level 3 joins group "1.2" at level
                                    // 2, but not group "1.20".
                                    if (task.Summary == false)
                                    {
                                        System.Console.WriteLine(task.ToString());
                                        if (SummaryTasks.Any(wbs => wbs.OutlineLevel == task.OutlineLevel - 1 && task.WBS.StartsWith(wbs.WBS + ".")))
                                        {
                                            SummaryTaskVm summary = SummaryTasks.First(wbs => wbs.OutlineLevel == task.OutlineLevel - 1 && task.WBS.StartsWith(wbs.WBS + "."));
                                            if (!summary.Tasks.Any(t => t.UID.Equals(task.UID)))
                                            {
                                                if (task.Parent != null)
                                                    if (task.Parent != summary)
                                                        task.Parent.Tasks.Remove(task);
                                                task.Parent = summary;
                                                summary.Tasks.Add(task);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception e1)
                {
                    new ExceptionHandler().HandleException(e1, "Project.AddTask", true);
                }
            }
            catch (Exception e2)
            {
                new ExceptionHandler().HandleException(e2, "Project.AddTask", true);
            }
        }

        /// <summary>
        /// Resolves each link's PredecessorUID to the first task with that UID; links with no
        /// matching task keep their Predecessor as it was.
        /// </summary>
        public void AssignPredecessors()
        {
            try
            {
                foreach (var task in Tasks.Where(t => t.PredecessorLinks.Count > 0))
                {
                    foreach (var link in task.PredecessorLinks)
                    {
                        if (Tasks.Any(t => t.UID.Equals(link.PredecessorUID)))
                        {
                            link.Predecessor = Tasks.First(t => t.UID.Equals(link.PredecessorUID));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                new ExceptionHandler().HandleException(e, "Project.AssignPredecessors", true);
            }
        }

        /// <summary>
        /// Rebuilds the group hierarchy from WBS codes and outline levels, drops groups left empty,
        /// widens group and project dates from their contents, and re-links orphan groups. Expects
        /// Tasks and SummaryTasks to be filled by AddTask, and MaxLevel to be set.
        /// </summary>
        public void SplitWBSCodes()
        {
            try
            {
                // Tasks without a WBS get their UID as the code, so every task has a code for the
                // grouping below.
                foreach (var task in Tasks.Where(t => t.WBS.Length == 0))
                {
                    task.WBS = task.UID.ToString();
                }
                // Nameless tasks take the project name.
                foreach (var task in Tasks.Where(t => t.Name.Length == 0))
                {
                    task.Name = Name;
                }
                // One new group object per summary task, built here and separate from the entries
                // already in SummaryTasks.
                var summaryRows = (from l in Tasks
                                    where l.Summary == true
                                    select new SummaryTaskVm(this)
                                    {
                                        WBS = l.WBS,
                                        Name = l.Name,
                                        ID = l.ID,
                                        UID = l.UID,
                                        GUID = l.GUID,
                                        StartDate = l.Start,
                                        EndDate = l.Finish,
                                        OutlineLevel = l.OutlineLevel,
                                        OutlineNumber = l.OutlineNumber
                                    }).ToList();
                // Groups non-summary tasks by code and keeps only codes shared by more than one
                // task. Codes "1.1" ×3, "1.2" ×1 and "2" ×2 give groups "1.1" and "2", each
                // spanning its tasks' earliest start to latest finish; these groups get no UID,
                // name or level here.
                var orderedList = (from l in Tasks
                                   where l.Summary == false
                                   group l by l.WBS into g
                                   select new SummaryTaskVm(this)
                                   {
                                       WBS = g.Key,
                                       StartDate = g.Min(t => t.Start),
                                       EndDate = g.Max(t => t.Finish),
                                       ChildCount = g.Count()
                                   }).Where(w => w.ChildCount > 1).ToList();
                // If no code is shared, the real summary rows are used as they are. Otherwise
                // summary rows whose codes are missing from the groups are added, with dates taken
                // from summaryRow tasks under that code.
                if (orderedList.Count == 0)
                {
                    orderedList = summaryRows;
                }
                else
                {
                    foreach (string m in (from o in summaryRows
                                          select o.WBS).Except(
                                             from o in orderedList
                                             select o.WBS))
                    {
                        SummaryTaskVm summaryRow = summaryRows.First(s => s.WBS.Equals(m));
                        SummaryTaskVm missingSummary = new SummaryTaskVm
                        {
                            WBS = summaryRow.WBS,
                            ID = summaryRow.ID,
                            UID = summaryRow.UID,
                            GUID = summaryRow.GUID,
                            Name = summaryRow.Name,
                            OutlineLevel = summaryRow.OutlineLevel,
                            OutlineNumber = summaryRow.OutlineNumber,
                            StartDate = (from o in Tasks
                                         where o.WBS.Equals(m)
                                         select o.Start).Min(),
                            EndDate = (from o in Tasks
                                       where o.WBS.Equals(m)
                                       select o.Finish).Max()
                        };
                        orderedList.Add(missingSummary);
                    }
                }
                // If the list now has as many entries as there are summary rows, the summary rows
                // replace it, together with their dates taken from the summary tasks.
                if (orderedList.Count == summaryRows.Count)
                {
                    orderedList = summaryRows;
                }

                // Holds groups to delete; they are collected first and removed later because
                // SummaryTasks cannot change while a query over it is being enumerated.
                List<SummaryTaskVm> removed = new List<SummaryTaskVm> { };
                try
                {
                    foreach (SummaryTaskVm ordered in orderedList)
                    {
                        // If a summary task in Tasks has this code but another UID, its outline
                        // level and number are copied onto the entry.
                        if (Tasks.Any(l => l.WBS == ordered.WBS && l.Summary == true && l.UID != ordered.UID))
                        {
                            TaskVm t = Tasks.First(l => l.WBS == ordered.WBS && l.Summary == true && l.UID != ordered.UID);
                            ordered.OutlineLevel = t.OutlineLevel;
                            ordered.OutlineNumber = t.OutlineNumber;
                        }
                        // Child groups are those one outline level deeper whose code extends this
                        // code with a dot, or equals it under another UID. For "1.2" at level 2,
                        // "1.2.1" at level 3 matches and "1.20" does not.
                        if (SummaryTasks.Any(s => (s.WBS.StartsWith(ordered.WBS + ".") || !s.UID.Equals(ordered.UID) && s.WBS.Equals(ordered.WBS ?? "")) && s.OutlineLevel == ordered.OutlineLevel + 1))
                        {
                            foreach (SummaryTaskVm child in SummaryTasks.Where(s => (s.WBS.StartsWith(ordered.WBS + ".") || !s.UID.Equals(ordered.UID) && s.WBS.Equals(ordered.WBS ?? "")) && s.OutlineLevel == ordered.OutlineLevel + 1))
                            {
                                // The parent is the SummaryTasks entry with this code and level.
                                // First throws if there is none, and the outer catch then reports
                                // it and skips all remaining entries.
                                SummaryTaskVm parent = SummaryTasks.First(s => s.WBS.Equals(ordered.WBS) && s.OutlineLevel.Equals(ordered.OutlineLevel));
                                if (!parent.SummaryTasks.Any(s => s.UID.Equals(child.UID)))
                                {
                                    child.Parent = parent;
                                    child.Level = parent.Level + 1;
                                    parent.SummaryTasks.Add(child);
                                }
                            }
                        }
                        // Also links children that skip outline levels: for code "1" at level 1,
                        // group "1.3" has one more dot segment and sits at level 3, more than one
                        // level deeper, so it is attached to "1".
                        if (SummaryTasks.Any(s => s.WBS.StartsWith(ordered.WBS + ".") && s.WBS.Split('.').Count() == ordered.WBS.Split('.').Count() + 1 && s.OutlineLevel > ordered.OutlineLevel + 1))
                        {
                            foreach (SummaryTaskVm child in SummaryTasks.Where(s => s.WBS.StartsWith(ordered.WBS + ".") && s.WBS.Split('.').Count() == ordered.WBS.Split('.').Count() + 1 && s.OutlineLevel > ordered.OutlineLevel + 1))
                            {
                                SummaryTaskVm parent = SummaryTasks.First(s => s.WBS.Equals(ordered.WBS) && s.OutlineLevel.Equals(ordered.OutlineLevel));
                                if (!parent.SummaryTasks.Any(s => s.UID.Equals(child.UID)))
                                {
                                    child.Parent = parent;
                                    child.Level = parent.Level + 1;
                                    parent.SummaryTasks.Add(child);
                                }
                            }
                        }
                        // Tasks one level deeper under this code are attached. Summary tasks send
                        // their matching SummaryTasks entry into this entry's groups, while other
                        // tasks go into this entry's task list with it as Parent; SummarizeTasks
                        // later moves those tasks to SummaryTasks entries with matching codes.
                        if (Tasks.Any(tk => (tk.WBS.StartsWith(ordered.WBS + ".") || !tk.UID.Equals(ordered.UID) && tk.WBS.Equals(ordered.WBS ?? "")) && tk.OutlineLevel == ordered.OutlineLevel + 1))
                        {
                            foreach (TaskVm child in Tasks.Where(tk => (tk.WBS.StartsWith(ordered.WBS + ".") || !tk.UID.Equals(ordered.UID) && tk.WBS.Equals(ordered.WBS ?? "")) && tk.OutlineLevel == ordered.OutlineLevel + 1))
                            {
                                if (child.Summary && SummaryTasks.Any(s => s.WBS.Equals(child.WBS)))
                                {
                                    SummaryTaskVm summary = SummaryTasks.First(s => s.WBS.Equals(child.WBS));
                                    if (!ordered.SummaryTasks.Any(s => s.UID.Equals(summary.UID)))
                                    {
                                        child.Parent = summary;
                                        ordered.SummaryTasks.Add(summary);
                                    }
                                }
                                else if (!ordered.Tasks.Any(tk => tk.UID.Equals(child.UID)))
                                {
                                    child.Parent = ordered;
                                    ordered.Tasks.Add(child);
                                }
                            }
                        }
                        // An entry that gained nothing passes its dates to the SummaryTasks entry
                        // with its code, which is then hung under an ancestor found by code
                        // prefix.
                        if (ordered.SummaryTasks.Count == 0 && ordered.Tasks.Count == 0)
                        {
                            var wbsParts = ordered.WBS.Split('.');
                            if (SummaryTasks.Any(s => s.WBS == ordered.WBS && !s.UID.Equals(ordered.UID)))
                            {
                                SummaryTaskVm summary = SummaryTasks.First(s => s.WBS == ordered.WBS);
                                summary.StartDate = ordered.StartDate;
                                summary.EndDate = ordered.EndDate;
                                bool added = false;
                                // For code "1.2.3" the parts are 1, 2, 3; the upper bound 2
                                // exceeds 1 and "1.2" differs from the code, so the group goes
                                // under "1.2" if that exists.
                                if (wbsParts.GetUpperBound(0) > 1 && wbsParts.GetValue(0).ToString() + "." + wbsParts.GetValue(1).ToString() != ordered.WBS)
                                {
                                    if (SummaryTasks.Any(s => s.WBS == wbsParts.GetValue(0).ToString() + "." + wbsParts.GetValue(1).ToString()))
                                    {
                                        SummaryTaskVm parent = SummaryTasks.First(s => s.WBS == wbsParts.GetValue(0).ToString() + "." + wbsParts.GetValue(1).ToString());
                                        try
                                        {
                                            AddLevelledChild(parent, summary);
                                            added = true;
                                        }
                                        catch (Exception ex)
                                        {
                                            new ExceptionHandler().HandleException(ex, "ProjectVm.SplitWBSCodes(3)", true);
                                        }
                                    }
                                }

                                // Otherwise the single-part prefix is tried: code "1.2" goes under
                                // "1". A code with no dot never gets a parent here.
                                if (wbsParts.GetUpperBound(0) > 0 && wbsParts.GetValue(0).ToString() != ordered.WBS && !added)
                                {
                                    if (SummaryTasks.Any(s => s.WBS == wbsParts.GetValue(0).ToString()))
                                    {
                                        SummaryTaskVm parent = SummaryTasks.First(s => s.WBS == wbsParts.GetValue(0).ToString());

                                        try
                                        {
                                            AddLevelledChild(parent, summary);
                                        }

                                        catch (Exception ex)
                                        {
                                            new ExceptionHandler().HandleException(ex, "ProjectVm.SplitWBSCodes(2)", true);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    new ExceptionHandler().HandleException(ex, "ProjectVm.SplitWBSCodes(1)", true);
                }

                // Groups holding neither tasks nor child groups are removed from their parent and
                // from SummaryTasks. The sweep runs twice, so a parent emptied by the first pass
                // is removed by the second.
                foreach (SummaryTaskVm item in SummaryTasks.Where(st => st.Tasks.Count == 0 && st.SummaryTasks.Count == 0))
                {
                    removed.Add(item);
                }
                foreach (SummaryTaskVm item in removed)
                {
                    if (SummaryTasks.Any(s => s.UID == item.UID))
                    {
                        if (item.Parent != null)
                            item.Parent.SummaryTasks.Remove(SummaryTasks.First(s => s.UID == item.UID));
                        SummaryTasks.Remove(SummaryTasks.First(s => s.UID == item.UID));
                    }
                }
                removed.Clear();
                foreach (SummaryTaskVm item in SummaryTasks.Where(st => st.Tasks.Count == 0 && st.SummaryTasks.Count == 0))
                {
                    removed.Add(item);
                }
                foreach (SummaryTaskVm item in removed)
                {
                    if (SummaryTasks.Any(s => s.UID == item.UID))
                    {
                        if (item.Parent != null)
                            item.Parent.SummaryTasks.Remove(SummaryTasks.First(s => s.UID == item.UID));
                        SummaryTasks.Remove(SummaryTasks.First(s => s.UID == item.UID));
                    }
                }

                if (SummaryTasks.Count() > 0)
                {
                    foreach (SummaryTaskVm summaryTask in (from o in SummaryTasks
                                                             where o.Tasks.Count > 0
                                                             select o).ToList())
                    {
                        // Task dates left unset (MinValue starts, MinValue or MaxValue finishes)
                        // are ignored. A group's start moves only earlier and its end only later,
                        // unless the group's own date is unset, in which case it is replaced.
                        if (summaryTask.Tasks.Any(t => t.Start > DateTime.MinValue))
                        {
                            DateTime min = summaryTask.Tasks.Where(t => t.Start > DateTime.MinValue).Min(t => t.Start);
                            if (min < summaryTask.StartDate || summaryTask.StartDate == DateTime.MinValue)
                            {
                                summaryTask.StartDate = min;
                            }
                        }
                        if (summaryTask.Tasks.Any(t => t.Finish < DateTime.MaxValue && t.Finish > DateTime.MinValue))
                        {
                            DateTime max = summaryTask.Tasks.Where(t => t.Finish < DateTime.MaxValue && t.Finish > DateTime.MinValue).Max(t => t.Finish);
                            if (max > summaryTask.EndDate || summaryTask.EndDate == DateTime.MaxValue)
                            {
                                summaryTask.EndDate = max;
                            }
                        }
                    }

                    // Levels are walked from the deepest up to 0, so each parent is widened after
                    // its children: level 3 groups first, then 2, then 1.
                    int maxLevel = Tasks.Max(t => t.OutlineLevel);
                    for (int i = maxLevel; i >= 0; i--)
                    {
                        foreach (SummaryTaskVm a in SummaryTasks.Where(a => a.SummaryTasks.Count > 0 && a.OutlineLevel == i))
                        {
                            if (a.SummaryTasks.Any(t => t.StartDate > DateTime.MinValue))
                            {
                                DateTime min = a.SummaryTasks.Where(t => t.StartDate > DateTime.MinValue).Min(t => t.StartDate);
                                if (min < a.StartDate || a.StartDate == DateTime.MinValue)
                                {
                                    a.StartDate = min;
                                }
                            }
                            if (a.SummaryTasks.Any(st => st.EndDate < DateTime.MaxValue && st.EndDate > DateTime.MinValue))
                            {
                                DateTime max = a.SummaryTasks.Where(st => st.EndDate < DateTime.MaxValue && st.EndDate > DateTime.MinValue).Max(t => t.EndDate);
                                if (max > a.EndDate || a.EndDate == DateTime.MaxValue)
                                {
                                    a.EndDate = max;
                                }
                            }
                        }
                    }
                    // Groups still lacking a start or end after widening are written to the
                    // console.
                    foreach (SummaryTaskVm st in SummaryTasks.Where(st => st.StartDate == DateTime.MinValue))
                    {
                        System.Console.Write(st.ToString());
                    }
                    foreach (SummaryTaskVm st in SummaryTasks.Where(st => st.EndDate == DateTime.MaxValue))
                    {
                        System.Console.Write(st.ToString());
                    }
                    // The project start moves to the earliest known group start when that is
                    // earlier or the project start is unset; the finish is handled the same way
                    // with the latest known end.
                    if (SummaryTasks.Any(st => st.StartDate > DateTime.MinValue))
                    {
                        if (SummaryTasks.Where(st => st.StartDate > DateTime.MinValue).Min(st => st.StartDate) < StartDate || StartDate == DateTime.MinValue)
                        {
                            StartDate = SummaryTasks.Where(st => st.StartDate > DateTime.MinValue).Min(st => st.StartDate);
                        }
                    }
                    if (SummaryTasks.Any(st => st.EndDate < DateTime.MaxValue))
                    {
                        if (SummaryTasks.Where(st => st.EndDate < DateTime.MaxValue).Max(st => st.EndDate) > FinishDate || FinishDate == DateTime.MaxValue)
                        {
                            FinishDate = SummaryTasks.Where(st => st.EndDate < DateTime.MaxValue).Max(st => st.EndDate);
                        }
                    }
                }
                // Groups that tasks point to but that have no parent are hung under the parent of
                // the SummaryTasks entry sharing their UID, if that entry has one and the parent
                // does not already list that UID.
                foreach (SummaryTaskVm s in Tasks.Where(t => t.Parent != null && t.Parent.Parent == null).Select(t => t.Parent).Distinct())
                {
                    if (SummaryTasks.Any(st => st.UID == s.UID && st.Parent != null))
                    {
                        SummaryTaskVm summary = SummaryTasks.First(st => st.UID == s.UID);
                        if (!summary.Parent.SummaryTasks.Any(ss => ss.UID.Equals(s.UID)))
                        {
                            s.Parent = summary.Parent;
                            s.Level = summary.Parent.Level + 1;
                            summary.Parent.SummaryTasks.Add(s);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                new ExceptionHandler().HandleException(e, "ProjectVm.SplitWBSCodes", true);
            }
        }

        /// <summary>
        /// Nests a group under a parent whose outline level is within MaxLevel. Above it, the
        /// group's tasks are copied into the parent, skipping UIDs already there, and the group's
        /// own list is cleared. With MaxLevel 2, a level-2 parent nests and a level-3 parent
        /// absorbs the tasks.
        /// </summary>
        private void AddLevelledChild(SummaryTaskVm p, SummaryTaskVm st)
        {
            try
            {
                if (p.OutlineLevel <= MaxLevel)
                {
                    p.AddChild(st);
                }
                else
                {
                    foreach (TaskVm t in st.Tasks)
                    {
                        if (!p.Tasks.Any(tk => tk.UID.Equals(t.UID)))
                        {
                            p.Tasks.Add(t);
                        }
                    }
                    st.Tasks.Clear();
                }
            }
            catch (Exception e)
            {
                new ExceptionHandler().HandleException(e, "ProjectVm.AddLevelledChild", true);
            }
        }

        /// <summary>
        /// Puts each non-summary task under its group once the hierarchy exists, then lays out rows
        /// and columns and refreshes. The layout and refresh run even if the parenting loop failed.
        /// </summary>
        public void SummarizeTasks()
        {
            try
            {
                foreach (var task in from t in Tasks
                                  where t.Summary == false
                                  select t)
                {
                    try
                    {
                        // An exact code match wins; a task already in that group, found by UID, is
                        // left alone.
                        if (SummaryTasks.Any(s => s.WBS.Equals(task.WBS)))
                        {
                            SummaryTaskVm summaryTaskVm = SummaryTasks.First(s => s.WBS.Equals(task.WBS));
                            if (!summaryTaskVm.Tasks.Any((TaskVm tk) => tk.UID.Equals(task.UID)))
                            {
                                if (task.Parent != null)
                                    if (task.Parent != summaryTaskVm)
                                        task.Parent.Tasks.Remove(task);
                                task.Parent = summaryTaskVm;
                                summaryTaskVm.Tasks.Add(task);
                            }
                        }
                        else
                        {
                            try
                            {
                                // Fallback, as in AddTask: a group one outline level up whose code
                                // is a dotted prefix of the task's code.
                                if (SummaryTasks.Any(wbs => wbs.OutlineLevel == task.OutlineLevel - 1 && task.WBS.StartsWith(wbs.WBS + ".")))
                                {
                                    SummaryTaskVm summary = SummaryTasks.First(wbs => wbs.OutlineLevel == task.OutlineLevel - 1 && task.WBS.StartsWith(wbs.WBS + "."));
                                    if (!summary.Tasks.Any(tk => tk.UID.Equals(task.UID)))
                                    {
                                        if (task.Parent != null)
                                            if (task.Parent != summary)
                                                task.Parent.Tasks.Remove(task);
                                        task.Parent = summary;
                                        summary.Tasks.Add(task);
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                new ExceptionHandler().HandleException(e, "ProjectVm.SummarizeTasks", true);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        new ExceptionHandler().HandleException(e, "ProjectVm.SummarizeTasks", true);
                    }
                }
            }
            catch (Exception e)
            {
                new ExceptionHandler().HandleException(e, "ProjectVm.SummarizeTasks", true);
            }
            // Starts the depth-first layout from the top-level groups, those with a null parent.
            CalculateSummaryTasks(SummaryTasks, null);
            Refresh(true);
        }

        /// <summary>
        /// Walks the hierarchy depth-first from the given parent, making sure each group is listed
        /// in wbsOutline and asking it to lay out its own rows and columns.
        /// </summary>
        private void CalculateSummaryTasks(ObservableCollection<SummaryTaskVm> wbsOutline, SummaryTaskVm parentTask)
        {
            try
            {
                // The final OrderBy makes start day the main key; groups starting on the same day
                // keep OutlineNumber order, which is string order, so "1.10" comes before "1.9".
                foreach (SummaryTaskVm childTask in (from t in SummaryTasks
                                                     where t.Parent == parentTask
                                                     orderby t.OutlineNumber
                                                     select t).OrderBy(t => t.StartDate.Date))
                {
					if (!wbsOutline.Any(st => st.UID.Equals(childTask.UID)))
                    {
                        wbsOutline.Add(childTask);
                    }
                    // Each group lays itself out before its children are visited, and recursion
                    // goes only into groups that have child groups.
                    childTask.CalculateRowCols();
                    if (childTask.SummaryTasks.Count > 0)
                        CalculateSummaryTasks(wbsOutline, childTask);
                }
            }
            catch (Exception e)
            {
                new ExceptionHandler().HandleException(e, "ProjectVm.CalculateSummaryTasks", true);
            }
        }

        /// <summary>
        /// Lays out the project's own selected items. Every row and column is reset to zero first,
        /// because the placing methods skip any item that already has a position.
        /// </summary>
        public void CalculateRowCols()
        {
            try
            {
                int row = 1;
                int column = 0;
                DateTime lastEnd = DateTime.MinValue;
                foreach (TaskVm t in Tasks)
                {
                    t.Row = 0;
                    t.Column = 0;
                }
                foreach (SummaryTaskVm t in SummaryTasks)
                {
                    t.Row = 0;
                    t.Column = 0;
                }
                // One counter state runs through all three calls, so activities continue after the
                // milestones' last row and column, and groups after the activities'.
                RowColDate rcd = new RowColDate { Row = row, Column = column, LastEnd = lastEnd };
                rcd = CalculateTasksRowCols(MilestonesSelected, "", rcd);
                rcd = CalculateTasksRowCols(ActivitiesSelected, "", rcd);
                rcd = CalculateSummaryTasksRowCols(SummaryTasksSelected, "", rcd);
            }
            catch (Exception e)
            {
                new ExceptionHandler().HandleException(e, "ProjectVm.CalculateRowCols", true);
            }
        }

        /// <summary>
        /// Places tasks in start-day order. An item that starts on or before the end of the
        /// previously placed item opens a new row at column 1; otherwise it takes the next column
        /// in the same row. It returns the counters for the next call.
        /// </summary>
        private RowColDate CalculateTasksRowCols(List<TaskVm> tasks, string WBSName, RowColDate rcd)
        {
            int column = rcd.Column;
            int row = rcd.Row;
            DateTime lastEnd = rcd.LastEnd;
            try
            {
                // Only items whose WBS equals the given code are placed; an empty code, as the
                // callers pass, places every item of the list.
                foreach (TaskVm t in from t in tasks
                                     where (WBSName.Length == 0 || t.WBS.Equals(WBSName)) && t.Column == 0 && t.Row == 0
                                     orderby t.Start.Date
                                     select t)
                {
                    // Tracing from row 1, column 0: A (days 1–5) takes column 1 in row 1; B (days
                    // 3–8) starts before day 5, so row 2, column 1; C (days 10–12) starts after
                    // day 8, so row 2, column 2. Only the last placed item is compared, not every
                    // row.
                    if (column == 0)
					{
                        column++;
					}
                    else if (t.Start <= lastEnd)
					{
                        row++;
                        column = 1;
					}
                    else
					{
						column++;
					}
                    lastEnd = t.Finish;
                    t.Row = row;
                    t.Column = column;
                }
            }
            catch (Exception e)
            {
                new ExceptionHandler().HandleException(e, "ApplicationVm.CalculateTasksRowCols", false);
            }
            return new RowColDate { Row = row, Column = column, LastEnd = lastEnd };
        }

        /// <summary>
        /// Same sweep as CalculateTasksRowCols, using each group's StartDate and EndDate.
        /// </summary>
        private RowColDate CalculateSummaryTasksRowCols(List<SummaryTaskVm> tasks, string WBSName, RowColDate rcd)
        {
            int column = rcd.Column;
            int row = rcd.Row;
            DateTime lastEnd = rcd.LastEnd;
            try
            {
                foreach (SummaryTaskVm t in from t in tasks
                                            where (WBSName.Length == 0 || t.WBS.Equals(WBSName)) && t.Column == 0 && t.Row == 0
                                            orderby t.StartDate.Date
                                            select t)
                {
					if (column == 0)
					{
						column++;
					}
                    else if (t.StartDate <= lastEnd)
					{
                        row++;
                        column = 1;
					}
                    else
					{
						column++;
					}
                    lastEnd = t.EndDate;
                    t.Row = row;
                    t.Column = column;
                }
            }
            catch (Exception e)
            {
                new ExceptionHandler().HandleException(e, "ApplicationVm.CalculateSummaryTasksRowCols", false);
            }
            return new RowColDate { Row = row, Column = column, LastEnd = lastEnd };
        }

        /// <summary>
        /// Removes groups deeper than MaxLevel, moving their tasks to their parents, and then
        /// widens the dates of the remaining groups and of the project. If there are no groups, Max
        /// throws and the handler reports it, so nothing runs.
        /// </summary>
        public void CompressLevels()
        {
            try
            {
                int maxLevel = SummaryTasks.Max(st => st.OutlineLevel);
                // Levels are removed from the deepest upward, so tasks climb one level per pass.
                // With MaxLevel 2 and groups down to level 4, level-4 tasks move to level-3
                // parents and then, on the next pass, to level-2 parents.
                for (int i = maxLevel; i > MaxLevel; i--)
                {
                    IEnumerable<SummaryTaskVm> summaryTasksToCompress = from st in SummaryTasks
                                                                        where st.OutlineLevel == i
                                                                        select st;
                    List<SummaryTaskVm> removable = new List<SummaryTaskVm> { };
                    // Items are collected into removable and deleted after the loop, because the
                    // lazy query above reads SummaryTasks while it is enumerated.
                    foreach (SummaryTaskVm st in summaryTasksToCompress)
                    {
                        if (st.SummaryTasks.Count != 0 || st.Tasks.Count != 0)
                        {
                            if (st.Parent != null)
                            {
                                List<TaskVm> removableTasks = new List<TaskVm> { };
                                // Tasks are moved into the parent's list and then taken out of the
                                // group. A group with no parent keeps its tasks; they stay in
                                // Tasks but leave the hierarchy.
                                foreach (TaskVm task in st.Tasks)
                                {
                                    st.Parent.Tasks.Add(task);
                                    removableTasks.Add(task);
                                }
                                foreach (TaskVm removableTask in removableTasks)
                                {
                                    st.Tasks.Remove(removableTask);
                                }
                            }
                        }
                        // Every group at this level is removed, whether or not it held anything.
                        removable.Add(st);
                    }
                    foreach (SummaryTaskVm r in removable)
                    {
                        if (r.Parent != null)
                        {
                            r.Parent.SummaryTasks.Remove(r);
                        }
                        SummaryTasks.Remove(r);
                    }
                }
                {
                    // Remaining levels from MaxLevel down to 1, deepest first, so a parent is
                    // recalculated after its children.
                    for (int i = MaxLevel; i > 0; i--)
                    {
                        foreach (SummaryTaskVm st in SummaryTasks.Where(st => st.OutlineLevel == i))
                        {
                            DateTime start = st.StartDate;
                            DateTime end = st.EndDate;
                            // From direct tasks, the start only moves earlier, and never to an
                            // unset task start; the end only moves later.
                            if (st.Tasks.Count > 0)
                            {
                                DateTime min = st.Tasks.Min(t => t.Start);
                                if (st.StartDate > min && !min.Equals(DateTime.MinValue))
                                    st.StartDate = min;
                                DateTime max = st.Tasks.Max(t => t.Finish);
                                if (st.EndDate < max)
                                {
                                    st.EndDate = max;
                                }
                            }
                            // From child groups, an unset start is always replaced. A set start or
                            // end moves only if the task step above already moved it: a group
                            // starting on day 5 with a child on day 3 stays on day 5 unless its
                            // tasks had already moved it.
                            if (st.SummaryTasks.Count > 0)
                            {
                                DateTime min = st.SummaryTasks.Min(s => s.StartDate);
                                if (st.StartDate.Equals(DateTime.MinValue))
                                {
                                    st.StartDate = min;
                                }
                                else if (st.StartDate > min)
                                {
                                    if (!st.StartDate.Equals(start) && !min.Equals(DateTime.MinValue))
                                        st.StartDate = min;
                                }
                                DateTime max = st.SummaryTasks.Max(s => s.EndDate);
                                if (st.EndDate < max)
                                {
                                    if (!st.EndDate.Equals(end))
                                        st.EndDate = max;
                                }
                            }
                        }
                    }
                    // The project dates follow the same scheme: first from non-summary tasks, then
                    // from top-level groups only if the task step already changed them.
                    DateTime holdStart = StartDate;
                    DateTime holdEnd = FinishDate;
                    if (Tasks.Count(t => !t.Summary) > 0)
                    {
                        DateTime earliestStart = Tasks.Where(t => !t.Summary).Min(t => t.Start);
                        if (StartDate.Equals(DateTime.MinValue))
                        {
                            StartDate = earliestStart;
                        }
                        else if (StartDate > earliestStart && !earliestStart.Equals(DateTime.MinValue))
                        {
                            StartDate = earliestStart;
                        }
                        DateTime end = Tasks.Where(t => !t.Summary).Max(t => t.Finish);
                        if (FinishDate < end)
                            FinishDate = end;
                    }
                    if (SummaryTasks.Count(s => s.Parent == null) > 0)
                    {
                        DateTime min = SummaryTasks.Where(s => s.Parent == null).Min(s => s.StartDate);
                        if (StartDate.Equals(DateTime.MinValue))
                        {
                            StartDate = min;
                        }
                        else if (StartDate > min)
                        {
                            if (!StartDate.Equals(holdStart) && !min.Equals(DateTime.MinValue))
                                StartDate = min;
                        }
                        DateTime max = SummaryTasks.Where(s => s.Parent == null).Max(s => s.EndDate);
                        if (FinishDate < max)
                        {
                            if (!FinishDate.Equals(holdEnd))
                                FinishDate = max;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                new ExceptionHandler().HandleException(e, "ProjectVm.CompressLevels", true);
            }
        }

        /// <summary>
        /// Semicolon-joined UIDs of included groups in collection order, for example "12;15;40"; it
        /// returns an empty string when there are no groups, none is included, or an error occurs.
        /// </summary>
        public string GetIncludedSummaryTasks()
        {
            try
            {
                if (SummaryTasks.Count() == 0)
                    return "";
                else if (SummaryTasks.Count(s => s.Include == true) == 0)
                    return "";
                return String.Join(";", (from s in (from o in SummaryTasks
                                                    where o.Include == true
                                                    select o)
                                         select s.UID.ToString()).ToArray());
            }
            catch (Exception exc)
            {
                new ExceptionHandler().HandleException(exc, "PageVm.GetIncludedSummaryTasks", true);
            }
            return "";

        }

        /// <summary>
        /// Recalculates heights of visible groups that show no child groups, then selects this
        /// project, clears the summary selection and raises TaskRefreshed.
        /// </summary>
        public void RefreshLevels()
        {
            try
            {
                // Returning inside the try skips the lines after the catch, so with no groups
                // nothing is selected, IsBusy is not touched and TaskRefreshed is not raised.
                if (SummaryTasks.Count == 0)
                    return;
                CurrentMessage = "Please wait whilst the tasks are analyzed...";
                IsBusy = true;
                // Only visible groups with nothing further to expand are recalculated.
                foreach (SummaryTaskVm st in SummaryTasks.Where(st => st.Visibility.Equals(Visibility.Visible) && st.SummaryTasksAvailable.Count == 0))
                {
                    st.RefreshHeight(true);
                }
            }
            catch (Exception exc)
            {
                new ExceptionHandler().HandleException(exc, "ProjectVm.RefreshLevels", true);
            }
            // Setting SelectedObject to this project does not clear SelectedSummaryTask, so it is
            // cleared explicitly right after.
            SelectedObject = this;
            SelectedSummaryTask = null;
            IsBusy = false;
            OnTaskRefreshed();
        }

        /// <summary>
        /// Produces a line such as "Plan - From &lt;start&gt; to &lt;finish&gt; [5 summaries, 40
        /// activities, 6 milestones]". Dates use dd-MMM-yy with the current culture's month names,
        /// and the counts cover all groups and tasks, not just the window.
        /// </summary>
        public override string ToString()
        {
            return String.Format("{0} - From {1} to {2} [{3} summaries, {4} activities, {5} milestones]",
                Name,
                StartDate.ToString("dd-MMM-yy"),
                FinishDate.ToString("dd-MMM-yy"),
                SummaryTasks.Count,
                Activities.Count,
                Milestones.Count);
        }
        #region CanExecuteCommandCancelDiagram

        /// <summary>
        /// Backing flag for the cancel command's predicate.
        /// </summary>
        [Browsable(false)]
        public bool CanExecuteCommandCancelDiagram
        {
            get
            {
                return _canExecuteCommandCancelDiagram;
            }

            set
            {
                if (_canExecuteCommandCancelDiagram == value)
                {
                    return;
                }

                _canExecuteCommandCancelDiagram = value;
                RaisePropertyChanged("CanExecuteCommandCancelDiagram");
            }
        }
        #endregion
        #region CommandCancelDiagram

        [Browsable(false)]
        public RelayCommand CommandCancelDiagram
        {
            get;
            private set;
        }

        /// <summary>
        /// Only a running worker is asked to stop; DoWork sees the request at its next check.
        /// </summary>
        private void ExecuteCommandCancelDiagram()
        {
            try
            {
                if (_worker.IsBusy)
                    _worker.CancelAsync();
            }
            catch (Exception exc)
            {
                new ExceptionHandler().HandleException(exc, "ProjectVm.ExecuteCommandCreateDiagram", true);
            }
        }

        #endregion
        #region CanExecuteCommandCreateDiagram

        [Browsable(false)]
        public bool CanExecuteCommandCreateDiagram
        {
            get
            {
                return _canExecuteCommandCreateDiagram;
            }

            set
            {
                if (_canExecuteCommandCreateDiagram == value)
                {
                    return;
                }

                _canExecuteCommandCreateDiagram = value;
                RaisePropertyChanged("CanExecuteCommandCreateDiagram");
            }
        }
        #endregion
        #region CommandCreateDiagram

        [Browsable(false)]
        public RelayCommand CommandCreateDiagram
        {
            get;
            private set;
        }

        /// <summary>
        /// Prepares levels if needed, starts the progress worker, and then draws the diagram on the
        /// calling thread. A null DocumentVm throws on the first check, and the handler reports it.
        /// </summary>
        private void ExecuteCommandCreateDiagram()
        {
            try
            {

                if (DocumentVm.ActivePageVm != null)
                {
                    if (!IsProcessed)
                    {
                        RefreshLevels();
                    }
                    IsBusy = true;
                    CurrentProgress = 0;
                    CurrentMessage = "Initializing...";
                    
                    // The worker only reports numbered progress. DiagramProject and FinishDiagram
                    // run right away on this thread, so progress updates posted to it may wait
                    // until these calls return.
                    _worker.RunWorkerAsync();
                    if (DocumentVm.ActivePageVm.DiagramProject())
                    {
                        // The 5 and 95 values and their messages are set only when the page
                        // reports success.
                        CurrentProgress = 5;
                        CurrentMessage = "Started ...";
                    }
                    if (DocumentVm.ActivePageVm.FinishDiagram())
                    {
                        CurrentProgress = 95;
                        CurrentMessage = "Finished ...";
                    }
                    IsBusy = false;
                }
            }
            catch (Exception exc)
            {
                new ExceptionHandler().HandleException(exc, "ProjectVm.ExecuteCommandCreateDiagram", true);
            }
        }


        #endregion
        #region CanExecuteCommandSummarizeTasksXml

        public bool CanExecuteCommandSummarizeTasksXml
        {
            get
            {
                return _canExecuteCommandSummarizeTasksXml;
            }

            set
            {
                if (_canExecuteCommandSummarizeTasksXml == value)
                {
                    return;
                }

                _canExecuteCommandSummarizeTasksXml = value;
                RaisePropertyChanged("CanExecuteCommandSummarizeTasksXml");
            }
        }
        #endregion
        #region CommandSummarizeTasksXml

        public RelayCommand CommandSummarizeTasksXml
        {
            get;
            private set;
        }

        /// <summary>
        /// Runs the grouping pipeline again. With a document, the XML is reloaded and imported
        /// first, so SplitWBSCodes, CompressLevels and SummarizeTasks run once inside
        /// ImportMSProject and once more below.
        /// </summary>
        private void ExecuteCommandSummarizeTasksXml()
        {
            try
            {
                if (DocumentVm != null)
                {
                    // The || short-circuits: if LoadProjectXml fails, ImportMSProject is not
                    // called, and either failure ends the command.
                    if (!DocumentVm.LoadProjectXml() || !ImportMSProject())
                    {
                        return;
                    }
                }
                // Without a document, the pipeline runs on the tasks already loaded.
                SplitWBSCodes();
                CompressLevels();
                SummarizeTasks();
                Refresh(true);
            }
            catch (Exception exc)
            {
                new ExceptionHandler().HandleException(exc, "ProjectVm.ExecuteCommandSummarizeXml", true);
            }
        }
        #endregion
        #region Nones

        #region CanExecuteCommandIncludeNone

        [Browsable(false)]
        public bool CanExecuteCommandIncludeNone
        {
            get
            {
                return _canExecuteCommandIncludeNone;
            }

            set
            {
                if (_canExecuteCommandIncludeNone == value)
                {
                    return;
                }

                _canExecuteCommandIncludeNone = value;
                RaisePropertyChanged("CanExecuteCommandIncludeNone");
            }
        }
        #endregion
        #region CommandIncludeNone

        [Browsable(false)]
        public RelayCommand CommandIncludeNone
        {
            get;
            private set;
        }

        /// <summary>
        /// Sets Include to false on every group at every depth, since SummaryTasks is flat; the
        /// project's own Include is not changed.
        /// </summary>
        private void ExecuteCommandIncludeNone()
        {
            try
            {
                foreach (SummaryTaskVm wbs in SummaryTasks)
                {
                    wbs.Include = false;
                }
            }
            catch (Exception exc)
            {
                new ExceptionHandler().HandleException(exc, "SummaryTaskVm.ExecuteCommandIncludeNone", true);
            }
        }

        #endregion
        #endregion
        #region Alls

        #region CanExecuteCommandIncludeAll

        [Browsable(false)]
        public bool CanExecuteCommandIncludeAll
        {
            get
            {
                return _canExecuteCommandIncludeAll;
            }

            set
            {
                if (_canExecuteCommandIncludeAll == value)
                {
                    return;
                }

                _canExecuteCommandIncludeAll = value;
                RaisePropertyChanged("CanExecuteCommandIncludeAll");
            }
        }
        #endregion
        #region CommandIncludeAll

        [Browsable(false)]
        public RelayCommand CommandIncludeAll
        {
            get;
            private set;
        }

        /// <summary>
        /// Sets Include to true on every group at every depth; the project's own Include is not
        /// changed.
        /// </summary>
        private void ExecuteCommandIncludeAll()
        {
            try
            {
                foreach (SummaryTaskVm wbs in SummaryTasks)
                {
                    wbs.Include = true;
                }
            }
            catch (Exception exc)
            {
                new ExceptionHandler().HandleException(exc, "ProjectVm.ExecuteCommandIncludeAll", true);
            }
        }
        #endregion
        #endregion
        #region CanExecuteCommandOpenTimeline

        public bool CanExecuteCommandOpenTimeline
        {
            get
            {
                return _canExecuteCommandOpenTimeline;
            }

            set
            {
                if (_canExecuteCommandOpenTimeline == value)
                {
                    return;
                }

                _canExecuteCommandOpenTimeline = value;
                RaisePropertyChanged("CanExecuteCommandOpenTimeline");
            }
        }
        #endregion
        #region CommandOpenTimeline

        public RelayCommand CommandOpenTimeline
        {
            get;
            private set;
        }

        /// <summary>
        /// The timeline window opens, modally, only when something is selected; ShowDialog blocks
        /// until it is closed.
        /// </summary>
        private void ExecuteCommandOpenTimeline()
        {
            try
            {
                if (SummaryTasksSelected.Count > 0 || ActivitiesSelected.Count > 0 || MilestonesSelected.Count > 0)
                {
                    WindowViewTimeLine window = new WindowViewTimeLine(this);
                    window.ShowDialog();
                }
            }
            catch (Exception exc)
            {
                new ExceptionHandler().HandleException(exc, "ProjectVm.ExecuteCommandOpenTimeline", true);
            }
        }

        #endregion
        #region CanExecuteCommandPreviewTimeline

        [Browsable(false)]
        public bool CanExecuteCommandPreviewTimeline
        {
            get
            {
                return _canExecuteCommandPreviewTimeline;
            }

            set
            {
                if (_canExecuteCommandPreviewTimeline == value)
                {
                    return;
                }

                _canExecuteCommandPreviewTimeline = value;
                RaisePropertyChanged("CanExecuteCommandPreviewTimeline");
            }
        }
        #endregion
        #region CommandPreviewTimeline

        [Browsable(false)]
        public RelayCommand CommandPreviewTimeline
        {
            get;
            private set;
        }

        /// <summary>
        /// Only recalculates group heights and raises TaskRefreshed through RefreshLevels.
        /// </summary>
        private void ExecuteCommandPreviewTimeline()
        {
            try
            {
                
                RefreshLevels();
            }
            catch (Exception exc)
            {
                new ExceptionHandler().HandleException(exc, "ProjectVm.ExecuteCommandPreviewTimeline", true);
            }
        }

        #endregion
        #region CanExecuteCommandOpenSummaryTasks

        /// <summary>
        /// The getter reports whether any group is selected; Refresh raises this name so bindings
        /// read it again. The setter stores the backing field.
        /// </summary>
        [Browsable(false)]
        public bool CanExecuteCommandOpenSummaryTasks
        {
            get
            {
                return SummaryTasksSelected.Count() > 0;
            }

            set
            {
                if (_canExecuteCommandOpenSummaryTasks == value)
                {
                    return;
                }

                _canExecuteCommandOpenSummaryTasks = value;
                RaisePropertyChanged("CanExecuteCommandOpenSummaryTasks");
            }
        }
        #endregion
        #region CommandOpenSummaryTasks

        [Browsable(false)]
        public RelayCommand CommandOpenSummaryTasks
        {
            get;
            private set;
        }

        /// <summary>
        /// Opens a modal window with the selected groups, computed at the moment of the call.
        /// </summary>
        private void ExecuteCommandOpenSummaryTasks()
        {
            try
            {
                WindowSummaryTasks window = new WindowSummaryTasks(this, SummaryTasksSelected);
                window.ShowDialog();
            }
            catch (Exception exc)
            {
                new ExceptionHandler().HandleException(exc, "ProjectVm.ExecuteCommandOpenSummaryTasks", true);
            }
        }

        #endregion
        #region CanExecuteCommandOpenMilestones

        /// <summary>
        /// The getter reports whether any milestone is selected; the setter stores the backing
        /// field.
        /// </summary>
        [Browsable(false)]
        public bool CanExecuteCommandOpenMilestones
        {
            get
            {
                return MilestonesSelected.Count() > 0;
            }

            set
            {
                if (_canExecuteCommandOpenMilestones == value)
                {
                    return;
                }

                _canExecuteCommandOpenMilestones = value;
                RaisePropertyChanged("CanExecuteCommandOpenMilestones");
            }
        }
        #endregion
        #region CommandOpenMilestones

        [Browsable(false)]
        public RelayCommand CommandOpenMilestones
        {
            get;
            private set;
        }

        /// <summary>
        /// Opens the shared tasks window with the selected milestones.
        /// </summary>
        private void ExecuteCommandOpenMilestones()
        {
            try
            {
                WindowTasks window = new WindowTasks(this, MilestonesSelected);
                window.ShowDialog();
            }
            catch (Exception exc)
            {
                new ExceptionHandler().HandleException(exc, "ProjectVm.ExecuteCommandOpenMilestones", true);
            }
        }

        #endregion
        #region CanExecuteCommandOpenActivities

        /// <summary>
        /// The getter reports whether any activity is selected; the setter stores the backing
        /// field.
        /// </summary>
        [Browsable(false)]
        public bool CanExecuteCommandOpenActivities
        {
            get
            {
                return ActivitiesSelected.Count() > 0;
            }

            set
            {
                if (_canExecuteCommandOpenActivities == value)
                {
                    return;
                }

                _canExecuteCommandOpenActivities = value;
                RaisePropertyChanged("CanExecuteCommandOpenActivities");
            }
        }
        #endregion
        #region CommandOpenActivities

        [Browsable(false)]
        public RelayCommand CommandOpenActivities
        {
            get;
            private set;
        }

        /// <summary>
        /// Opens the shared tasks window with the selected activities.
        /// </summary>
        private void ExecuteCommandOpenActivities()
        {
            try
            {
                WindowTasks window = new WindowTasks(this, ActivitiesSelected);
                window.ShowDialog();
            }
            catch (Exception exc)
            {
                new ExceptionHandler().HandleException(exc, "ProjectVm.ExecuteCommandOpenActivities", true);
            }
        }
        #endregion

		#endregion
        #region Events

        /// <summary>
        /// With no subscribers the event is null, hence the check before raising.
        /// </summary>
        public virtual void OnTaskRefreshed()
        {
            if (TaskRefreshed != null)
                TaskRefreshed(this, EventArgs.Empty);
        }

        #endregion
		#region Public Methods

        /// <summary>
        /// Raises TaskRefreshed without recalculating anything.
        /// </summary>
        public void RefreshTask()
        {
            OnTaskRefreshed();
        }

        #endregion
        #region Worker Methods
        /// <summary>
        /// Reports a series of progress steps and stops early when
        /// a cancellation request is pending.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void _worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on a worker thread; IsBusy is set from there.
            try
            {
                IsBusy = true;
                for (int i = 0; i < 100; i++)
                {
                    // Sends percentages 0 to 99, each with a message "Updating " plus the step
                    // number.
                    _worker.ReportProgress(i, "Updating " + i.ToString());

                    // Periodically check if a cancellation request is pending.
                    if (_worker.CancellationPending)
                    {
                        break;
                    }
                }
                // Result is set to true whether the loop ran to the end or stopped on
                // cancellation.
                e.Result = true;
            }
            catch (Exception exc)
            {
                new ExceptionHandler().HandleException(exc, "ProjectVm.worker_DoWork", false);
            }
        }
        /// <summary>
        /// This method receives the progress updates and shows them as the
        /// current message and progress.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void _worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Runs on the thread that started the worker when it has a synchronization context,
            // such as the UI thread, so bound properties can be set here.
            try
            {
                CurrentMessage = e.UserState.ToString();
                CurrentProgress = e.ProgressPercentage;
            }
            catch (Exception exc)
            {
                new ExceptionHandler().HandleException(exc, "ProjectVm.worker_ProgressChanged", false);
            }
        }
        /// <summary>
        /// This method is called on the main GUI thread when the background worker
        /// thread quits or you call the CancelAsync method.
        /// It must check the state of the e parameters to see what really happened.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void _worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The order of checks matters: reading e.Result throws when the work was cancelled or
            // failed, so Cancelled and Error are tested before the cast.
            try
            {
                if (e.Cancelled)
                {
                    CurrentMessage = "Operation cancelled";
                }
                else if (e.Error != null)
                {
                    CurrentMessage = "Error in process : " + e.Error;
                }
                else if (!(bool)e.Result)
                {
                    System.Windows.MessageBox.Show("Unable to create the diagram", "Create Error");
                }
                else
                {
                    // On success, the busy flag is cleared and the method returns early.
                    IsBusy = false;
                    return;
                }
            }
            catch (Exception exc)
            {
                new ExceptionHandler().HandleException(exc, "ProjectVm.worker_RunWorkerCompleted", false);
            }
            // Reached after a cancel, an error, a false result or an exception in this handler, so
            // the busy flag is cleared on every path.
            IsBusy = false;
        }
        #endregion
	}
}
