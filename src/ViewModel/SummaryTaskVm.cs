/*
 * Models one summary node of a project's task tree for WPF binding. It owns a list of TaskVm items
 * and child SummaryTaskVm nodes, and from them derives the filtered task lists, date ranges, row
 * counts and heights a timeline view shows. These values are recomputed on every read from
 * Include, IsExpanded and the ProjectVm's selected date window. Refresh re-raises their change
 * notices rather than caching them. Include is tri-state: setting it pushes the value down to
 * every child and refreshes the parent, while IsBusy flags keep Refresh from recomputing Include
 * mid-update. CalculateRowCols, helped by FillInTasks and TraceFSLinks, assigns Row and Column
 * once per instance.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using AldeVio.Model;
using AldeVio.Util;
using AldeVio.View;

namespace AldeVio.ViewModel
{
    /// <summary>
    /// Each instance is one node: Parent links up, SummaryTasks and Tasks link down, and Level,
    /// Path and the recursive counts walk these links on every read.
    /// </summary>
    public class SummaryTaskVm : ViewModelBase
    {
        private ProjectVm _Project;
        private int _UID;
        private int _ID;
        private string _GUID;
        private string _Name;
        private string _WBS;
        private DateTime _StartDate;
        private DateTime _EndDate;
        private bool _IsSummary;
        private int _OutlineLevel;
        private string _OutlineNumber;
        private int _Row;
        private int _Column;
        private int _TimelineIndex;
        private bool _IsProcessed;
        private SummaryTaskVm _Parent;
        private SummaryTaskVm _CurrentSummaryTask;
        private ObservableCollection<SummaryTaskVm> _SummaryTasks;
        private object _SelectedObject;
        private ObservableCollection<TaskVm> _Tasks;
        private SolidColorBrush _Color;
        private int _ChildCount;
        private double _X;
        private double _Y;
        private double _PinY;
        /// <summary>
        /// Starts at 25 and changes only through the Height setter; TotalHeight and GetTotalHeight
        /// compute their results without reading it.
        /// </summary>
        private double _Height = 25;
        private bool _ShapeExists;
        private bool _IsSelected;
        private bool _IsHitTestVisible;
        private Visibility _Visibility;
        private bool _IsBusy;
        private bool _IsEmpty;
        private TaskVm _SelectedTask;

        public ProjectVm Project
        {
            get => _Project;
            set
            {
                if(Equals(value, _Project)) return;
                _Project = value;
                RaisePropertyChanged(nameof(Project));
            }
        }

        [DisplayName("UID")]
        [Description("UID")]
        [Category("Details")]
        [Browsable(true)]
        public int UID
        {
            get => _UID;
            set
            {
                if(value == _UID) return;
                _UID = value;
                RaisePropertyChanged(nameof(UID));
            }
        }

        [DisplayName("ID")]
        [Description("ID")]
        [Category("Details")]
        [Browsable(true)]
        public int ID
        {
            get => _ID;
            set
            {
                if(value == _ID) return;
                _ID = value;
                RaisePropertyChanged(nameof(ID));
            }
        }

        [DisplayName("GUID")]
        [Description("GUID")]
        [Category("Details")]
        [Browsable(true)]
        public string GUID
        {
            get => _GUID;
            set
            {
                if(value == _GUID) return;
                _GUID = value;
                RaisePropertyChanged(nameof(GUID));
            }
        }

        [DisplayName("Name")]
        [Description("Name")]
        [Category("Details")]
        [Browsable(true)]
        public string Name
        {
            get => _Name;
            set
            {
                if(value == _Name) return;
                _Name = value;
                RaisePropertyChanged(nameof(Name));
            }
        }

        [DisplayName("WBS")]
        [Description("WBS")]
        [Category("Details")]
        [Browsable(true)]
        public string WBS
        {
            get => _WBS;
            set
            {
                if(value == _WBS) return;
                _WBS = value;
                RaisePropertyChanged(nameof(WBS));
                // ShapeName is built from WBS, so it is re-announced here; a WBS of "1.2" gives
                // "WBS_1.2".
                RaisePropertyChanged(nameof(ShapeName));
            }
        }

        [DisplayName("Start Date")]
        [Description("Start Date")]
        [Category("Details")]
        [Browsable(true)]
        public DateTime StartDate
        {
            get => _StartDate;
            set
            {
                if(value == _StartDate) return;
                // If a PropertyChanged handler throws, the exception goes to ExceptionHandler and
                // the setter returns normally, with the new date already stored.
                try
                {
                    _StartDate = value;
                    RaisePropertyChanged(nameof(StartDate));
                    RaisePropertyChanged(nameof(StartDateAsString));
                }
                catch(Exception ex)
                {
                    new ExceptionHandler().HandleException(ex, "SummaryTask.StartDate", true);
                }
            }
        }

        [Browsable(true)]
        public string StartDateAsString
        {
            // Formats with the current culture as two-digit day, abbreviated month name and
            // two-digit year. The empty setter lets a two-way binding write without error while
            // the text stays derived from StartDate.
            get => StartDate.ToString("dd-MMM-yy");
            set { }
        }

        [DisplayName("End Date")]
        [Description("End Date")]
        [Category("Details")]
        [Browsable(true)]
        public DateTime EndDate
        {
            get => _EndDate;
            set
            {
                if(value == _EndDate) return;
                try
                {
                    _EndDate = value;
                    RaisePropertyChanged(nameof(EndDate));
                    RaisePropertyChanged(nameof(EndDateAsString));
                }
                catch(Exception ex)
                {
                    new ExceptionHandler().HandleException(ex, "SummaryTask.EndDate", true);
                }
            }

        }

        [Browsable(true)]
        public string EndDateAsString
        {
            get => EndDate.ToString("dd-MMM-yy");
            set { }
        }

        /// <summary>
        /// Earliest start among activities, milestones and child summaries, or DateTime.MinValue
        /// when all three are empty. Tasks flagged Summary belong to neither Activities nor
        /// Milestones, so they never count here. Each Activities or Milestones read builds a fresh
        /// filtered list.
        /// </summary>
        public DateTime GetStartDate()
        {
            if(!Activities.Any() && !Milestones.Any() && !SummaryTasks.Any())
                return DateTime.MinValue;

            // MaxValue as the seed lets the first non-empty group win outright; later groups
            // replace it only when earlier.
            DateTime start = DateTime.MaxValue;
            if(Activities.Count() > 0)
                start = Activities.Min(a => a.Start);

            if(Milestones.Count() > 0)
            {
                var firstMilestone = Milestones.Min(m => m.Start);
                if(firstMilestone < start)
                    start = firstMilestone;
            }

            if(SummaryTasks.Count > 0)
            {
                // Reads each child's stored StartDate, not its GetStartDate, so children need
                // their dates set before this runs.
                var firstSummary = SummaryTasks.Min(m => m.StartDate);
                if(firstSummary < start)
                    start = firstSummary;
            }

            return start;
        }

        /// <summary>
        /// Mirror of GetStartDate with the sentinels swapped: an empty summary yields
        /// DateTime.MaxValue here but MinValue from GetStartDate, so both sentinels must be tested
        /// before the two results are compared.
        /// </summary>
        public DateTime GetEndDate()
        {
            if(Activities.Count() == 0 && Milestones.Count() == 0 && SummaryTasks.Count() == 0)
                return DateTime.MaxValue;

            DateTime end = DateTime.MinValue;
            if(Activities.Count > 0)
                end = Activities.Max(a => a.Finish);

            if(Milestones.Count > 0)
            {
                var lastMilestone = Milestones.Max(m => m.Finish);
                if(lastMilestone > end)
                    end = lastMilestone;
            }

            if(SummaryTasks.Count > 0)
            {
                // Like GetStartDate, this uses the children's stored EndDate rather than recursing
                // into them.
                var lastSummary = SummaryTasks.Max(m => m.EndDate);
                if(lastSummary > end)
                    end = lastSummary;
            }

            return end;
        }

        [Browsable(true)]
        public string ShapeName => "WBS_" + WBS;

        [Browsable(false)]
        public bool IsSummary { get => _IsSummary; set { if(value == _IsSummary) return; _IsSummary = value; RaisePropertyChanged(nameof(IsSummary)); } }

        /// <summary>
        /// Only a root summary's stored value is ever read back, because the getter derives every
        /// child's level from its parent; Initialize replaces the -1 with 0.
        /// </summary>
        private int _Level = -1;
        [Browsable(false)]
        public int Level
        {
            get
            {
                // Recursive: a root stored at 0 gives its child 1 and its grandchild 2, whatever
                // was stored on those children.
                if(Parent != null)
                    return Parent.Level + 1;
                return _Level;
            }
            set
            {
                if(value == _Level) return;
                _Level = value;
                RaisePropertyChanged(nameof(Level));
                // Color is computed from Level, so a level change also re-announces it.
                RaisePropertyChanged(nameof(Color));
            }
        }

        [DisplayName("Outline Level")]
        [Description("Outline Level")]
        [Category("Details")]
        [Browsable(true)]
        public int OutlineLevel { get => _OutlineLevel; set { if(value == _OutlineLevel) return; _OutlineLevel = value; RaisePropertyChanged(nameof(OutlineLevel)); } }

        [DisplayName("Outline Number")]
        [Description("Outline Number")]
        [Category("Details")]
        [Browsable(true)]
        public string OutlineNumber { get => _OutlineNumber; set { if(value == _OutlineNumber) return; _OutlineNumber = value; RaisePropertyChanged(nameof(OutlineNumber)); } }

        [DisplayName("Row")]
        [Description("Row")]
        [Category("Details")]
        [Browsable(true)]
        public int Row { get => _Row; set { if(value == _Row) return; _Row = value; RaisePropertyChanged(nameof(Row)); } }

        [DisplayName("Column")]
        [Description("Column")]
        [Category("Details")]
        [Browsable(true)]
        public int Column { get => _Column; set { if(value == _Column) return; _Column = value; RaisePropertyChanged(nameof(Column)); } }

        [Browsable(false)]
        public int TimelineIndex
        {
            get => _TimelineIndex;
            set
            {
                if(_TimelineIndex == value) return;
                _TimelineIndex = value;

                RaisePropertyChanged(nameof(TimelineIndex));
            }
        }

        [Browsable(false)]
        public bool IsProcessed { get => _IsProcessed; set { if(value == _IsProcessed) return; _IsProcessed = value; RaisePropertyChanged(nameof(IsProcessed)); } }

        /// <summary>
        /// Path is derived from the parent chain and is re-announced here. Level and Color also
        /// depend on Parent, but they are announced only when AddChild then sets Level to a new
        /// value.
        /// </summary>
        public SummaryTaskVm Parent
        {
            get => _Parent;
            set
            {
                if(Equals(value, _Parent)) return;
                _Parent = value;
                RaisePropertyChanged(nameof(Parent));
                RaisePropertyChanged(nameof(Path));
            }
        }

        public SummaryTaskVm CurrentSummaryTask
        {
            get => _CurrentSummaryTask;
            set
            {
                if(Equals(value, _CurrentSummaryTask)) return;
                _CurrentSummaryTask = value;
                RaisePropertyChanged(nameof(CurrentSummaryTask));
            }
        }

        public ObservableCollection<SummaryTaskVm> SummaryTasks
        {
            get => _SummaryTasks;
            set
            {
                if(Equals(value, _SummaryTasks)) return;
                _SummaryTasks = value;
                RaisePropertyChanged(nameof(SummaryTasks));
                // Label shows SummaryTasks.Count. Only replacing the collection re-announces it;
                // adding or removing children does not.
                RaisePropertyChanged(nameof(Label));
            }
        }

        [DisplayName("SelectedObject")]
        [Category("Properties")]
        [Browsable(false)]
        public object SelectedObject
        {
            get => _SelectedObject;
            set
            {
                if(_SelectedObject == value) return;
                _SelectedObject = value;
                RaisePropertyChanged(nameof(SelectedObject));
            }
        }

        /// <summary>
        /// Tasks that are neither milestones nor summaries. A new list is built on every read, so
        /// code that uses it several times pays for each filter pass.
        /// </summary>
        public List<TaskVm> Activities
        {
            get { return Tasks.Where(t => !t.Milestone && !t.Summary).ToList(); }
        }

        public List<TaskVm> Milestones
        {
            get { return Tasks.Where(t => t.Milestone && !t.Summary).ToList(); }
        }

        /// <summary>
        /// Recursive count of own tasks of every kind, child summaries, and everything below them.
        /// Example: 3 tasks and 2 leaf children holding 1 task each gives 3 + 2 + (1 + 1) = 7. The
        /// Count guard only skips the Sum call, since Sum over an empty list is already 0.
        /// </summary>
        public int AllTasksCount
        {
            get { return Tasks.Count + SummaryTasks.Count + (SummaryTasks.Count > 0 ? SummaryTasks.Sum(st => st.AllTasksCount) : 0); }
        }
        public int AllSummaryTasksCount
        {
            get { return SummaryTasks.Count + (SummaryTasks.Count > 0 ? SummaryTasks.Sum(st => st.AllSummaryTasksCount) : 0); }
        }
        public int AllActivitiesCount
        {
            // Counts only Activities at each level, so tasks flagged Summary or Milestone are left
            // out at every depth.
            get { return Activities.Count + (SummaryTasks.Count > 0 ? SummaryTasks.Sum(st => st.AllActivitiesCount) : 0); }
        }
        public int AllMilestonesCount
        {
            get { return Milestones.Count + (SummaryTasks.Count > 0 ? SummaryTasks.Sum(st => st.AllMilestonesCount) : 0); }
        }

        /// <summary>
        /// Replaced by reference only: items added to or removed from the same collection raise
        /// none of these notices, so Refresh is needed for the derived lists to be re-read.
        /// </summary>
        public ObservableCollection<TaskVm> Tasks
        {
            get => _Tasks;
            set
            {
                if(ReferenceEquals(_Tasks, value)) return;
                _Tasks = value;
                RaisePropertyChanged(nameof(Tasks));
                RaisePropertyChanged(nameof(Activities));
                RaisePropertyChanged(nameof(Milestones));
                RaisePropertyChanged(nameof(TasksAvailable));
                RaisePropertyChanged(nameof(ActivitiesAvailable));
                RaisePropertyChanged(nameof(MilestonesAvailable));
            }
        }

        /// <summary>
        /// Tasks drawn in this summary's box. When expanded or childless, KeepSummaries keeps only
        /// own selected tasks; otherwise the selected tasks of expanded children that have children
        /// are pulled up too. When collapsed with children, it adds every selected child's
        /// available tasks and those of the grandchildren the children expose, so the box shows all
        /// tasks beneath it. Union drops repeats as judged by TaskVm equality.
        /// </summary>
        [DisplayName("Available Tasks")]
        [Category("Collections")]
        [Browsable(false)]
        public List<TaskVm> TasksAvailable
        {
            get
            {
                if(IsExpanded || !SummaryTasks.Any())
                {
                    if(Project.KeepSummaries)
                        return TasksSelected;
                    return TasksSelected.Union(SummaryTasksSelected.Where(st => st.IsExpanded && st.SummaryTasks.Count > 0).SelectMany(st => st.TasksSelected)).ToList();
                }
                return TasksSelected.Union
                    (
                        SummaryTasksSelected.SelectMany(st => st.TasksAvailable)
                    .Union(SummaryTasksSelected.SelectMany(st => st.SummaryTasksAvailable).SelectMany(st => st.TasksAvailable))
                    ).ToList();
            }
        }

        [DisplayName("Tooltip Tasks")]
        [Category("Collections")]
        [Browsable(false)]
        public List<TaskVm> TasksTooltip
        {
            // Expanded, this equals TasksAvailable. Collapsed, it takes the same merged set as the
            // collapsed branch of TasksAvailable, which for a summary with no children is just
            // TasksSelected.
            get
            {
                if(IsExpanded)
                    return TasksAvailable;
                return TasksSelected.Union(SummaryTasksSelected.SelectMany(st => st.TasksAvailable).
                    Union(SummaryTasksSelected.SelectMany(st => st.SummaryTasksAvailable).SelectMany(st => st.TasksAvailable))).ToList();
            }
        }

        /// <summary>
        /// Filters by Parent == this, which AddChild sets for every child it adds, and orders by
        /// the children's stored StartDate.
        /// </summary>
        [DisplayName("Child Summary Tasks")]
        [Category("Filters")]
        [Browsable(false)]
        public IOrderedEnumerable<SummaryTaskVm> ChildSummaryTasks => SummaryTasks.Where(o => o.Parent == this).OrderBy(o => o.StartDate);

        /// <summary>
        /// Include false empties the list; null (mixed) and true both fall through. Only Milestone
        /// is tested, so tasks flagged Summary stay in, unlike in Activities.
        /// </summary>
        public List<TaskVm> ActivitiesIncluded
        {
            get
            {
                if(Include.HasValue)
                {
                    if(!Include.Value)
                        return new List<TaskVm>();
                }
                return TasksIncluded.Where(t => !t.Milestone).OrderBy(o => o.Row).ToList();
            }
        }

        public List<TaskVm> TasksIncluded
        {
            get
            {
                if(Include.HasValue)
                {
                    if(!Include.Value)
                        return new List<TaskVm>();
                }
                // Overlap test against the project's selected window, inclusive at both ends. With
                // a window from day 10 to day 20, a task from day 20 to day 25 is included and one
                // from day 21 to day 25 is not.
                return Tasks.Where(t => t.Start <= Project.HighestSelectedDate && t.Finish >= Project.LowestSelectedDate).ToList();
            }
        }

        public List<TaskVm> MilestonesIncluded
        {
            get
            {
                if(Include.HasValue)
                {
                    if(!Include.Value)
                        return new List<TaskVm>();
                }
                return TasksIncluded.Where(t => t.Milestone).OrderBy(o => o.Row).ToList();
            }
        }

        public List<SummaryTaskVm> SummaryTasksIncluded
        {
            get
            {
                if(Include.HasValue)
                {
                    if(!Include.Value)
                        return new List<SummaryTaskVm>();
                }
                // Recursive: a child counts when it, or anything below it, has an included task. A
                // child whose Include is false returns empty lists and drops out. Results are
                // sorted by the Row that CalculateRowCols assigned.
                return SummaryTasks.Where(o => o.SummaryTasksIncluded.Count > 0 || o.TasksIncluded.Count > 0).OrderBy(o => o.Row).ToList();
            }
        }
        /// <summary>
        /// Applies the same inclusive window test as TasksIncluded to its output, so the result
        /// equals TasksIncluded, including the empty list when Include is false.
        /// </summary>
        public List<TaskVm> TasksSelected => TasksIncluded.Where(t => (t.Start <= Project.HighestSelectedDate && t.Finish >= Project.LowestSelectedDate)).ToList();

        public List<TaskVm> ActivitiesSelected => ActivitiesIncluded;

        [DisplayName("Available Activities")]
        [Category("Collections")]
        [Browsable(false)]
        public List<TaskVm> ActivitiesAvailable
        {
            get { return TasksAvailable.Where(t => !t.Milestone).ToList(); }
        }

        [DisplayName("Tooltip Activities")]
        [Category("Collections")]
        [Browsable(false)]
        public List<TaskVm> ActivitiesTooltip
        {
            get { return TasksTooltip.Where(t => !t.Milestone).ToList(); }
        }


        public List<TaskVm> MilestonesSelected => MilestonesIncluded;

        [DisplayName("Available Milestones")]
        [Category("Collections")]
        [Browsable(false)]
        public List<TaskVm> MilestonesAvailable
        {
            get { return TasksAvailable.Where(t => t.Milestone).ToList(); }
        }

        [DisplayName("Tooltip Milestones")]
        [Category("Collections")]
        [Browsable(false)]
        public List<TaskVm> MilestonesTooltip
        {
            get { return TasksTooltip.Where(t => t.Milestone).ToList(); }
        }

        /// <summary>
        /// Alias of SummaryTasksIncluded, recomputed recursively on each read.
        /// </summary>
        public List<SummaryTaskVm> SummaryTasksSelected
        {
            get
            {
                return SummaryTasksIncluded;
            }
        }
        /// <summary>
        /// Child boxes drawn inside this one. Collapsed gives none, and expanded with KeepSummaries
        /// gives every selected child. Otherwise, expanded children that have selected children are
        /// replaced by their own available children, flattening nested levels. Example: A is
        /// expanded and holds B (expanded, with leaves C and D) and E (collapsed); A returns E, C
        /// and D.
        /// </summary>
        public List<SummaryTaskVm> SummaryTasksAvailable
        {
            get
            {
                if(IsExpanded)
                {
                    if(Project.KeepSummaries)
                        return SummaryTasksSelected;
                    else
                    {
                        return
                            SummaryTasksSelected.Where(st => !st.IsExpanded || st.SummaryTasksSelected.Count == 0)
                                .Union
                            (
                                SummaryTasksSelected.Where(st => st.IsExpanded && st.SummaryTasksSelected.Count > 0)
                            .SelectMany(st => st.SummaryTasksAvailable)
                            ).ToList();
                    }
                }
                return new List<SummaryTaskVm>();
            }
        }

        /// <summary>
        /// Like SummaryTasksAvailable without the KeepSummaries branch. An expanded child with no
        /// included children appears itself, because the first filter keeps it and its own
        /// available list adds nothing.
        /// </summary>
        public List<SummaryTaskVm> SummaryTasksTooltip
        {
            get
            {
                if(IsExpanded)
                {
                    return
                        SummaryTasksSelected.Where(st => !st.IsExpanded || st.SummaryTasksIncluded.Count == 0)
                            .Union
                        (
                            SummaryTasksSelected.Where(st => st.IsExpanded)
                        .SelectMany(st => st.SummaryTasksAvailable)
                        ).ToList();
                }
                return new List<SummaryTaskVm>();
            }
        }

        /// <summary>
        /// Italic, light, grey text marks a summary whose stored range lies wholly outside the
        /// project's selected window, starting after its end or ending before its start. Touching
        /// either edge still counts as inside.
        /// </summary>
        public FontStyle FontStyle { get { return (StartDate > Project.HighestSelectedDate || EndDate < Project.LowestSelectedDate) ? FontStyles.Italic : FontStyles.Normal; } }
        public System.Windows.FontWeight FontWeight { get { return (StartDate > Project.HighestSelectedDate || EndDate < Project.LowestSelectedDate) ? FontWeights.Light : FontWeights.Normal; } }
        public System.Windows.Media.SolidColorBrush FontColor { get { return (StartDate > Project.HighestSelectedDate || EndDate < Project.LowestSelectedDate) ? Brushes.Gray : Brushes.Black; } }

        /// <summary>
        /// Shade by depth, starting from RGB (0,112,192). Green gains 10 and blue 20 per level,
        /// each capped at 255, and red gains 21 per level only once both are capped. Level 0 gives
        /// (0,112,192), level 2 gives (0,132,232) and level 4 gives (0,152,255). Green caps at
        /// level 15, where red jumps straight to the cap, giving (255,255,255).
        /// </summary>
        public SolidColorBrush Color
        {
            get
            {
                try
                {
                    byte red = 0;
                    byte green = 112;
                    byte blue = 192;
                    // The sums are done in int, so the cap test sees values above 255 before the
                    // byte cast could wrap them.
                    if(green + Level * 10 > 255)
                        green = 255;
                    else green = (byte)(green + Level * 10);
                    if(blue + Level * 20 > 255)
                        blue = 255;
                    else blue = (byte)(blue + Level * 20);

                    if(blue == 255 && green == 255)
                    {
                        if(red + Level * 21 > 255)
                            red = 255;
                        else red = (byte)(red + Level * 21);
                    }
                    return new SolidColorBrush(System.Windows.Media.Color.FromRgb(red, green, blue));
                }
                catch(Exception ex)
                {
                    new ExceptionHandler().HandleException(ex, "SummaryTaskVm.Color", true);
                }
                // The stored _Color is returned only when building the brush throws; otherwise
                // every read builds a new brush from Level.
                return _Color;
            }
            set
            {
                if(ReferenceEquals(_Color, value)) return;
                _Color = value;
                RaisePropertyChanged(nameof(Color));
            }
        }



        /// <summary>
        /// Each section collapses when its selected list is empty; Refresh re-announces all three.
        /// </summary>
        public Visibility SummaryTasksVisibility { get { return (SummaryTasksSelected.Count == 0) ? Visibility.Collapsed : Visibility.Visible; } }
        public Visibility ActivitiesVisibility { get { return (ActivitiesSelected.Count == 0) ? Visibility.Collapsed : Visibility.Visible; } }
        public Visibility MilestonesVisibility { get { return (MilestonesSelected.Count == 0) ? Visibility.Collapsed : Visibility.Visible; } }

        public Visibility EditTimelineVisibility { get { return Visibility.Collapsed; } }

        public Visibility ViewTimelineVisibility { get { return Visibility.Visible; } }

        /// <summary>
        /// Fractional days between the stored dates: a span of a day and a half gives 1.5, which
        /// Label and ToString round with the "0" format.
        /// </summary>
        public double Duration => (EndDate - StartDate).TotalDays;

        [DisplayName("ChildCount")]
        [Description("ChildCount")]
        [Category("Details")]
        [Browsable(false)]
        public int ChildCount
        {
            get => _ChildCount;
            set
            {
                if(value == _ChildCount) return;
                _ChildCount = value;
                RaisePropertyChanged(nameof(ChildCount));
            }
        }

        [DisplayName("X")]
        [Description("X")]
        [Category("Details")]
        [Browsable(true)]
        public double X
        {
            get => _X;
            set
            {
                if(value == _X) return;
                _X = value;
                RaisePropertyChanged(nameof(X));

                // Column follows X via Convert.ToInt32, which rounds halves to even: 2.5 gives 2
                // and 3.5 gives 4.
                Column = Convert.ToInt32(_X);
            }
        }

        [DisplayName("Y")]
        [Description("Y")]
        [Category("Details")]
        [Browsable(true)]
        public double Y
        {
            get => _Y;
            set
            {
                // Unlike X, Row and the height notices are updated even when Y is unchanged, so
                // re-assigning the same Y still re-syncs Row.
                if(value != _Y)
                {
                    _Y = value;
                    RaisePropertyChanged(nameof(Y));
                }
                Row = Convert.ToInt32(_Y);
                RefreshHeight(false);
            }
        }

        [DisplayName("PinY")]
        [Description("PinY")]
        [Category("Details")]
        [Browsable(true)]
        public double PinY
        {
            get => _PinY;
            set
            {
                if(value == _PinY) return;
                _PinY = value;
                RaisePropertyChanged(nameof(PinY));
            }
        }

        [DisplayName("Height")]
        [Description("Height")]
        [Category("Details")]
        [Browsable(true)]
        public double Height
        {
            get => _Height;
            set
            {
                if(value == _Height) return;
                _Height = value;
                RaisePropertyChanged(nameof(Height));
            }
        }

        /// <summary>
        /// Recursive count of the selected tasks in this summary and in all selected descendants.
        /// </summary>
        public int TotalTasksCount => TasksSelected.Count() + (SummaryTasksSelected.Count() == 0 ? 0 : SummaryTasksSelected.Sum(c => c.TotalTasksCount));

        public int TotalChildRows
        {
            get
            {
                // Highest child Row plus one, plus the same figure for each child. Children on
                // rows 1 and 3 with no children of their own give 3 + 1 + 0 + 0 = 4.
                if(SummaryTasksSelected.Count() != 0)
                    return SummaryTasksSelected.Max(c => c.Row) + 1 + SummaryTasksSelected.Sum(c => c.TotalChildRows);
                return 0;
            }
        }

        /// <summary>
        /// Adds the highest task Row at this level (not plus one) to each selected child's figure.
        /// Tasks on rows 1 and 2 here, plus a child whose tasks reach row 3, give 2 + 3 = 5.
        /// </summary>
        public int TotalTaskRows => (TasksSelected.Count == 0 ? 0 : TasksSelected.Max(c => c.Row)) + (SummaryTasksSelected.Count() == 0 ? 0 : SummaryTasksSelected.Sum(c => c.TotalTaskRows));
        public int TotalActivityRows
        {
            get
            {
                // Tests the selected activities but measures the available ones. Every branch of
                // TasksAvailable starts from TasksSelected, so the available activities always
                // contain the selected ones and Max never sees an empty list.
                if(ActivitiesSelected.Count != 0)
                    return ActivitiesAvailable.Max(c => c.Row) + 1;
                return 0;
            }
        }

        public int TotalMilestoneRows
        {
            get
            {
                if(MilestonesSelected.Count != 0)
                    return MilestonesAvailable.Max(c => c.Row) + 1;
                return 0;
            }
        }

        /// <summary>
        /// Highest Row plus one, so tasks placed on rows 1 to 3 give 4; an empty list gives 0.
        /// </summary>
        public int ActivityRows => (ActivitiesAvailable.Count != 0) ? ActivitiesAvailable.Max(c => c.Row) + 1 : 0;

        public int MilestoneRows => (MilestonesAvailable.Count != 0) ? MilestonesAvailable.Max(c => c.Row) + 1 : 0;



        public double TotalHeight
        {
            get
            {
                double childSummariesHeight = 0;
                // Task rows are stacked at Globals.TaskHeight each, with milestone rows and
                // activity rows added together.
                double taskRowsHeight = (MilestoneRows + ActivityRows) * Globals.TaskHeight;
                if(IsExpanded)
                {
                    // Children sharing a Row sit side by side, so each row counts once at its
                    // tallest child. One row with children of height 50 and 80 and another with
                    // one of 40 add 80 + 40 = 120. Recurses through each child's TotalHeight.
                    childSummariesHeight = SummaryTasksAvailable.GroupBy(st => st.Row, st => st.TotalHeight).Select(summaryTasksByRow => summaryTasksByRow.Max()).Sum();

                    #region end

                    return taskRowsHeight + childSummariesHeight + Globals.HeaderHeight;
                    #endregion
                }

                return taskRowsHeight + Globals.HeaderHeight;
            }
        }

        /// <summary>
        /// Same sum as TotalHeight, but with caller-given sizes for this level only; child heights
        /// still come from TotalHeight and so from the Globals sizes. Returns 0 when anything
        /// throws.
        /// </summary>
        public double GetTotalHeight(double taskHeight, double headerHeight)
        {

            try
            {
                double childSummariesHeight = 0;
                double taskRowsHeight = (MilestoneRows + ActivityRows) * taskHeight;
                if(IsExpanded)
                {

                    childSummariesHeight = SummaryTasksAvailable.GroupBy(st => st.Row, st => st.TotalHeight).Select(summaryTasksByRow => summaryTasksByRow.Max()).Sum();
                    #region end

                    return taskRowsHeight + childSummariesHeight + headerHeight;

                    #endregion
                }
                return taskRowsHeight + headerHeight;
            }
            catch(Exception ex)
            {
                new ExceptionHandler().HandleException(ex, "SummaryTaskVm.GetTotalHeight", true);
            }
            return 0;

        }

        /// <summary>
        /// Names of the ancestors, each preceded by a backslash, without this summary's own name. A
        /// root gives "", a child of root A gives "\A", and a grandchild under A then B gives
        /// "\A\B".
        /// </summary>
        public String Path
        {
            get
            {
                if(Parent == null)
                    return "";
                return Parent.Path + "\\" + Parent.Name;
            }
        }

        public double ScaleHeight => TotalHeight * 32;

        [DisplayName("Lowest Included Date")]
        [Category("Range")]
        [ReadOnly(true)]
        [Browsable(true)]
        public DateTime LowestIncludedDate
        {
            // Earliest start among included tasks. An included child's StartDate replaces it only
            // when earlier and not before the project's LowestSelectedDate, so children cannot
            // drag it below the window, though an own task overlapping the window can start before
            // it.
            get
            {
                DateTime lowestDate = DateTime.MaxValue;
                if (SummaryTasks.Any() || Tasks.Any())
                {
                    if(TasksIncluded.Count()>0)
                        lowestDate = TasksIncluded.Min(t => t.Start);

                    if (SummaryTasksIncluded.Count() > 0)
                    {
                        try
                        {
                            var sumStartDate = SummaryTasksIncluded.Min(s => s.StartDate);
                            if (sumStartDate < lowestDate && sumStartDate >= Project.LowestSelectedDate)
                                lowestDate = sumStartDate;
                        }
                        catch (Exception ex)
                        {
                            new ExceptionHandler().HandleException(ex, "LowestIncludedDate", true);
                        }
                    }
                }
                // MaxValue still in place means no task or child contributed, which also covers a
                // summary with Include false. The later of StartDate and the project's
                // LowestSelectedDate is used instead.
                if(lowestDate.Equals(DateTime.MaxValue))
                {
                    return (StartDate > Project.LowestSelectedDate) ? StartDate : Project.LowestSelectedDate;
                }
                return lowestDate;
            }
        }

        [DisplayName("Highest Included Date")]
        [Category("Range")]
        [ReadOnly(true)]
        [Browsable(true)]
        public DateTime HighestIncludedDate
        {
            get
            {
                // Not a mirror of LowestIncludedDate: own tasks count only when Include is exactly
                // true, so a mixed summary takes its end from children alone. Children contribute
                // their recursive HighestIncludedDate rather than EndDate, capped at the project's
                // HighestSelectedDate.
                DateTime highestDate = DateTime.MinValue;
                try
                {
                    if(SummaryTasks.Any() || Tasks.Any())
                    {

                        if(Include.HasValue)
                        {
                            if(Include.Value)
                            {
                                if(TasksIncluded.Count > 0)
                                    highestDate = TasksIncluded.Max(t => t.Finish);
                            }
                        }

                        if(SummaryTasksIncluded.Count() > 0)
                        {
                            try
                            {
                                var sumEndDate = SummaryTasksIncluded.Max(s => s.HighestIncludedDate);
                                if(sumEndDate > highestDate && sumEndDate <= Project.HighestSelectedDate)
                                    highestDate = sumEndDate;
                            }
                            catch(Exception ex)
                            {
                                new ExceptionHandler().HandleException(ex, "SummaryTaskVm.HighestIncludedDate", true);
                            }

                        }
                    }
                }
                catch(Exception ex)
                {
                    new ExceptionHandler().HandleException(ex, "SummaryTaskVm.HighestIncludedDate", true);
                }
                if(highestDate.Equals(DateTime.MinValue))
                {
                    // Fallback when nothing contributed: the earlier of EndDate and the project's
                    // HighestSelectedDate.
                    return (EndDate < Project.HighestSelectedDate) ? EndDate : Project.HighestSelectedDate;
                }
                return highestDate;
            }
        }

        [DisplayName("Lowest Selected Date")]
        [Category("Range")]
        [ReadOnly(true)]
        [Browsable(true)]
        public DateTime LowestSelectedDate
        {
            get
            {
                // Starts from EndDate, not from a low value. Tasks overlapping the range
                // (strictly, ends excluded) set the minimum, and a child's value only replaces it
                // when that value is earlier.
                DateTime lowestDate = EndDate;
                try
                {
                    if(SummaryTasks.Any() || Tasks.Any())
                    {
                        {
                            // For this summary a null (mixed) Include still counts; for the
                            // children below, only Include true does.
                            if(!Include.HasValue || Include.Value)
                            {
                                // Ends are exclusive here. With a window from day 10 to day 20, a
                                // task from day 20 to day 25 is left out, though TasksIncluded
                                // keeps it. The Count guard keeps Min from throwing on an empty
                                // sequence.
                                if(Tasks.Count(t => !(t.Start >= Project.HighestSelectedDate || t.Finish <= Project.LowestSelectedDate)) > 0)
                                    lowestDate = Tasks.ToList().Where(t => !(t.Start >= Project.HighestSelectedDate || t.Finish <= Project.LowestSelectedDate)).Min(t => t.Start);
                                if(SummaryTasks.Count(t => { if(t.Include.HasValue) { if(t.Include.Value) return !(t.StartDate >= Project.HighestSelectedDate || t.EndDate <= Project.LowestSelectedDate); } return false; }) > 0)
                                {
                                    try
                                    {
                                        var sumStartDate = SummaryTasks.Where(t =>
                                        {
                                            if(t.Include.HasValue)
                                            {
                                                if(t.Include.Value)
                                                    return !(t.StartDate >= Project.HighestSelectedDate || t.EndDate <= Project.LowestSelectedDate);
                                            }
                                            return false;
                                        }).Min(s => s.LowestSelectedDate);
                                        if(sumStartDate < lowestDate)
                                            lowestDate = sumStartDate;
                                    }
                                    catch(Exception ex)
                                    {
                                        new ExceptionHandler().HandleException(ex, "SummaryTaskVm.LowestSelectedDate", true);
                                    }
                                }
                            }
                        }

                    }
                }
                catch(Exception ex)
                {
                    new ExceptionHandler().HandleException(ex, "SummaryTaskVm.LowestSelectedDate", true);
                }
                return (lowestDate);
            }
            set
            {
                // Setting only re-raises the notice; the value is always recomputed on read.
                RaisePropertyChanged(nameof(LowestSelectedDate));
            }
        }

        public double LowestIncludedOADate
        {
            get
            {
                // Values before the floor date built here are raised to it before ToOADate, so
                // MinValue sentinels reach the binding as that floor's OLE Automation number.
                return ((LowestIncludedDate > new DateTime(1900, 01, 01))
                            ? LowestIncludedDate
                            : new DateTime(1900, 01, 01)).ToOADate();
            }
            set
            {
                RaisePropertyChanged(nameof(LowestIncludedOADate));
            }
        }
        public double LowestSelectedOADate
        {
            get
            {
                return ((LowestSelectedDate > new DateTime(1900, 01, 01))
                            ? LowestSelectedDate
                            : new DateTime(1900, 01, 01)).ToOADate();
            }
            set
            {
                RaisePropertyChanged(nameof(LowestSelectedOADate));
            }
        }
        [DisplayName("Highest Selected Date")]
        [Category("Range")]
        [ReadOnly(true)]
        [Browsable(true)]
        public DateTime HighestSelectedDate
        {
            get
            {
                // Seeded with StartDate. The latest finish among overlapping own tasks replaces it
                // outright, while a child's value replaces it only when later. With no overlapping
                // task or child, StartDate is returned.
                DateTime highestDate = StartDate;
                try
                {
                    if(SummaryTasks.Any() || Tasks.Any())
                    {
                        {

                            if(!Include.HasValue || Include.Value)
                            {
                                if(Tasks.Count(t => !(t.Start >= Project.HighestSelectedDate || t.Finish <= Project.LowestSelectedDate)) > 0)
                                    highestDate = Tasks.ToList().Where(t => !(t.Start >= Project.HighestSelectedDate || t.Finish <= Project.LowestSelectedDate)).Max(t => t.Finish);
                                // Children again count only when Include is exactly true, and each
                                // contributes its own recursive HighestSelectedDate.
                                if(SummaryTasks.Count(t => { if(t.Include.HasValue) { if(t.Include.Value) return !(t.StartDate >= Project.HighestSelectedDate || t.EndDate <= Project.LowestSelectedDate); } return false; }) > 0)
                                {
                                    try
                                    {
                                        var sumEndDate = SummaryTasks.Where(t =>
                                        {
                                            if(t.Include.HasValue)
                                            {
                                                if(t.Include.Value)
                                                    return !(t.StartDate >= Project.HighestSelectedDate || t.EndDate <= Project.LowestSelectedDate);
                                            }
                                            return false;
                                        }).Max(s => s.HighestSelectedDate);
                                        if(sumEndDate > highestDate)
                                            highestDate = sumEndDate;
                                    }
                                    catch(Exception ex)
                                    {
                                        new ExceptionHandler().HandleException(ex, "SummaryTaskVm.HighestSelectedDate", true);
                                    }
                                }
                            }
                        }
                    }
                }
                catch(Exception ex)
                {
                    new ExceptionHandler().HandleException(ex, "SummaryTaskVm.HighestSelectedDate", true);
                }
                return (highestDate);
            }
            set
            {
                RaisePropertyChanged(nameof(HighestSelectedDate));
            }
        }

        public double HighestIncludedOADate
        {
            get
            {
                return ((HighestIncludedDate > new DateTime(1900, 01, 01))
                            ? HighestIncludedDate
                            : new DateTime(1900, 01, 01)).ToOADate();
            }
            set
            {
                RaisePropertyChanged(nameof(HighestIncludedOADate));
            }
        }
        public double HighestSelectedOADate
        {
            get
            {
                return ((HighestSelectedDate > new DateTime(1900, 01, 01))
                            ? HighestSelectedDate
                            : new DateTime(1900, 01, 01)).ToOADate();
            }
            set
            {
                RaisePropertyChanged(nameof(HighestSelectedOADate));
            }
        }

        /// <summary>
        /// Tab-separated one-line summary with Duration rounded to whole days; the counts are of
        /// direct children, activities and milestones only.
        /// </summary>
        public string Label => string.Format("{0}\t{1}\t[{2}\t > {3}]\t{4} days\t{5} children\t{6} activities\t{7} milestones",
            WBS, Name, StartDate.ToString("dd-MMM-yy"), EndDate.ToString("dd-MMM-yy"), Duration.ToString("0"), SummaryTasks.Count, Activities.Count, Milestones.Count);

        [Browsable(false)]
        public bool ShapeExists
        {
            get => _ShapeExists;
            set
            {
                if(value == _ShapeExists) return;
                _ShapeExists = value;
                RaisePropertyChanged(nameof(ShapeExists));
                // Both command visibilities are re-announced, though only
                // VisibilityCommandSelectShape reads ShapeExists; the zoom one reads
                // Project.InDocument.
                RaisePropertyChanged(nameof(VisibilityCommandSelectShape));
                RaisePropertyChanged(nameof(VisibilityCommandZoomShape));
            }
        }

        [Browsable(false)]
        public bool IsSelected
        {
            get => _IsSelected;
            set
            {
                if(value == _IsSelected) return;
                _IsSelected = value;
                RaisePropertyChanged(nameof(IsSelected));

                // Only selecting pushes state to the project; deselecting just raises IsSelected.
                // While IsBusy, the refreshes are skipped, but the project's selection still moves
                // here.
                if(_IsSelected)
                {
                    SelectedObject = this;
                    Project.SelectedSummaryTask = this;
                    Project.SelectedObject = this;
                    if(!IsBusy)
                    {
                        Refresh();
                        if(!Project.IsBusy)
                            Project.Refresh(false);
                    }
                }
            }
        }

        /// <summary>
        /// True when there are children, which is also when the Include setter turns a null into a
        /// definite value.
        /// </summary>
        [Browsable(false)]
        public bool IsTriState => SummaryTasks.Count() > 0;

        /// <summary>
        /// Starts included. Null means mixed, with some descendants included and some not, as
        /// worked out by Refresh.
        /// </summary>
        private bool? _Include = true;
        [Browsable(false)]
        public bool? Include
        {
            get
            {
                return _Include;
            }
            set
            {
                // Equals handles null on either side, so assigning the current value, null
                // included, returns here.
                if(Equals(value, _Include)) return;

                var prevValue = _Include;
                _Include = value;
                // A null assigned to a summary with children flips it: from true it becomes false,
                // and from false it becomes true. Without children the null is kept.
                if(_Include == null)
                {
                    if(SummaryTasks.Count > 0)
                        _Include = !prevValue;
                }
                RaisePropertyChanged(nameof(Include));
                try
                {
                    // The work below runs only for a definite value; a null kept on a childless
                    // summary skips propagation.
                    if(_Include != null)
                    {
                        if(_Include.HasValue)
                        {
                            if(_Include.Value)
                            {
                                // Only the summary changed directly widens the project's selected
                                // window, because children updated below have IsBusy set and skip
                                // this. The window grows to cover this summary's included range
                                // but never shrinks here.
                                if(!IsBusy)
                                {
                                    if(Project.LowestSelectedDate > LowestIncludedDate)
                                        Project.LowestSelectedDate = LowestIncludedDate;
                                    if(Project.HighestSelectedDate < HighestIncludedDate)
                                        Project.HighestSelectedDate = HighestIncludedDate;
                                }
                            }
                        }
                        if((IsTriState && _Include != null) || !IsTriState)
                        {
                            var prevIsBusy = IsBusy;
                            // IsBusy makes the Refresh calls below, here and on the parent, skip
                            // re-deriving Include, which would otherwise assign Include again
                            // through the setter while this value is still being pushed.
                            IsBusy = true;

                            Refresh();

                            // Each child receives the same definite value with its own IsBusy set,
                            // so its setter recurses into its children and refreshes this summary
                            // without recomputing Include. Each setter call whose value changes
                            // ends with its own Project.Refresh(true), once per affected summary.
                            foreach(var child in SummaryTasks)
                            {
                                var isBusy = child.IsBusy;
                                child.IsBusy = true;
                                child.Include = _Include.HasValue && _Include.Value;
                                child.IsBusy = isBusy;
                            }

                            // The parent is refreshed with IsBusy set, so it re-raises its notices
                            // but keeps its current Include.
                            if(Parent != null)
                            {
                                var isBusy = Parent.IsBusy;
                                Parent.IsBusy = true;
                                Parent.Refresh();
                                Parent.IsBusy = isBusy;
                            }
                            IsBusy = prevIsBusy;
                        }
                    }
                }
                catch(Exception ex)
                {
                    new ExceptionHandler().HandleException(ex, "SummaryTaskVm.Include", true);
                }

                // Runs for every change, including a mixed value kept on a childless summary and
                // after an exception above; the project's IsBusy is restored to its earlier state
                // afterwards.
                var prevProjectIsBusy = Project.IsBusy;
                Project.IsBusy = true;
                Project.Refresh(true);
                Project.IsBusy = prevProjectIsBusy;
            }
        }

        /// <summary>
        /// True when anything selected would be drawn: a child summary, a milestone or an activity.
        /// </summary>
        public bool IncludeInDiagram()
        {
            if(SummaryTasksSelected.Count > 0 || MilestonesSelected.Count > 0 || ActivitiesSelected.Count > 0)
                return true;
            return false;
        }

        [Browsable(false)]
        public bool IsHitTestVisible
        {
            get => _IsHitTestVisible;
            set
            {
                if(_IsHitTestVisible == value) return;
                _IsHitTestVisible = value;
                RaisePropertyChanged(nameof(IsHitTestVisible));
            }
        }

        [Browsable(false)]
        public Visibility Visibility
        {
            get => _Visibility;
            set
            {
                if(value == _Visibility) return;
                _Visibility = value;
                RaisePropertyChanged(nameof(Visibility));
            }
        }

        /// <summary>
        /// New summaries start expanded, so SummaryTasksAvailable and TotalHeight include their
        /// children until the summary is collapsed.
        /// </summary>
        private bool _IsExpanded = true;
        [Browsable(false)]
        public bool IsExpanded
        {
            get => _IsExpanded;
            set
            {
                if(_IsExpanded == value) return;
                _IsExpanded = value;
                RaisePropertyChanged(nameof(IsExpanded));

                // Order matters. This summary's lists are refreshed first, then listeners hear
                // TaskIsExpanded, then the parent (whose available lists and height depend on this
                // flag), and finally the project. Only the direct parent is refreshed, not further
                // ancestors.
                Refresh();

                OnIsExpanded();

                if(Parent != null)
                {
                    Parent.Refresh();
                    Project.Refresh(false);
                }
                else
                    Project.Refresh(false);
            }
        }
        public event TaskRefreshedEventHandler TaskIsExpanded;

        public delegate void IsExpandedEventHandler(object sender, EventArgs args);

        public virtual void OnIsExpanded()
        {
            TaskIsExpanded?.Invoke(this, EventArgs.Empty);
        }

        [Browsable(false)]
        public bool IsBusy
        {
            get => _IsBusy;
            set
            {
                if(value == _IsBusy) return;
                _IsBusy = value;
                RaisePropertyChanged(nameof(IsBusy));
            }
        }

        [Browsable(false)]
        public bool IsEmpty { get => _IsEmpty; set { if(value == _IsEmpty) return; _IsEmpty = value; RaisePropertyChanged(nameof(IsEmpty)); } }

        [Browsable(false)]
        public bool EditableDates => false;

        [DisplayName("Selected Task")]
        [Category("Collections")]
        [Browsable(false)]
        public TaskVm SelectedTask
        {
            get => _SelectedTask;
            set
            {
                if(Equals(value, _SelectedTask)) return;
                _SelectedTask = value;
                RaisePropertyChanged(nameof(SelectedTask));
            }
        }

        public SummaryTaskVm()
        {
            Initialize();
        }

        public SummaryTaskVm(ProjectVm project)
        {
            Project = project;
            Initialize();
        }

        /// <summary>
        /// Level 0 replaces the -1 field default, and the collections exist before anything reads
        /// them. Each command's can-execute reads its private _canExecute field, which starts true,
        /// not the public CanExecute property.
        /// </summary>
        private void Initialize()
        {
            Level = 0;
            IsProcessed = false;
            SummaryTasks = new ObservableCollection<SummaryTaskVm>();
            Tasks = new ObservableCollection<TaskVm>();

            CommandSelectShape = new RelayCommand(ExecuteCommandSelectShape, () => _canExecuteCommandSelectShape);
            CommandZoomShape = new RelayCommand(ExecuteCommandZoomShape, () => _canExecuteCommandZoomShape);
            CommandPreviewTimeline = new RelayCommand(ExecuteCommandPreviewTimeline, () => _canExecuteCommandPreviewTimeline);

            CommandOpenTimeline = new RelayCommand(ExecuteCommandOpenTimeline, () => _canExecuteCommandOpenTimeline);
            CommandOpenSummaryTasks = new RelayCommand(ExecuteCommandOpenSummaryTasks, () => _canExecuteCommandOpenSummaryTasks);
            CommandOpenMilestones = new RelayCommand(ExecuteCommandOpenMilestones, () => _canExecuteCommandOpenMilestones);
            CommandOpenActivities = new RelayCommand(ExecuteCommandOpenActivities, () => _canExecuteCommandOpenActivities);
        }

        /// <summary>
        /// Re-raises the row and height notices. With updateStack, the parent is refreshed too when
        /// this summary is the last visible child in the parent's collection, matched by UID, and
        /// that continues up the chain. At least one visible sibling is needed, since Last throws
        /// on an empty sequence.
        /// </summary>
        public void RefreshHeight(bool updateStack = false)
        {
            RaisePropertyChanged(nameof(MilestoneRows));
            RaisePropertyChanged(nameof(ActivityRows));

            RaisePropertyChanged(nameof(TotalTaskRows));
            RaisePropertyChanged(nameof(TotalActivityRows));
            RaisePropertyChanged(nameof(TotalMilestoneRows));
            RaisePropertyChanged(nameof(TotalChildRows));

            RaisePropertyChanged(nameof(TotalHeight));
            RaisePropertyChanged(nameof(ScaleHeight));
            if(Parent!=null && updateStack)
            {
                if(Parent.SummaryTasks.Where(st => st.Visibility.Equals (Visibility.Visible)).Last().UID==UID)
                    Parent.RefreshHeight(updateStack);
               
            }
        }

        public void Refresh()
        {
            if(!IsBusy)
            {
                // If any child has a null Include and this summary has no own tasks, it is marked
                // as mixed without counting. The mixed state goes to the field, as the setter would
                // turn null into a whole-branch value and push it to the children.
                if(SummaryTasks.Count != SummaryTasks.Where(s => s.Include.HasValue).Count() && Tasks.Count==0)
                    _Include = null;
                else
                {
                    // Counts children with Include true. No true child and no own task gives
                    // false; every child true gives true, which also covers a summary with tasks
                    // but no children (0 of 0). Anything in between, such as 2 own tasks with 3
                    // children all false, gives null.
                    var count = SummaryTasks.Where(s => s.Include.HasValue && s.Include.Value).Count();
                    // False and true go through the setter, so a change here pushes the value down
                    // to all children and refreshes the project.
                    if(count == 0 && Tasks.Count == 0)
                        Include = false;
                    else if(count == SummaryTasks.Count())
                        Include = true;
                    else
                        _Include = null;
                }
                RaisePropertyChanged(nameof(Include));

            }

            // None of these values are cached, so raising them makes bound views re-run the
            // getters, each of which walks the tree again.
            RaisePropertyChanged(nameof(LowestIncludedDate));
            RaisePropertyChanged(nameof(HighestIncludedDate));
            RaisePropertyChanged(nameof(LowestSelectedDate));
            RaisePropertyChanged(nameof(HighestSelectedDate));

            RaisePropertyChanged(nameof(SummaryTasksIncluded));
            RaisePropertyChanged(nameof(MilestonesIncluded));
            RaisePropertyChanged(nameof(ActivitiesIncluded));
            RaisePropertyChanged(nameof(TasksIncluded));
            RaisePropertyChanged(nameof(TasksSelected));
            RaisePropertyChanged(nameof(SummaryTasksSelected));
            RaisePropertyChanged(nameof(ActivitiesSelected));
            RaisePropertyChanged(nameof(MilestonesSelected));

            RaisePropertyChanged(nameof(TotalTaskRows));
            RaisePropertyChanged(nameof(TotalMilestoneRows));
            RaisePropertyChanged(nameof(ActivityRows));
            RaisePropertyChanged(nameof(MilestoneRows));
            RaisePropertyChanged(nameof(TotalActivityRows));
            RaisePropertyChanged(nameof(TotalChildRows));

            RaisePropertyChanged(nameof(TotalHeight));
            RaisePropertyChanged(nameof(ScaleHeight));
            RaisePropertyChanged(nameof(Duration));

            RaisePropertyChanged(nameof(SummaryTasksVisibility));
            RaisePropertyChanged(nameof(ActivitiesVisibility));
            RaisePropertyChanged(nameof(MilestonesVisibility));

            RaisePropertyChanged(nameof(FontStyle));
            RaisePropertyChanged(nameof(FontWeight));
            RaisePropertyChanged(nameof(FontColor));

            RaisePropertyChanged(nameof(CanExecuteCommandOpenSummaryTasks));
            RaisePropertyChanged(nameof(CanExecuteCommandOpenMilestones));
            RaisePropertyChanged(nameof(CanExecuteCommandOpenActivities));

            RaisePropertyChanged(nameof(SummaryTasksAvailable));
            RaisePropertyChanged(nameof(TasksAvailable));
            RaisePropertyChanged(nameof(ActivitiesAvailable));
            RaisePropertyChanged(nameof(MilestonesAvailable));

            RaisePropertyChanged(nameof(SummaryTasksTooltip));
            RaisePropertyChanged(nameof(TasksTooltip));
            RaisePropertyChanged(nameof(ActivitiesTooltip));
            RaisePropertyChanged(nameof(MilestonesTooltip));

            RaisePropertyChanged(nameof(AllTasksCount));
            RaisePropertyChanged(nameof(AllSummaryTasksCount));
            RaisePropertyChanged(nameof(AllActivitiesCount));
            RaisePropertyChanged(nameof(AllMilestonesCount));

        }

        #region Commands

        /// <summary>
        /// Ignores a child whose UID is already present, leaving its Parent untouched. Otherwise
        /// the child gets this parent and the next level, and this summary's dates widen to cover
        /// the child's, with a MinValue start or end counting as unset. The child's dates need to
        /// be set before adding it.
        /// </summary>
        public void AddChild(SummaryTaskVm st)
        {
            if(!SummaryTasks.Any(t => t.UID.Equals(st.UID)))
            {
                st.Parent = this;
                st.Level = Level + 1;

                if(StartDate == DateTime.MinValue || StartDate > st.StartDate)
                    StartDate = st.StartDate;
                if(EndDate == DateTime.MinValue || EndDate < st.EndDate)
                    EndDate = st.EndDate;
                SummaryTasks.Add(st);
            }
        }

        public void CalculateRowCols()
        {
            // Runs only once per summary, whoever placed it.
            if(IsProcessed) return;
            // IsProcessed is set before the try, so an exception partway leaves the remaining
            // tasks at row 0, column 0, and a later call returns at once.
            IsProcessed = true;
            try
            {
                // Placement cursor shared by all passes below: rows start at 1, and column 0 means
                // nothing has been placed yet. A task joins the current row in the next column
                // only when it starts at least two calendar days after lastFinishInCol's date;
                // otherwise a new row starts at column 1. With the previous finish on day 5, a
                // start on day 6 opens a new row and a start on day 7 takes the next column.
                int row = 1;
                int col = 0;

                DateTime lastFinishInCol = DateTime.MinValue.Date;
                // First pass: unplaced tasks that start and finish on the same day. OrderBy is
                // stable, so the second OrderBy sorts by start date and OutlineNumber only breaks
                // ties.
                foreach(var task in Tasks.Where(t => (t.Row == 0 && t.Column == 0 && t.Start.Date.Equals(t.Finish.Date))).OrderBy(t => t.OutlineNumber).OrderBy(t => t.Start.Date))
                {
                    // In the row test, the MinValue check comes first so AddDays(-1) never runs on
                    // DateTime.MinValue, which would throw; a task with that start always takes
                    // the next column.
                    if(col == 0)
                        col++;
                    else
                    if(task.Start.Date > DateTime.MinValue && task.Start.Date.AddDays(-1) <= lastFinishInCol)
                    {
                        row++;
                        col = 1;
                    }
                    else
                        col++;
                    lastFinishInCol = task.Finish;
                    task.Row = row;
                    task.Column = col;
                }

                // Remembers the last row used by same-day tasks, since FillInTasks fills only rows
                // after it. The row then advances, while col and lastFinishInCol carry over into
                // the next pass.
                var lastMilestoneRow = row;

                ++row;

                var linkedTasks = new List<TaskVm>();
                // Linked tasks span more than one day and have a RIGHT_TO_LEFT predecessor link
                // whose predecessor has this summary's WBS. They are collected into a list so
                // TraceFSLinks searches the same set.
                foreach(var linkedTask in Tasks.Where(t => t.PredecessorLinks.Any(p => p.Type == (int)PredecessorLink.Part.RIGHT_TO_LEFT && p.Predecessor.WBS == WBS && !t.Start.Date.Equals(t.Finish.Date))))
                    linkedTasks.Add(linkedTask);

                // OrderBy buffers its input when the loop starts, so tasks placed by TraceFSLinks
                // during the loop are still visited; the Column test below skips them.
                foreach(var task in linkedTasks.Where(t => t.Row == 0 && t.Column == 0).OrderBy(t => t.Start.Date))
                {
                    if(task.Column == 0)
                    {

                        if(col == 0)
                            col++;
                        else
                           if(task.Start.Date > DateTime.MinValue && task.Start.Date.AddDays(-1) <= lastFinishInCol)
                        {
                            row++;
                            col = 1;
                        }
                        else
                            col++;
                        lastFinishInCol = task.Finish;
                        task.Row = row;
                        task.Column = col;
                        // Successors chained on this row move the cursor to the last one's column
                        // and finish, so the next linked task continues after the chain.
                        var lastSuccessor = TraceFSLinks(linkedTasks, task);
                        if(lastSuccessor != null)
                        {
                            lastFinishInCol = lastSuccessor.Finish;
                            col = lastSuccessor.Column;
                        }
                    }
                }
                // Repeats until a pass places nothing. Each successful pass gives at least one
                // unplaced task a row after lastMilestoneRow and a nonzero column, so the unplaced
                // set shrinks and the loop ends.
                do
                {
                } while(FillInTasks(lastMilestoneRow));

                // Whatever is still unplaced is laid out by the same cursor rule, including tasks
                // outside the project's selected window that FillInTasks never saw.
                foreach(var task in Tasks.Where(t => t.Row == 0 && t.Column == 0).OrderBy(t => t.OutlineNumber).OrderBy(t => t.Start.Date))
                {
                    if(col == 0)
                        col++;
                    else
                   if(task.Start.Date > DateTime.MinValue && task.Start.Date.AddDays(-1) <= lastFinishInCol)
                    {
                        row++;
                        col = 1;
                    }
                    else
                        col++;
                    lastFinishInCol = task.Finish;
                    task.Row = row;
                    task.Column = col;
                }

                // Child summaries are placed after all tasks, using the same cursor.
                foreach(var child in SummaryTasks.OrderBy(c => c.OutlineNumber).OrderBy(c => c.StartDate.Date))
                {
                    if(col == 0)
                        col++;
                    else
                       if(child.StartDate.Date > DateTime.MinValue && child.StartDate.Date.AddDays(-1) <= lastFinishInCol)
                    {
                        row++;
                        col = 1;
                    }
                    else
                        col++;
                    lastFinishInCol = child.EndDate;
                    // Children are not filtered by Row 0, so any earlier position is overwritten,
                    // using their stored dates.
                    child.Row = row;
                    child.Column = col;
                }
            }
            catch(Exception ex)
            {
                new ExceptionHandler().HandleException(ex, "SummaryTaskVm.CalculateRowCols", true);
            }
        }

        /// <summary>
        /// One gap-filling pass over selected tasks already placed on rows after lastMilestoneRow,
        /// visited by Row and then by start date. For each task, unplaced tasks can go into its row
        /// in three places: before the row's earliest task at column 1, after its last task at the
        /// next column, or between it and the previous task at its column. Other tasks' columns are
        /// not shifted. Returns whether anything was placed.
        /// </summary>
        public bool FillInTasks(int lastMilestoneRow)
        {
            bool found = false;
            try
            {
                // unprocessed is a deferred query re-run on each use, so a task placed earlier in
                // this pass drops out of it straight away.
                var unprocessed = TasksSelected.Where(t => t.Row == 0 && t.Column == 0).OrderBy(t => t.OutlineNumber).OrderBy(t => t.Start.Date);
                var allSorted = TasksSelected.Where(t => t.Row > lastMilestoneRow).OrderBy(t => t.Start.Date).OrderBy(t => t.Row);
                TaskVm prevTask = null;
                // The foreach works from the order fixed when it starts, while each
                // allSorted.Where inside re-runs the query and so also sees tasks placed during
                // this pass.
                foreach(var curTask in allSorted)
                {
                    if(curTask.Start.Date <= allSorted.Where(t => t.Row == curTask.Row).Min(t => t.Start.Date))
                    {
                        // Comparisons are by date and strict: a candidate finishing on the day
                        // curTask starts does not fit. Among those that fit, the earliest start is
                        // taken.
                        if(unprocessed.Any(r => r.Finish.Date < curTask.Start.Date))
                        {
                            var toProcess = unprocessed.OrderBy(r => r.Start).First(r => r.Finish.Date < curTask.Start.Date);
                            toProcess.Column = 1;
                            toProcess.Row = curTask.Row;
                            found = true;
                        }
                    }
                    if(curTask.Finish.Date >= allSorted.Where(t => t.Row == curTask.Row).Max(t => t.Finish.Date))
                    {
                        if(unprocessed.Any(r => r.Start.Date > curTask.Finish.Date))
                        {
                            var toProcess = unprocessed.OrderBy(r => r.Start).First(r => r.Start.Date > curTask.Finish.Date);
                            toProcess.Column = curTask.Column + 1;
                            toProcess.Row = curTask.Row;
                            found = true;
                        }
                    }
                    // Middle gap: needs the previous task on the same row, and a candidate that
                    // starts after its finish date and ends before curTask's start date.
                    if(prevTask!=null)
                    if(prevTask.Row==curTask.Row)
                    { 
                        if(unprocessed.Any(r => r.Start.Date > prevTask.Finish.Date && r.Finish.Date < curTask.Start.Date))
                        {
                            var toProcess = unprocessed.OrderBy(r => r.Start).First(r => r.Start.Date > prevTask.Finish.Date && r.Finish.Date < curTask.Start.Date);
                            toProcess.Column = curTask.Column;
                            toProcess.Row = curTask.Row;
                            found = true;
                        }
                    }
                    prevTask = curTask;
                }
            }
            catch(Exception ex)
            {
                new ExceptionHandler().HandleException(ex, "SummaryTaskVm.FillInTasks", true);
            }
            return found;
        }

        /// <summary>
        /// Follows the successors of a task whose start is after the task's finish. Each successor
        /// is put on the same row in the next column, and the chain continues from it. Returns the
        /// last successor placed, or null when none was found.
        /// </summary>
        public TaskVm TraceFSLinks(List<TaskVm> tasks, TaskVm task)
        {
            TaskVm ret = null;
            try
            {
                var col = task.Column;
                DateTime date = task.Finish.Date;

                // Only tasks still at Column 0 qualify, so a task already placed, including one
                // earlier in this chain, is never picked again, and a cycle of links cannot
                // recurse forever. First takes the earliest match in list order, not by date.
                if(tasks.Any(t => t.Column == 0 && t.PredecessorLinks.Any(pl => pl.Predecessor == task) && t.Start.Date > date))
                {
                    var successor = tasks.First(t => t.Column == 0 && t.PredecessorLinks.Any(pl => pl.Predecessor == task) && t.Start.Date > date);
                    col++;
                    successor.Row = task.Row;
                    successor.Column = col;
                    // A successor with no further successor gets null from the recursion, so the
                    // ?? makes it the chain's last task.
                    ret = TraceFSLinks(tasks, successor) ?? successor;
                }
            }
            catch(Exception ex)
            {
                new ExceptionHandler().HandleException(ex, "SummaryTaskVm.TraceFSLinks", true);
            }
            return ret;
        }

        public override string ToString()
        {
            // Multi-line text that also computes LowestIncludedDate and HighestIncludedDate, so it
            // needs Project assigned.
            return string.Format("{0} - {1} - {2} : {3} -\nFrom {4} to {5} ({6} days) [{7} summaries, {8} activities, {9} milestones]\n[ {10} to {11}]", Level, OutlineLevel, WBS, Name,
                StartDate.ToString("dd-MMM-yy"), EndDate.ToString("dd-MMM-yy"), Duration.ToString("0"),
                SummaryTasks.Count,
                Activities.Count,
                Milestones.Count,
                LowestIncludedDate.ToString("dd-MMM-yy"), HighestIncludedDate.ToString("dd-MMM-yy"));
        }

        /// <summary>
        /// Statistics show only when the project is in a document, and VisibilityInclude is the
        /// exact opposite; both setters only re-raise their notices.
        /// </summary>
        public Visibility VisibilityStatistics
        {
            get
            {
                if(!Project.InDocument)
                    return Visibility.Collapsed;
                return Visibility.Visible;
            }
            set { RaisePropertyChanged(nameof(VisibilityStatistics)); }
        }

        public Visibility VisibilityInclude
        {
            get
            {
                if(!Project.InDocument)
                    return Visibility.Visible;
                return Visibility.Collapsed;
            }
            set { RaisePropertyChanged(nameof(VisibilityInclude)); }
        }

        #region CommandSetCurrent

        private bool _canExecuteCommandSetCurrent = true;

        public bool CanExecuteCommandSetCurrent
        {
            get { return _canExecuteCommandSetCurrent; }

            set
            {
                if(_canExecuteCommandSetCurrent == value)
                {
                    return;
                }

                _canExecuteCommandSetCurrent = value;
                RaisePropertyChanged(nameof(CanExecuteCommandSetCurrent));
            }
        }

        public RelayCommand CommandSetCurrent { get; private set; }

        private void ExecuteCommandSetCurrent()
        {
            try
            {
                if(Parent != null)
                    Parent.CurrentSummaryTask = this;
            }
            catch(Exception ex)
            {
                new ExceptionHandler().HandleException(ex, "SummaryTaskVm.ExecuteCommandSetCurrent", true);
            }
        }
        #endregion



        #region CommandOpenTimeline

        private bool _canExecuteCommandOpenTimeline = true;

        public bool CanExecuteCommandOpenTimeline
        {
            get { return _canExecuteCommandOpenTimeline; }

            set
            {
                if (_canExecuteCommandOpenTimeline == value)
                {
                    return;
                }

                _canExecuteCommandOpenTimeline = value;
                RaisePropertyChanged(nameof(CanExecuteCommandOpenTimeline));
            }
        }

        public RelayCommand CommandOpenTimeline { get; private set; }

        /// <summary>
        /// Marks this as the parent's current summary and selects it. If it is already selected,
        /// the IsSelected setter returns early and no refresh runs.
        /// </summary>
        private void ExecuteCommandOpenTimeline()
        {
            try
            {
                if (Parent != null)
                    Parent.CurrentSummaryTask = this;
                IsSelected = true;

            }
            catch (Exception ex)
            {
                new ExceptionHandler().HandleException(ex, "SummaryTaskVm.ExecuteCommandOpenTimeline", true);
            }
        }

        private void ExpandParents(SummaryTaskVm s)
        {
            try
            {
                if (!Project.IsExpanded)
                    Project.IsExpanded = true;
                if (s.Parent != null)
                {
                    if (!s.Parent.IsExpanded)
                    {
                        s.Parent.IsExpanded = true;
                        ExpandParents(s.Parent);
                    }
                }
            }
            catch (Exception ex)
            {
                new ExceptionHandler().HandleException(ex, "SummaryTaskVm.ExpandParents", true);
            }
        }

        #endregion


        #region CommandOpenSummaryTasks

        private bool _canExecuteCommandOpenSummaryTasks = true;

        public bool CanExecuteCommandOpenSummaryTasks
        {
            // Enabled state comes from whether any child summary is selected; it is recomputed on
            // each read and re-announced by Refresh.
            get { return (SummaryTasksSelected.Count()>0); }
            set
            {
                if (_canExecuteCommandOpenSummaryTasks == value)
                {
                    return;
                }

                _canExecuteCommandOpenSummaryTasks = value;
                RaisePropertyChanged(nameof(CanExecuteCommandOpenSummaryTasks));
            }
        }

        public RelayCommand CommandOpenSummaryTasks { get; private set; }
        private void ExecuteCommandOpenSummaryTasks()
        {
            try
            {
                if (Parent != null)
                    Parent.CurrentSummaryTask = this;
                // ShowDialog blocks until the window closes. The list passed is built at this
                // call, so later changes to the selection do not reach it.
                var window = new WindowSummaryTasks(this, SummaryTasksSelected);
                window.ShowDialog();

            }
            catch (Exception ex)
            {
                new ExceptionHandler().HandleException(ex, "SummaryTaskVm.ExecuteCommandOpenSummaryTasks", true);
            }
        }

        #endregion


        #region CommandOpenMilestones

        private bool _canExecuteCommandOpenMilestones = true;

        public bool CanExecuteCommandOpenMilestones
        {
            get { return (MilestonesSelected.Count()>0); }
            set
            {
                if (_canExecuteCommandOpenMilestones == value)
                {
                    return;
                }

                _canExecuteCommandOpenMilestones = value;
                RaisePropertyChanged(nameof(CanExecuteCommandOpenMilestones));
            }
        }

        public RelayCommand CommandOpenMilestones { get; private set; }

        private void ExecuteCommandOpenMilestones()
        {
            try
            {
                if (Parent != null)
                    Parent.CurrentSummaryTask = this;
                var window = new WindowTasks(this, MilestonesSelected);
                window.ShowDialog();

            }
            catch (Exception ex)
            {
                new ExceptionHandler().HandleException(ex, "SummaryTaskVm.ExecuteCommandOpenMilestones", true);
            }
        }

        #endregion


        #region CommandOpenActivities

        private bool _canExecuteCommandOpenActivities = true;

        public bool CanExecuteCommandOpenActivities
        {
            get { return (ActivitiesSelected.Count()>0); }
            set
            {
                if (_canExecuteCommandOpenActivities == value)
                {
                    return;
                }

                _canExecuteCommandOpenActivities = value;
                RaisePropertyChanged(nameof(CanExecuteCommandOpenActivities));
            }
        }

        public RelayCommand CommandOpenActivities { get; private set; }

        private void ExecuteCommandOpenActivities()
        {
            try
            {
                if (Parent != null)
                    Parent.CurrentSummaryTask = this;
                var window = new WindowTasks(this, ActivitiesSelected);
                window.ShowDialog();

            }
            catch (Exception ex)
            {
                new ExceptionHandler().HandleException(ex, "SummaryTaskVm.ExecuteCommandOpenActivities", true);
            }
        }

        #endregion

        #region CommandSelectShape

        public Visibility VisibilityCommandSelectShape
        {
            get
            {
                if(!ShapeExists)
                    return Visibility.Collapsed;
                return Visibility.Visible;
            }
            set { RaisePropertyChanged(nameof(VisibilityCommandSelectShape)); }
        }

        private bool _canExecuteCommandSelectShape = true;

        public bool CanExecuteCommandSelectShape
        {
            get { return _canExecuteCommandSelectShape; }

            set
            {
                if(_canExecuteCommandSelectShape == value)
                {
                    return;
                }

                _canExecuteCommandSelectShape = value;
                RaisePropertyChanged(nameof(CanExecuteCommandSelectShape));
            }
        }

        public RelayCommand CommandSelectShape { get; private set; }
        private void ExecuteCommandSelectShape()
        {
            try
            {
                // Acts only when a shape exists; the shape is looked up by ShapeName and so
                // depends on WBS.
                if(ShapeExists)
                    AldeVio.Util.VisiHelperFunctions.SelectShapeByName(ShapeName);
            }
            catch(Exception ex)
            {
                new ExceptionHandler().HandleException(ex, "SummaryTaskVm.ExecuteCommandSelectShape", true);
            }
        }
        #endregion

        #region CommandZoomShape
        public Visibility VisibilityCommandZoomShape
        {
            get
            {
                if(!Project.InDocument)
                    return Visibility.Collapsed;
                return Visibility.Visible;
            }
            set { RaisePropertyChanged(nameof(VisibilityCommandZoomShape)); }
        }

        private bool _canExecuteCommandZoomShape = true;

        public bool CanExecuteCommandZoomShape
        {
            get { return _canExecuteCommandZoomShape; }

            set
            {
                if(_canExecuteCommandZoomShape == value)
                {
                    return;
                }

                _canExecuteCommandZoomShape = value;
                RaisePropertyChanged(nameof(CanExecuteCommandZoomShape));
            }
        }

        public RelayCommand CommandZoomShape { get; private set; }
        private void ExecuteCommandZoomShape()
        {
            try
            {
                if (ShapeExists)
                    AldeVio.Util.VisiHelperFunctions.ZoomToShapeByName(ShapeName);
            }
            catch (Exception ex)
            {
                new ExceptionHandler().HandleException(ex, "SummaryTaskVm.ExecuteCommandZoomShape", true);
            }
        }
        #endregion


        #region CommandPreviewTimeline
        private bool _canExecuteCommandPreviewTimeline = true;

        public bool CanExecuteCommandPreviewTimeline
        {
            get { return _canExecuteCommandPreviewTimeline; }

            set
            {
                if (_canExecuteCommandPreviewTimeline == value)
                {
                    return;
                }

                _canExecuteCommandPreviewTimeline = value;
                RaisePropertyChanged(nameof(CanExecuteCommandPreviewTimeline));
            }
        }

        public RelayCommand CommandPreviewTimeline { get; private set; }

        /// <summary>
        /// Shows the preview window once for each non-empty group (summaries, activities,
        /// milestones) and sets TimelineIndex before each hide, counting the groups shown from 0.
        /// </summary>
        private void ExecuteCommandPreviewTimeline()
        {
            try
            {
                if(SummaryTasksSelected.Count>0 || ActivitiesSelected.Count>0 || MilestonesSelected.Count>0)
                {
                    // The window is created, hidden and minimised before the loop, and Show and
                    // Hide bracket each TimelineIndex change.
                    var wndViewTimeline = new WindowViewTimeLine(this);
                    wndViewTimeline.Hide();
                    wndViewTimeline.WindowState = WindowState.Minimized;
                    var timelineIndex = 0;
                    for(int i = 0; i < 3; i++)
                    {
                        switch(i)
                        {
                            case 0:
                                if(SummaryTasksSelected.Count > 0)
                                {
                                    wndViewTimeline.Show();
                                    TimelineIndex = timelineIndex++;
                                    wndViewTimeline.Hide();
                                }
                                break;
                            case 1:
                                if(ActivitiesSelected.Count > 0)
                                {
                                    wndViewTimeline.Show();
                                    TimelineIndex = timelineIndex++;
                                    wndViewTimeline.Hide();
                                }
                                break;
                            case 2:
                                if(MilestonesSelected.Count > 0)
                                {
                                    // IsBusy is raised only before the milestone pass and reset to
                                    // false after the loop, whatever its earlier value. While it
                                    // is set, IsSelected and the Include setter skip parts of
                                    // their work.
                                    IsBusy = true;
                                    wndViewTimeline.Show();
                                    TimelineIndex = timelineIndex++;
                                    wndViewTimeline.Hide();
                                }
                                break;
                        }
                    }
                    IsBusy = false;
                    wndViewTimeline.Close();
                }
            }
            catch(Exception ex)
            {
                new ExceptionHandler().HandleException(ex, "SummaryTaskVm.ExecuteCommandPreviewTimeline", true);
            }
        }
        #endregion

        #endregion



        public delegate void TaskRefreshedEventHandler(object sender, EventArgs args);

        public event TaskRefreshedEventHandler TaskRefreshed;

        /// <summary>
        /// Only raises TaskRefreshed with empty args; it neither calls Refresh nor re-raises any
        /// property.
        /// </summary>
        public void RefreshTask()
        {
            OnTaskRefreshed();
        }

        public virtual void OnTaskRefreshed()
        {
            TaskRefreshed?.Invoke(this, EventArgs.Empty);
        }
    }
}
