/*
 * Wraps one Visio document for the MVVM layer and holds its page view models, the active page, the
 * loaded project and the project XML. On construction it reads project XML stored inside the Visio
 * document. If that loads into a project, it imports it and applies a maximum level read from a
 * user cell, and SetProjectData later writes the XML and both cells back. The command methods
 * share one pattern: find or create the PageVm whose Page.ID matches the active Visio page, make
 * it ActivePageVm, then delegate to it. Each command method catches exceptions and hands them to
 * ExceptionHandler with its own name, so a failure ends the command instead of reaching the
 * caller.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Office.Interop.Visio;
using MessageBox = System.Windows.MessageBox;
using OpenFileDialog = System.Windows.Forms.OpenFileDialog;
using TextBox = System.Windows.Controls.TextBox;
using AldeVio.Util;
using AldeVio.View;
using AldeVio.UI;

namespace AldeVio.ViewModel
{
    /// <summary>
    /// Every property setter returns early when the value is equal, so PropertyChanged fires only
    /// on a real change. That comparison is by reference for the object-typed properties and by
    /// value for the string and bool ones.
    /// </summary>
    public class DocumentVm: GalaSoft.MvvmLight.ViewModelBase
    {
        #region fields
        private ApplicationVm _applicationVm;
        private Document _document;
        /// <summary>
        /// Holds at most one PageVm per Visio page, matched by Page.ID; the full constructor
        /// replaces this initial collection with a fresh one.
        /// </summary>
        private ObservableCollection<PageVm> _PageVms = new ObservableCollection<PageVm>();
        private PageVm _activePageVm;
        private ProjectVm _Project;
        private bool _ShowLinks;
        private XDocument _xDoc;
        private XElement _xTasks;
        /// <summary>
        /// Starts as an empty string, but LoadProjectXml sets it to null once a project is read
        /// from the document itself.
        /// </summary>
        private string _xmlFilePath = "";
        private FormExplorer _anchorExplorerWindow;
        /// <summary>
        /// Created with the instance and not reassigned in this class, so the null check in
        /// ToggleExplorerWindow normally passes.
        /// </summary>
        private AnchorBarsUsage _anchorBarsUsage = new AnchorBarsUsage();
        #endregion fields

        #region constructors

        /// <summary>
        /// Leaves Document, AppVm and Project null, so the command methods that dereference them
        /// will fail into their exception handlers.
        /// </summary>
        public DocumentVm() { }
        /// <summary>
        /// Document and AppVm are assigned first because LoadProjectXml reads _document and the
        /// success branch copies AppVm into the project. Any exception from reading cells or
        /// loading is reported rather than thrown, which can leave the instance only partly set up.
        /// </summary>
        public DocumentVm(ApplicationVm applicationVm, Document document)
        {
            Document = document;
            AppVm = applicationVm;
            PageVms = new ObservableCollection<PageVm>();
            if (document != null)
            {
                VisioEvents_Connect();
            }
            try
            {
                // The stored path is consulted only when no embedded project XML was loaded, and
                // then only checked for existence.
                string MSProjectPathName = document.DocumentSheet.get_Cells("User.AldeVio").ResultStr[""];
                double maxLevel = document.DocumentSheet.get_Cells("User.RMMaxLevel").ResultIU;
                // Clamps the level to at least 1: a missing or zero cell becomes 1.
                // Convert.ToInt32 later rounds half to even, so 2.5 becomes 2 and 3.5 becomes 4.
                if (maxLevel < 1) maxLevel = 1;
                if (LoadProjectXml())
                {
                    // Project is non-null here because LoadProjectXml returns true only after
                    // creating or reusing one.
                    Project.InDocument = true;
                    Project.AppVm = AppVm;
                    // MaxLevel is applied only when the import reports success; otherwise the
                    // project keeps its own level.
                    if (Project.ImportMSProject())
                        Project.MaxLevel = Convert.ToInt32(maxLevel);
                }
                else if (MSProjectPathName.Length > 0)
                {
                    if (System.IO.File.Exists(MSProjectPathName))
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler exh = new ExceptionHandler();
                exh.HandleException(ex, "DocumentVm", true);
            }
        }
        /// <summary>
        /// Runs on the garbage collector's finalizer thread and only disconnects when a Document
        /// was set.
        /// </summary>
        ~DocumentVm()
        {
            if (Document != null)
            {
                VisioEvents_Disconnect();
            }
        }
        private void VisioEvents_Connect()
        {
        }
        private void VisioEvents_Disconnect()
        {
        }
        #endregion constructors

        #region properties

        public ApplicationVm AppVm
        {
            get
            {
                return this._applicationVm;
            }
            set
            {
                if (this._applicationVm == value) return;
                this._applicationVm = value;
                this.RaisePropertyChanged("AppVm");
            }
        }
        public Document Document
        {
            get
            {
                return this._document;
            }
            set
            {
                if (this._document == value) return;
                this._document = value;
                this.RaisePropertyChanged("Document");
            }
        }
        public ObservableCollection<PageVm> PageVms
        {
            get
            {
                return _PageVms;
            }
            set
            {
                if (_PageVms == value) return;
                _PageVms = value;
                RaisePropertyChanged("PageVms");
            }
        }
        public PageVm ActivePageVm
        {
            get
            {
                return _activePageVm;
            }
            set
            {
                if (_activePageVm == value) return;
                _activePageVm = value;
                RaisePropertyChanged("ActivePageVm");
            }
        }
        /// <summary>
        /// Assigning a non-null project marks it as in-document and points it back at this view
        /// model. Assigning null clears the field without touching the previous project.
        /// </summary>
        public ProjectVm Project
        {
            get
            {
                return _Project;
            }
            set
            {
                if (_Project == value) return;
                _Project = value;
                if (_Project != null)
                {
                    _Project.InDocument = true;
                    _Project.DocumentVm = this;
                }
                RaisePropertyChanged("Project");
            }
        }
        public bool ShowLinks
        {
            get
            {
                return _ShowLinks;
            }
            set
            {
                if (_ShowLinks == value) return;
                _ShowLinks = value;
                RaisePropertyChanged("ShowLinks");
            }
        }
        public XDocument XDoc
        {
            get
            {
                return _xDoc;
            }
            set
            {
                if (_xDoc == value) return;
                _xDoc = value;
                RaisePropertyChanged("XDoc");
            }
        }
        public XElement XTasks
        {
            get
            {
                return _xTasks;
            }
            set
            {
                if (_xTasks == value) return;
                _xTasks = value;
                RaisePropertyChanged("XTasks");
            }
        }
        public string XmlFilePath
        {
            get
            {
                return _xmlFilePath;
            }
            set
            {
                if (_xmlFilePath == value) return;
                _xmlFilePath = value;
                RaisePropertyChanged("XmlFilePath");
            }
        }

        #endregion properties

        #region methods
        /// <summary>
        /// Writes nothing unless Project, AppVm and AppVm.XDoc are all present. It stores the
        /// application's XML, not this instance's XDoc, under the same key LoadProjectXml reads, so
        /// the next DocumentVm built for this document can reload it.
        /// </summary>
        public void SetProjectData()
        {
            try
            {
                if (Project != null && AppVm != null && AppVm.XDoc != null)
                {
                    VisiHelperFunctions.SetDocumentXml(Document, "GARMEREL.AddIns.TimeTable", AppVm.XDoc.ToString());
                    // The first cell holds a timestamp formatted in the current culture plus the
                    // quoted XmlFilePath of the application. The second holds a formula such as
                    // "=3" for MaxLevel 3, matching the User cells the constructor reads.
                    VisiHelperFunctions.AddUserCell(Document.DocumentSheet, "AldeVio", "AldeVio", string.Format("\"{0}\"", DateTime.Now), "\"" + AppVm.XmlFilePath + "\"");
                    VisiHelperFunctions.AddUserCell(Document.DocumentSheet, "RMMaxLevel", "RMMaxLevel", "", "=" + Project.MaxLevel);
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler exh = new ExceptionHandler();
                exh.HandleException(ex, "DocumentVm.SetProjectData", true);
            }
        }
        /// <summary>
        /// Returns true only when the document holds non-empty XML that parses and
        /// AddProjectFromMSXml accepts. If parsing throws, the result is false, but a Project
        /// created on the way stays assigned.
        /// </summary>
        public bool LoadProjectXml()
        {
            try
            {
                string sXml = VisiHelperFunctions.GetDocumentXml(_document, "GARMEREL.AddIns.TimeTable");
                if (!string.IsNullOrEmpty(sXml))
                {
                    if (Project == null)
                    {
                        // Going through the Project setter links the new project back to this view
                        // model.
                        Project = new ProjectVm();
                    }
                    Project.InDocument = true;
                    XmlFilePath = null;
                    XDoc = XDocument.Parse(sXml);
                    if (Project != null && XDoc != null)
                    {
                        return Project.AddProjectFromMSXml(XDoc.Root); // 'true' on succesfully loaded project from MSProject, 'false' on failure.
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler exh = new ExceptionHandler();
                exh.HandleException(ex, "DocumentVm.LoadProjectXml", true);
            }
            return false;
        }
        public static bool SaveSourceXml()
        {
            return false;
        }
        public void OpenLegend()
        {
            try
            {
                // Adding the missing PageVm first guarantees that First on the next statement
                // finds a match and cannot throw.
                if (!PageVms.Any(p => p.Page.ID == Document.Application.ActivePage.ID))
                {
                    PageVms.Add(new PageVm(this, Document.Application.ActivePage));
                }
                ActivePageVm = PageVms.First(p => p.Page.ID == Document.Application.ActivePage.ID);
                if (ActivePageVm == null)
                    return;
                // If the page has no time table, the legend dialog is not shown.
                ActivePageVm.SetTimeTable(); // does nothing when a TimeTable is not found
                if (ActivePageVm.TimeTableVm == null)
                    return;
                // A single legend with no items is treated as not yet read, so legends are loaded
                // from the page before the dialog opens.
                if (ActivePageVm.LegendVms.Count == 1 && ActivePageVm.LegendVms.First().Items.Count == 0)
                {
                    ActivePageVm.GetLegends();
                }
                if (ActivePageVm.LegendVm == null) // 'LegendVm' is the current legend, might be empty.
                    ActivePageVm.GetLegendSettings();  // default: first legend (which should exist).
                else
                    ActivePageVm.GetLegendColorsUse();
                WindowLegend wl = new WindowLegend(ActivePageVm.LegendVm);
                // ShowDialog returns a nullable bool; settings are written back only on true, and
                // false or null discards the edits.
                bool? res = wl.ShowDialog();
                if (res.HasValue && res.Value)
                    ActivePageVm.SetLegendSettings();
            }
            catch (Exception ex)
            {
                ExceptionHandler exh = new ExceptionHandler();
                exh.HandleException(ex, "DocumentVm.OpenLegend", true);
            }
        }

        /// <summary>
        /// Refreshes the page's time table, seeds its Start and Finish from the project's included
        /// date range, and shows the configure dialog. After confirmation it either opens the
        /// diagram creation window or updates the existing drawing.
        /// </summary>
        public void OpenTTConfigure()
        {
            try
            {
                if (!PageVms.Any(p => p.Page.ID == Document.Application.ActivePage.ID))
                {
                    PageVms.Add(new PageVm(this, Document.Application.ActivePage));
                }
                ActivePageVm = PageVms.First(p => p.Page.ID == Document.Application.ActivePage.ID);
                ActivePageVm.SetTimeTable(); // does nothing when a TimeTable is not found
                if (ActivePageVm.TimeTableVm == null)
                    return;
                if (Project != null && ActivePageVm.TimeTableVm != null)
                {
                    ActivePageVm.TimeTableVm.Start = Project.LowestIncludedDate;
                    ActivePageVm.TimeTableVm.Finish = Project.HighestIncludedDate;
                }
                Shape s = ActivePageVm.TimeTableVm.Shape;
                // CellExistsU returns 0 when the property row is absent, so a shape lacking the
                // header units property gets no dialog and no change.
                if (s.get_CellExistsU("Prop.HeaderUnits", (short)VisExistsFlags.visExistsAnywhere) == 0)
                    return;
                WindowConfigureTimeTable wctt = new WindowConfigureTimeTable(ActivePageVm);
                bool? res = wctt.ShowDialog();
                if (res.HasValue && res.Value)
                {
                    if (Project != null)
                        ActivePageVm.TimeTableVm.IncludedSummaryTasks = Project.GetIncludedSummaryTasks();
                    // Fewer than two shapes means the page holds at most the time table itself, as
                    // after NewTimeTable. With a project loaded, the diagram creation window opens
                    // non-modally; otherwise the existing time table is updated and the page
                    // queued.
                    if (ActivePageVm.Page.Shapes.Count < 2 && Project != null)
                    {
                        WindowCreateDiagram wcd = new WindowCreateDiagram(ActivePageVm);
                        wcd.Show();
                    }
                    else
                    {
                        ActivePageVm.UpdateTimeTable(s);
                        AppVm.AddPageToQueue(ActivePageVm); // General update of time lines, when changes are made.
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler exh = new ExceptionHandler();
                exh.HandleException(ex, "DocumentVm.OpenTTConfigure", true);
            }
        }
        /// <summary>
        /// Adds a page, drops the TimeTable master at the page origin, and forces its height to the
        /// printable page height. For a page height of 11 with 0.25 top and bottom margins, the
        /// formula becomes "=10.5".
        /// </summary>
        public void NewTimeTable()
        {
            try
            {
                Page pg = Document.Pages.Add();
                // InvariantCulture keeps a period as the decimal separator whatever the user's
                // locale, as the universal formula syntax of FormulaForceU expects.
                pg.Drop(Document.Masters["TimeTable"], 0, 0).get_CellsU("Height").FormulaForceU="=" + (pg.PageSheet.get_CellsU("PageHeight").ResultIU -
                    pg.PageSheet.get_CellsU("PageTopMargin").ResultIU - pg.PageSheet.get_CellsU("PageBottomMargin").ResultIU).ToString(System.Globalization.CultureInfo.InvariantCulture);
                if (!PageVms.Any(p => p.Page.ID == pg.ID))
                {
                    PageVms.Add(new PageVm(this, pg));
                }
                ActivePageVm = PageVms.First(p => p.Page.ID == pg.ID);
                // With no project loaded the time table keeps its defaults.
                if (Project != null)
                {
                    // Resets the selected date range to the full included range, so a new time
                    // table starts covering the whole project.
                    Project.LowestSelectedDate = Project.LowestIncludedDate;
                    Project.HighestSelectedDate = Project.HighestIncludedDate;
                }
                if (ActivePageVm.TimeTableVm == null)
                {
                    // Created only when SetTimeTable-style lookup on the new PageVm found none; a
                    // null Project is passed through unchanged.
                    ActivePageVm.TimeTableVm = new TimeTableVm(Project);
                }
                ActivePageVm.TimeTableVm.PageVm = ActivePageVm;
                ActivePageVm.TimeTableVm.SetShapeSettings();
                // Ends in the configure dialog; OpenTTConfigure handles its own exceptions, so
                // failures there are reported under its name.
                OpenTTConfigure();
            }
            catch (Exception ex)
            {
                ExceptionHandler exh = new ExceptionHandler();
                exh.HandleException(ex, "DocumentVm.NewTimeTable", true);
            }
        }
        /// <summary>
        /// Does nothing without a project that has summary tasks; otherwise it delegates the
        /// banding to the active page's view model.
        /// </summary>
        public void WBSBand()
        {
            try
            {
                if (Project == null || Project.SummaryTasks.Count == 0) return;
                if (!PageVms.Any(p => p.Page.ID == Document.Application.ActivePage.ID))
                {
                    PageVms.Add(new PageVm(this, Document.Application.ActivePage));
                }
                ActivePageVm = PageVms.First(p => p.Page.ID == Document.Application.ActivePage.ID);
                ActivePageVm.WBSBand();
            }
            catch (Exception ex)
            {
                ExceptionHandler exh = new ExceptionHandler();
                exh.HandleException(ex, "DocumentVm.WBSBand", true);
            }
        }
        /// <summary>
        /// Same guard and page lookup as WBSBand; only the delegated page operation differs.
        /// </summary>
        public void WBSDisband()
        {
            try
            {
                if (Project == null || Project.SummaryTasks.Count == 0) return;
                if (!PageVms.Any(p => p.Page.ID == Document.Application.ActivePage.ID))
                {
                    PageVms.Add(new PageVm(this, Document.Application.ActivePage));
                }
                ActivePageVm = PageVms.First(p => p.Page.ID == Document.Application.ActivePage.ID);
                ActivePageVm.WBSDisband();
            }
            catch (Exception ex)
            {
                ExceptionHandler exh = new ExceptionHandler();
                exh.HandleException(ex, "DocumentVm.WBSDisband", true);
            }
        }
        /// <summary>
        /// Returns silently when no project or no summary tasks exist, before touching the active
        /// page.
        /// </summary>
        public void ResetText()
        {
            try
            {
                if (Project == null || Project.SummaryTasks.Count == 0) return;
                if (!PageVms.Any(p => p.Page.ID == Document.Application.ActivePage.ID))
                {
                    PageVms.Add(new PageVm(this, Document.Application.ActivePage));
                }
                ActivePageVm = PageVms.First(p => p.Page.ID == Document.Application.ActivePage.ID);
                ActivePageVm.ResetText();
            }
            catch (Exception ex)
            {
                ExceptionHandler exh = new ExceptionHandler();
                exh.HandleException(ex, "DocumentVm.ResetText", true);
            }
        }
        /// <summary>
        /// Shares the summary-task guard, so legend selection is unavailable until a project with
        /// summary tasks is loaded.
        /// </summary>
        public void SelectLegend()
        {
            try
            {
                if (Project == null || Project.SummaryTasks.Count == 0) return;
                if (!PageVms.Any(p => p.Page.ID == Document.Application.ActivePage.ID))
                {
                    PageVms.Add(new PageVm(this, Document.Application.ActivePage));
                }
                ActivePageVm = PageVms.First(p => p.Page.ID == Document.Application.ActivePage.ID);
                ActivePageVm.SelectLegend();
            }
            catch (Exception ex)
            {
                ExceptionHandler exh = new ExceptionHandler();
                exh.HandleException(ex, "DocumentVm.SelectLegend", true);
            }
        }

        /// <summary>
        /// Stores whatever OpenExplorer returns, which the ExplorerWindow property then exposes.
        /// </summary>
        public void ToggleExplorerWindow()
        {
            try
            {
                if (_anchorBarsUsage != null)
                    _anchorExplorerWindow = _anchorBarsUsage.OpenExplorer();
            }
            catch (Exception ex)
            {
                ExceptionHandler exh = new ExceptionHandler();
                exh.HandleException(ex, "DocumentVm.ToggleExplorerWindow", true);
            }
        }
        #endregion methods

        #region Task Pane
        public FormExplorer ExplorerWindow
        {
            get
            {
                return this._anchorExplorerWindow;
            }
        }

        /// <summary>
        /// Hides the form and drops the reference, so ExplorerWindow returns null afterwards.
        /// </summary>
        void ExplorerWindowClosed(object sender, EventArgs e)
        {
            if (this._anchorExplorerWindow != null)
            {
                this._anchorExplorerWindow.Visible = false;
                this._anchorExplorerWindow = null; 
            }
        }

        private void ExplorerWindowChanged(Window visioWindow)
        {
        }      
        private void ExplorerWindowActivated(Window visioWindow)
        {
        }
        #endregion Task Pane
    }
}
