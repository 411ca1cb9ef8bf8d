/*
 * Holds one scheduled task as a bindable MVVM Light view model, filled from an XML task element
 * and linked to a shape in a drawing. AddTaskFromReader walks the element's subtree and hands each
 * recognised child element to AddReaderValue, which parses the content into the matching property;
 * PredecessorLink children become PredecessorLink objects that point back at this task. Most
 * setters raise change notifications only when the value differs, and some also raise the names of
 * properties derived from them, such as Path, ShapeName and the two command visibilities. Both
 * constructors run Initialize, which creates the collections and the select and zoom commands;
 * those commands find the shape by the name built from UID.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Xml;
using System.Windows;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

using AldeVio.Model;
using AldeVio.Util;

namespace AldeVio.ViewModel
{
    /// <summary>
    /// Tasks nest through Parent, and Row and Column are derived from the Y and X positions.
    /// </summary>
    public class TaskVm : ViewModelBase
    {
        #region Members
		/// <summary>
		/// Backing field for Project, set by the constructor that takes a project or later through
		/// the property.
		/// </summary>
		private ProjectVm _Project;
        private SummaryTaskVm _Parent = null;
        #endregion Members

        /// <summary>
        /// VisibilityCommandZoomShape reads Project.InDocument, so a project must be assigned
        /// before that visibility is queried.
        /// </summary>
        public ProjectVm Project
        {
            get
            {
                return _Project;
            }
            set
            {
                if (value != _Project)
                {
                    _Project = value;
                    RaisePropertyChanged("Project");
                }
            }
        }

        /// <summary>
        /// Path is computed from Parent, so a change here also raises Path for bindings that show
        /// it.
        /// </summary>
        public SummaryTaskVm Parent
        {
            get
            {
                return _Parent;
            }
            set
            {
                if (value != _Parent)
                {
                    _Parent = value;
                    RaisePropertyChanged("Parent");
                    RaisePropertyChanged("Path");
                }
            }
        }

        #region Id and Uuid
        /// <summary>
        /// ShapeName is built from this value, so a change to UID also raises ShapeName.
        /// </summary>
        private int _UID;
        [DisplayName("UID"), Description("UID"), Category("Details"), Browsable(true)]
        public int UID
        {
            get
            {
                return _UID;
            }
            set
            {
                if (value != _UID)
                {
                    _UID = value;
                    RaisePropertyChanged("UID");
                    RaisePropertyChanged("ShapeName");
                }
            }
        }

        /// <summary>
        /// ID is kept separately from UID; only UID takes part in the shape name.
        /// </summary>
        private int _ID;
        [DisplayName("ID"), Description("ID"), Category("Details"), Browsable(true)]
        public int ID
        {
            get
            {
                return _ID;
            }
            set
            {
                if (value != _ID)
                {
                    _ID = value;
                    RaisePropertyChanged("ID");
                }
            }
        }

        string _GUID;
        [DisplayName("GUID"), Description("GUID"), Category("Details"), Browsable(true)]
        public string GUID
        {
            get { return _GUID; }
            set { if (value != _GUID) { _GUID = value; RaisePropertyChanged("GUID"); } }
        }

        /// <summary>
        /// The shape name is derived on every read: UID 42 gives "TASK_42", and a task whose UID
        /// was never set gives "TASK_0".
        /// </summary>
        [Browsable(true)]
        public string ShapeName
        {
            get
            {
                return "TASK_" + UID.ToString();
            }
        }

        /// <summary>
        /// Select-shape visibility is computed from this flag, so both command visibilities are
        /// re-raised when it changes.
        /// </summary>
        private bool _ShapeExists;
        [Browsable(false)]
        public bool ShapeExists
        {
            get
            {
                return _ShapeExists;
            }
            set
            {
                if (value != _ShapeExists)
                {
                    _ShapeExists = value;
                    // Zoom visibility is re-raised here as well, although its getter reads
                    // Project.InDocument rather than this flag.
                    this.RaisePropertyChanged("ShapeExists");
                    this.RaisePropertyChanged("VisibilityCommandSelectShape");
                    this.RaisePropertyChanged("VisibilityCommandZoomShape");
                }
            }
        }
        #endregion Id and Uuid

        #region Name
        private string _Name;
        [DisplayName("Name"), Description("Name"), Category("Details"), Browsable(true)]
        public string Name
        {
            get
            {
                return _Name;
            }
            set
            {
                if (value != _Name)
                {
                    _Name = value;
                    RaisePropertyChanged("Name");
                }
            }
        }
        #endregion
        
        #region Properties
        /// <summary>
        /// These auto-properties raise no change notification, so a binding to one of them does not
        /// refresh when the value is set after binding.
        /// </summary>
        public bool Active { get; set; }
        public bool Manual { get; set; }
        public bool Critical { get; set; }
        public int DurationFormat { get; set; }
        public int PercentComplete { get; set; }
        public int Priority { get; set; }
        public string WBS { get; set; }
        public int OutlineLevel { get; set; }
        public string OutlineNumber { get; set; }
        public string Contact { get; set; }

        private int _FreeSlack;
        [DisplayName("FreeSlack"), Description("FreeSlack"), Category("Details"), Browsable(true)]
        public int FreeSlack
        {
            get
            {
                return _FreeSlack;
            }
            set
            {
                if (value != _FreeSlack)
                {
                    _FreeSlack = value;
                    RaisePropertyChanged("FreeSlack");
                }
            }
        }

        private int _TotalSlack;
        [DisplayName("TotalSlack"), Description("TotalSlack"), Category("Details"), Browsable(true)]
        public int TotalSlack
        {
            get
            {
                return _TotalSlack;
            }
            set
            {
                if (value != _TotalSlack)
                {
                    _TotalSlack = value;
                    RaisePropertyChanged("TotalSlack");
                }
            }
        }

        private int _StartSlack;
        [DisplayName("StartSlack"), Description("StartSlack"), Category("Details"), Browsable(true)]
        public int StartSlack
        {
            get
            {
                return _StartSlack;
            }
            set
            {
                if (value != _StartSlack)
                {
                    _StartSlack = value;
                    RaisePropertyChanged("StartSlack");
                }
            }
        }

        private int _FinishSlack;
        [DisplayName("FinishSlack"), Description("FinishSlack"), Category("Details"), Browsable(true)]
        public int FinishSlack
        {
            get
            {
                return _FinishSlack;
            }
            set
            {
                if (value != _FinishSlack)
                {
                    _FinishSlack = value;
                    RaisePropertyChanged("FinishSlack");
                }
            }
        }

        private int _NegativeSlack;
        [DisplayName("NegativeSlack"), Description("NegativeSlack"), Category("Details"), Browsable(true)]
        public int NegativeSlack
        {
            get
            {
                return _NegativeSlack;
            }
            set
            {
                if (value != _NegativeSlack)
                {
                    _NegativeSlack = value;
                    RaisePropertyChanged("NegativeSlack");
                }
            }
        }

        /// <summary>
        /// Row is normally derived from Y by the Y setter, which overwrites any value assigned here
        /// directly.
        /// </summary>
        private int _Row;
        [DisplayName("Row"), Description("Row"), Category("Details"), Browsable(true)]
        public int Row
        {
            get
            {
                return _Row;
            }
            set
            {
                if (value != _Row)
                {
                    _Row = value;
                    RaisePropertyChanged("Row");
                }
            }
        }

        /// <summary>
        /// Column is normally derived from X by the X setter, which overwrites any value assigned
        /// here directly.
        /// </summary>
        private int _Column;
        [DisplayName("Column"), Description("Column"), Category("Details"), Browsable(true)]
        public int Column
        {
            get
            {
                return _Column;
            }
            set
            {
                if (value != _Column)
                {
                    _Column = value;
                    RaisePropertyChanged("Column");
                }
            }
        }

        /// <summary>
        /// Each change of X also sets Column to X rounded to an int.
        /// </summary>
        private double _X;
        [DisplayName("X"), Description("X"), Category("Details"), Browsable(true)]
        public double X
        {
            get
            {
                return _X;
            }
            set
            {
                if (value != _X)
                {
                    _X = value;
                    RaisePropertyChanged("X");
                    // Convert.ToInt32 rounds halves to even, so X = 2.5 gives column 2 and X = 3.5
                    // gives column 4. A value outside the int range throws OverflowException.
                    Column = Convert.ToInt32(_X);
                }
            }
        }

        /// <summary>
        /// Row is the Y position divided by ScaleHeight and rounded.
        /// </summary>
        private double _Y;
        [DisplayName("Y"), Description("Y"), Category("Details"), Browsable(true)]
        public double Y
        {
            get
            {
                return _Y;
            }
            set
            {
                if (value != _Y)
                {
                    _Y = value;
                    RaisePropertyChanged("Y");
                }
                // This runs on every set, even when Y is unchanged. With the scale of 25, Y = 60
                // gives 2.4 and row 2, Y = 62.5 rounds half to even to row 2, and Y = 87.5 gives
                // row 4.
                Row = Convert.ToInt32(_Y / ScaleHeight);
            }
        }


        private double _PinY;
        [DisplayName("PinY"), Description("PinY"), Category("Details"), Browsable(true)]
        public double PinY
        {
            get
            {
                return _PinY;
            }
            set
            {
                if (value != _PinY)
                {
                    _PinY = value;
                    RaisePropertyChanged("PinY");
                }
            }
        }

        /// <summary>
        /// A fixed row height of 25 units, used only to turn Y into Row.
        /// </summary>
        [Browsable(false)]
        public double ScaleHeight { get { return 25.0; } }

        #endregion Properties

        #region Scheduling

        private DateTime _Start;
        [DisplayName("Start"), Description("Start"), Category("Details"), Browsable(true)]
        public DateTime Start
        {
            get
            {
                return _Start;
            }
            set
            {
                if (value != _Start)
                {
                    // The field is assigned before the notifications are raised, so if a
                    // property-changed handler throws, Start keeps the new value and the exception
                    // goes to ExceptionHandler instead of the caller.
                    try
                    {
                        _Start = value;
                        RaisePropertyChanged("Start");
                        RaisePropertyChanged("StartAsString");
                    }
                    catch (Exception e)
                    {
                        new ExceptionHandler().HandleException(e, "Task.Start", true);
                    }
                }
            }
        }

        /// <summary>
        /// Formats with the current culture's month abbreviations. The empty setter lets a two-way
        /// binding write to this property without changing anything.
        /// </summary>
        public string StartAsString
        {
            get
            {
                return Start.ToString("dd-MMM-yy");
            }
            set
            {

            }
        }

        private DateTime _Finish;
        [DisplayName("Finish"), Description("Finish"), Category("Details"), Browsable(true)]
        public DateTime Finish
        {
            get
            {
                return _Finish;
            }
            set
            {
                if (value != _Finish)
                {
                    // As with Start, the new value is stored before the notifications, so an
                    // exception from a handler is reported without undoing the assignment.
                    try
                    {
                        _Finish = value;
                        RaisePropertyChanged("Finish");
                        RaisePropertyChanged("FinishAsString");
                    }
                    catch (Exception e)
                    {
                        new ExceptionHandler().HandleException(e, "Task.Finish", true);
                    }
                }
            }
        }

        /// <summary>
        /// The empty setter lets a two-way binding write to this property without changing
        /// anything.
        /// </summary>
        public string FinishAsString
        {
            get
            {
                return Finish.ToString("dd-MMM-yy");
            }
            set
            {

            }
        }

        /// <summary>
        /// Whole days between Start and Finish, with the fraction cut off toward zero: a span of 2
        /// days and 9 hours gives 2, and a Finish earlier than Start gives a negative count. No
        /// notification is raised for it when Start or Finish changes.
        /// </summary>
        public int Duration
        {
            get
            {
                return (int)(Finish - Start).TotalDays;
            }
        }

        public DateTime ActualStart { get; set; }
        public DateTime ActualFinish { get; set; }

        /// <summary>
        /// Counted the same way from the actual dates; when neither is read from the XML, both stay
        /// at DateTime.MinValue and the result is 0.
        /// </summary>
        public int ActualDuration
        {
            get
            {
                return (int)(ActualFinish - ActualStart).TotalDays;
            }
        }

        public string Notes { get; set; }
        public string Status { get; set; }
        public int ConstraintType { get; set; }
        public int CalendarUID { get; set; }
        public DateTime ConstraintDate { get; set; }

        private bool _Milestone;
        [DisplayName("Milestone"), Description("Milestone"), Category("Details"), Browsable(true)]
        public bool Milestone
        {
            get
            {
                return _Milestone;
            }
            set
            {
                if (value != _Milestone)
                {
                    _Milestone = value;
                    RaisePropertyChanged("Milestone");
                }
            }
        }

        private bool _Summary;
        [DisplayName("Summary"), Description("Summary"), Category("Details"), Browsable(true)]
        public bool Summary
        {
            get
            {
                return _Summary;
            }
            set
            {
                if (value != _Summary)
                {
                    _Summary = value;
                    RaisePropertyChanged("Summary");
                }
            }
        }
        #endregion Scheduling

        #region predecessors
        /// <summary>
        /// Initialize replaces this collection, so the initializer only matters until a constructor
        /// finishes.
        /// </summary>
        private ObservableCollection<PredecessorLink> _PredecessorLinks = new ObservableCollection<PredecessorLink>();
        public ObservableCollection<PredecessorLink> PredecessorLinks
        {
            get
            {
                return _PredecessorLinks;
            }
            set
            {
                if (value != _PredecessorLinks )
                {
                    _PredecessorLinks = value;
                    RaisePropertyChanged("PredecessorLinks");
                }
            }
        }
        #endregion predecessors

        #region ExtendedAttributes
        /// <summary>
        /// Created empty by Initialize; nothing in this class adds to it.
        /// </summary>
        public ObservableCollection<ExtendedAttribute> ExtendedAttributes { get; set; } 
        #endregion ExtendedAttributes

        /// <summary>
        /// Chains the parent's own Path and name with backslashes. A task without a parent gives an
        /// empty string, and a task whose parent is named A and has an empty Path gives "\A".
        /// </summary>
        public string Path
        {
            get
            {
                if (Parent == null)
                {
                    return "";
                }
                else
                {
                    return Parent.Path + "\\" + Parent.Name;
                }
            }
        }

        #region Constructore

        /// <summary>
        /// Leaves Project null until it is assigned.
        /// </summary>
        public TaskVm()
        {
            Initialize();
        }

        /// <summary>
        /// Project is assigned before Initialize, although Initialize does not read it.
        /// </summary>
        public TaskVm(ProjectVm project)
        {
            Project = project;
            Initialize();
        }

        /// <summary>
        /// Resets the collections and text properties, then creates the commands. Setting Name to
        /// "" raises a Name change when the previous value was null. Each command's can-execute
        /// check reads its private flag every time it is queried.
        /// </summary>
        private void Initialize()
        {
            ExtendedAttributes = new ObservableCollection<ExtendedAttribute>();
            PredecessorLinks = new ObservableCollection<PredecessorLink>();
            
            WBS = "";
            Name = "";
            OutlineNumber = "";
            OutlineLevel = 0;

            CommandSelectShape = new RelayCommand(
                                                     () => ExecuteCommandSelectShape(),
                                                     () => _canExecuteCommandSelectShape
                                                 );

            CommandZoomShape = new RelayCommand(
                                                         () => ExecuteCommandZoomShape(),
                                                         () => _canExecuteCommandZoomShape
                                                     );
        }
        #endregion Constructors

        /// <summary>
        /// One-line summary for debugging output: ID, outline level, outline number, name, WBS and
        /// flags, followed by the start and finish dates in the same short format as the AsString
        /// properties.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} : {1} : {2} : {3} : {4} : {5} : {6}\nFrom {7} to {8}",
                ID, OutlineLevel, OutlineNumber, Name, WBS, Summary, Milestone,
                Start.ToString("dd-MMM-yy"), Finish.ToString("dd-MMM-yy"));
        }

        /// <summary>
        /// Parses one child element only when the reader is on a start element with the given name
        /// at depth 1, which is a direct child of the task root in the subtree reader from
        /// AddTaskFromReader. Any other node leaves the reader untouched. Each ReadElementContentAs
        /// call consumes the whole element and leaves the reader on the node after its end tag.
        /// Content that does not parse, such as text in UID, raises an exception that goes to
        /// ExceptionHandler, and the property keeps its earlier value.
        /// </summary>
        public void AddReaderValue(XmlReader reader, string name)
        {
            try
            {
                if (reader.Name.Equals(name) && reader.IsStartElement() && reader.Depth == 1)
                {
                    switch (name)
                    {
                        case "UID":
                            {
                                UID = reader.ReadElementContentAsInt();
                                break;
                            }
                        case "ID":
                            {
                                ID = reader.ReadElementContentAsInt();
                                break;
                            }

                        case "Name":
                            {
                                Name = reader.ReadElementContentAsString();
                                break;
                            }
                        case "WBS":
                            {
                                WBS = reader.ReadElementContentAsString();
                                break;
                            }
                        case "Contact":
                            {
                                Contact = reader.ReadElementContentAsString();
                                break;
                            }
                        case "Summary":
                            {
                                Summary = reader.ReadElementContentAsBoolean();
                                break;
                            }
                        case "Milestone":
                            {
                                Milestone = reader.ReadElementContentAsBoolean();
                                break;
                            }
                        case "ConstraintType":
                            {
                                ConstraintType = reader.ReadElementContentAsInt();
                                break;
                            }
                        case "ConstraintDate":
                            {
                                ConstraintDate = reader.ReadElementContentAsDateTime();
                                break;
                            }
                        case "DurationFormat":
                            {
                                DurationFormat = reader.ReadElementContentAsInt();
                                break;
                            }
                        case "PercentComplete":
                            {
                                PercentComplete = reader.ReadElementContentAsInt();
                                break;
                            }
                        case "Priority":
                            {
                                Priority = reader.ReadElementContentAsInt();
                                break;
                            }
                        case "OutlineLevel":
                            {
                                OutlineLevel = reader.ReadElementContentAsInt();
                                break;
                            }
                        case "OutlineNumber":
                            {
                                OutlineNumber = reader.ReadElementContentAsString();
                                break;
                            }
                        case "Start":
                            {
                                Start = reader.ReadElementContentAsDateTime();
                                break;
                            }
                        case "Finish":
                            {
                                Finish = reader.ReadElementContentAsDateTime();
                                break;
                            }
                        case "ActualStart":
                            {
                                ActualStart = reader.ReadElementContentAsDateTime();
                                break;
                            }
                        case "ActualFinish":
                            {
                                ActualFinish = reader.ReadElementContentAsDateTime();
                                break;
                            }
                        case "CalendarUID":
                            {
                                CalendarUID = reader.ReadElementContentAsInt();
                                break;
                            }
                        // The outer conditions have already checked for a start element, so this
                        // check matches the same case.
                        case "PredecessorLink":
                            {
                                if (reader.IsStartElement())
                                {
                                    // Each link records this task as its successor before its
                                    // fields are read.
                                    PredecessorLink pl = new PredecessorLink { Successor = this };
                                    // The link's fields are read from a subtree reader that covers
                                    // only this element. Every node is offered for all five field
                                    // names, and PredecessorLink.AddReaderValue decides which one
                                    // applies. Disposing the subtree reader leaves the outer
                                    // reader on the link's end tag.
                                    using (XmlReader r = reader.ReadSubtree())
                                    {
                                        while (r.Read())
                                        {
                                            pl.AddReaderValue(r, "PredecessorUID");
                                            pl.AddReaderValue(r, "Type");
                                            pl.AddReaderValue(r, "CrossProject");
                                            pl.AddReaderValue(r, "LinkLag");
                                            pl.AddReaderValue(r, "LagFormat");
                                        }
                                    }
                                    // Links are added in document order, so duplicate
                                    // PredecessorLink elements produce duplicate entries.
                                    PredecessorLinks.Add(pl);
                                }
                                break;
                            }
                        // Reached only for a name that none of the cases lists. AddTaskFromReader
                        // passes only names that are listed.
                        default:
                            Console.WriteLine(name);
                            break;
                    }
                }

            }
            catch (Exception e)
            {
                new ExceptionHandler().HandleException(e, "Task.AddReaderValue", true);
            }
        }

        /// <summary>
        /// Expects the reader to be on a task start element. ReadSubtree makes that element depth 0
        /// and its children depth 1, which matches the depth rule in AddReaderValue, so an element
        /// with one of these names nested deeper is skipped. An exception within one pass is
        /// reported and the loop goes on to the next node. Disposing the subtree reader leaves the
        /// outer reader on the task's end tag.
        /// </summary>
        public void AddTaskFromReader(XmlReader reader)
        {
            try
            {
                using (XmlReader r = reader.ReadSubtree())
                {
                    // False only when the subtree is empty, in which case no property is set.
                    bool more = r.Read();
                    while (more)
                    {
                        // The node this pass starts on, to tell below whether a check moved the reader.
                        string node = r.NodeType + r.Name + r.Depth;
                        try
                        {
                            // The task's own end tag ends the walk. Returning inside the using
                            // block still disposes the subtree reader.
                            if (!r.IsStartElement() && r.Name.Equals("Task"))
                            {
                                return;
                            }
                            // The checks run in a fixed order against the current node. When a
                            // read lands directly on a sibling whose check comes later in this
                            // list, that sibling is parsed in the same pass. With a sibling whose
                            // check comes earlier, the changed node signature sends the loop round
                            // without another Read. In <UID>1</UID><ID>2</ID>, for example, both
                            // values are read in one pass.
                            if (r.Name.Equals("OutlineLevel")) { AddReaderValue(r, "OutlineLevel"); }
                            if (r.Name.Equals("UID")) { AddReaderValue(r, "UID"); }
                            if (r.Name.Equals("ID")) { AddReaderValue(r, "ID"); }
                            if (r.Name.Equals("Name")) { AddReaderValue(r, "Name"); }
                            if (r.Name.Equals("DurationFormat")) { AddReaderValue(r, "DurationFormat"); }
                            if (r.Name.Equals("PercentComplete")) { AddReaderValue(r, "PercentComplete"); }
                            if (r.Name.Equals("WBS")) { AddReaderValue(r, "WBS"); }
                            if (r.Name.Equals("Priority")) { AddReaderValue(r, "Priority"); }
                            if (r.Name.Equals("OutlineNumber")) { AddReaderValue(r, "OutlineNumber"); }
                            if (r.Name.Equals("Start")) { AddReaderValue(r, "Start"); }
                            if (r.Name.Equals("Finish")) { AddReaderValue(r, "Finish"); }
                            if (r.Name.Equals("Summary")) { AddReaderValue(r, "Summary"); }
                            if (r.Name.Equals("Milestone")) { AddReaderValue(r, "Milestone"); }
                            if (r.Name.Equals("ActualStart")) { AddReaderValue(r, "ActualStart"); }
                            if (r.Name.Equals("ActualFinish")) { AddReaderValue(r, "ActualFinish"); }
                            if (r.Name.Equals("ConstraintType")) { AddReaderValue(r, "ConstraintType"); }
                            if (r.Name.Equals("ConstraintDate")) { AddReaderValue(r, "ConstraintDate"); }
                            if (r.Name.Equals("CalendarUID")) { AddReaderValue(r, "CalendarUID"); }
                            // A PredecessorLink element leaves the reader on its end tag. The next
                            // pass matches the name again, but AddReaderValue ignores it because
                            // it is not a start element, and the unchanged signature then lets
                            // Read advance.
                            if (r.Name.Equals("PredecessorLink")) { AddReaderValue(r, "PredecessorLink"); }

                        }
                        catch (Exception e)
                        {
                            new ExceptionHandler().HandleException(e, "Task.AddTaskFromReader", true);
                        }
                        // A read leaves the reader on the node after its element, which may be the
                        // next element when no whitespace comes between, so it reads on only if
                        // nothing has moved it.
                        more = node != r.NodeType + r.Name + r.Depth || r.Read();
                    }
                }
            }
            catch (Exception e)
            {
                new ExceptionHandler().HandleException(e, "Task.AddTaskFromReader", true);
            }
        }

        #region Command Select a shape
        /// <summary>
        /// Shown only when ShapeExists is true. The setter ignores the value and only raises the
        /// notification again, which makes bindings re-read the getter.
        /// </summary>
        public Visibility VisibilityCommandSelectShape
        {
            get
            {
                if (ShapeExists)
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
            set
            {
                RaisePropertyChanged("VisibilityCommandSelectShape");
            }
        }

        /// <summary>
        /// Starts true. The command's can-execute check reads this field directly, and the property
        /// below changes it.
        /// </summary>
        private bool _canExecuteCommandSelectShape = true;
        public bool CanExecuteCommandSelectShape
        {
            get
            {
                return _canExecuteCommandSelectShape;
            }
            set
            {
                if (_canExecuteCommandSelectShape == value)
                {
                    return;
                }
                _canExecuteCommandSelectShape = value;
                RaisePropertyChanged("CanExecuteCommandSelectShape");
            }
        }
        /// <summary>
        /// Created in Initialize; the private setter keeps other classes from replacing it.
        /// </summary>
        public RelayCommand CommandSelectShape
        {
          get;
          private set;
        }

        /// <summary>
        /// Selects the shape named after this task's UID. Any exception from the drawing helper is
        /// reported to ExceptionHandler and not passed on to the command's caller.
        /// </summary>
        private void ExecuteCommandSelectShape()
        {
            try
            {
                VisiHelperFunctions.SelectShapeByName(ShapeName ?? "");
            }
            catch (Exception e)
            {
                new ExceptionHandler().HandleException(e, "TaskVm.ExecuteCommandSelectShape", true);
            }
        }
        #endregion Command select shape

        #region Command zoom to a shape
        /// <summary>
        /// Depends on the project being in a document, not on ShapeExists, although ShapeExists
        /// also raises this name. The setter only raises the notification again.
        /// </summary>
        public Visibility VisibilityCommandZoomShape
        {
            get
            {
                if (Project.InDocument)
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
            set
            {
                RaisePropertyChanged("VisibilityCommandZoomShape");
            }
        }

        /// <summary>
        /// Starts true and is read by the zoom command's can-execute check each time it is queried.
        /// </summary>
        private bool _canExecuteCommandZoomShape = true;
        public bool CanExecuteCommandZoomShape
        {
            get
            {
                return _canExecuteCommandZoomShape;
            }
            set
            {
                if (_canExecuteCommandZoomShape == value)
                {
                    return;
                }
                _canExecuteCommandZoomShape = value;
                RaisePropertyChanged("CanExecuteCommandZoomShape");
            }
        }
        /// <summary>
        /// Created in Initialize alongside CommandSelectShape.
        /// </summary>
        public RelayCommand CommandZoomShape
        {
            get;
            private set;
        }

        /// <summary>
        /// Zooms to the shape named after this task's UID. Exceptions from the drawing helper are
        /// reported to ExceptionHandler in the same way as for selection.
        /// </summary>
        private void ExecuteCommandZoomShape()
        {
            try
            {
                VisiHelperFunctions.ZoomToShapeByName(ShapeName ?? "");
            }
            catch (Exception e)
            {
                new ExceptionHandler().HandleException(e, "TaskVm.ExecuteCommandZoomShape", true);
            }
        }
        #endregion Command zoom to shape
    }
}
