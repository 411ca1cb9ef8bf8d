/*
 * Connects the add-in to the running Visio application. It keeps one DocumentVm per drawing that
 * carries the User.AldeVio cell, runs the import dialog that turns a Microsoft Project XML file
 * into a timetable, and carries out ribbon and marker-event actions on the active document and
 * selection. An import runs from the XmlFilePath setter, which loads and checks the XML and
 * creates a ProjectVm, through the import and summarize commands to ExecuteCommandViewTimeTable,
 * which hands the Project to the active DocumentVm and its page's TimeTableVm. Command creation,
 * the first-run splash, requested dialogs and the PagesToResize queue all wait for
 * Application_NoEventsPending, so the command properties stay null until Visio's first idle event.
 * Many actions first point ActiveDocumentVm at the DocumentVm whose Document.ID matches Visio's
 * active document, and most report their own errors through ExceptionHandler instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.VisualBasic;
using System.Collections.ObjectModel;
using System.Data.OleDb;
using System.IO;
using System.Xml;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Xml.Linq;

using Microsoft.Win32;
using Microsoft.Office.Interop.Visio;
using Microsoft.Office.Tools.Ribbon;
using System.Diagnostics;
using System.Windows.Input;

using AldeVio.Model;
using AldeVio.Util;
using AldeVio.View;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System.Windows.Documents;

namespace AldeVio.ViewModel
{
    public partial class ApplicationVm : ViewModelBase
    {
        // Commands =======================================
        #region CommandOpenBrowser

        private bool _canExecuteCommandOpenBrowser = true;
        /// <summary>
        /// Can-execute flag for CommandOpenBrowser, read by the delegate built in
        /// CompleteInitialize. Like most flags below, the setter raises no notification when the
        /// value is unchanged.
        /// </summary>
        public bool CanExecuteCommandOpenBrowser
        {
            get { return _canExecuteCommandOpenBrowser; }
            set
            {
                if (_canExecuteCommandOpenBrowser == value) return;
                _canExecuteCommandOpenBrowser = value;
                RaisePropertyChanged(CanExecuteCommandOpenBrowserPropertyName);
            }
        }

        public const string CanExecuteCommandOpenBrowserPropertyName = nameof(ApplicationVm.CanExecuteCommandOpenBrowser);
        /// <summary>
        /// Stays null until CompleteInitialize runs on the first Application_NoEventsPending, so a
        /// binding made before that has no command to call.
        /// </summary>
        public RelayCommand CommandOpenBrowser { get; private set; }
        /// <summary>
        /// Opens FirstRunUrl with the shell's default handler. An empty setting does nothing, and
        /// any failure to start the process is swallowed without a message.
        /// </summary>
        void ExecuteCommandOpenBrowser()
        {
            try
            {
                if (FirstRunUrl.Length > 0) Process.Start(FirstRunUrl);
            }
            catch
            {
                // don't care
            }
        }
        #endregion

        #region CommandSelectFile =======================
        private bool _canExecuteCommandSelectFile = true;
        /// <summary>
        /// Can-execute flag for CommandSelectFile; it starts true and nothing in this class turns
        /// it off.
        /// </summary>
        public bool CanExecuteCommandSelectFile
        {
            get { return _canExecuteCommandSelectFile; }
            set
            {
                if (_canExecuteCommandSelectFile == value) return;
                _canExecuteCommandSelectFile = value;
                RaisePropertyChanged(CanExecuteCommandSelectFilePropertyName);
            }
        }

        public const string CanExecuteCommandSelectFilePropertyName = nameof(ApplicationVm.CanExecuteCommandSelectFile);
        public RelayCommand CommandSelectFile { get; private set; }
        /// <summary>
        /// Lets the user pick a project XML file. Assigning the chosen path to XmlFilePath loads
        /// and checks the file immediately, and the folder and name are kept for the next pick.
        /// </summary>
        void ExecuteCommandSelectFile()
        {
            try
            {
                // Starts from the folder and file remembered by the last successful pick. When no
                // folder has been stored, the user's Documents folder is used instead.
                string FilePath = Properties.Settings.Default.LastXmlFolder;
                string FileName = Properties.Settings.Default.LastXmlFile;
                if (FilePath.Length == 0)
                    FilePath = System.Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog
                {
                    DefaultExt = ".xml",
                    InitialDirectory = FilePath,
                    FileName = FileName,
                    Filter = "XML files (*.xml)|*.xml|All files (*.*)|*.*",
                    FilterIndex = 1
                };
                // A cancelled or closed dialog returns false or null, and nothing is changed.
                if (dlg.ShowDialog() != true) return;
                // The XmlFilePath setter does the loading. It creates a new Project and sets
                // CanExecuteCommandImportXml before this method goes on.
                XmlFilePath = dlg.FileName;
                FileInfo fi = new FileInfo(XmlFilePath);
                // The folder and file name go only into the in-memory settings here; this method
                // does not call Save, so they persist only when the settings store is saved
                // elsewhere.
                Properties.Settings.Default.LastXmlFolder = fi.DirectoryName;
                Properties.Settings.Default.LastXmlFile = fi.Name;
            }
            catch (Exception e)
            {
                ExceptionHandler eh = new ExceptionHandler();
                eh.HandleException(e, "DocumentVm.ExecuteCommandSelectFile", true);
            }
        }
        #endregion

        #region CommandImportXml
        /// <summary>
        /// Starts false. The XmlFilePath setter sets it true only when the file is a Project
        /// document and AddProjectFromMSXml accepts its root.
        /// </summary>
        private bool _canExecuteCommandImportXml;
        public bool CanExecuteCommandImportXml
        {
            get { return _canExecuteCommandImportXml; }
            set
            {
                // Unlike the other flags, the change notification is raised on every set, even
                // when the value is unchanged.
                if (_canExecuteCommandImportXml != value)
                {
                    _canExecuteCommandImportXml = value;
                }
                RaisePropertyChanged(CanExecuteCommandImportXmlPropertyName);
            }
        }

        public const string CanExecuteCommandImportXmlPropertyName = nameof(ApplicationVm.CanExecuteCommandImportXml);
        public RelayCommand CommandImportXml { get; private set; }
        /// <summary>
        /// Public entry point for code outside the command binding. It still goes through
        /// ExecuteCommandImportXml and so honours CanExecuteCommandImportXml.
        /// </summary>
        public void RunCommandImportXml()
        {
            ExecuteCommandImportXml();
        }
        void ExecuteCommandImportXml()
        {
            // Runs only after XmlFilePath has loaded a valid Project document; otherwise the call
            // returns without doing anything.
            if (CanExecuteCommandImportXml)
            {
                try
                {
                    // Add project data of the XML document root
                    if(Project != null) StageDetailsEnabled = Project.AddProjectFromMSXml(XDoc.Root);
                    // Add the tasks
                    if (Project != null && XDoc != null)
                    {
                        // The details stage is selected before the tasks are read, so it is
                        // already showing if the warning below follows.
                        StageDetailsSelected = true;
                        // AddTasksFromMSXml reads the XTasks element. On success,
                        // AssignPredecessors runs only after all tasks are in, and the level
                        // settings are then taken from the imported tasks.
                        if (Project.AddTasksFromMSXml(XTasks))
                        {
                            Project.AssignPredecessors();
                            // Levels starts at the deepest outline level found. For example, tasks
                            // at outline levels 1, 2 and 4 give MaxLevel 4 and Levels 4.
                            Project.MaxLevel = Project.Tasks.Max(t => t.OutlineLevel);
                            Project.Levels = Project.MaxLevel;
                            // Summarizing is enabled only by a successful task import.
                            CanExecuteCommandSummarizeTasksXml = true;
                        }
                        else
                        {
                            // A failed task import turns off both the details stage and
                            // summarizing, so the user has to pick another file.
                            MessageBox.Show("There are no tasks to import or the file is corrupt",
                                "TimeTable", MessageBoxButton.OK, MessageBoxImage.Warning);
                            StageDetailsEnabled = false;
                            CanExecuteCommandSummarizeTasksXml = false;
                        }
                    }
                    else
                    {
                        // Without a Project or an XDoc there is nothing to import, so the later
                        // stages stay disabled.
                        StageDetailsEnabled = false;
                        CanExecuteCommandSummarizeTasksXml = false;
                    }
                }
                catch (Exception e)
                {
                    ExceptionHandler eh = new ExceptionHandler();
                    eh.HandleException(e, "ApplicationVm.ExecuteCommandImportXml", true);
                }
            }
        }
        #endregion

        #region CommandImportTasksXml
        private bool _canExecuteCommandImportTasksXml = true;
        /// <summary>
        /// Starts true, but the XTasks setter sets it to whether XTasks holds an element.
        /// </summary>
        public bool CanExecuteCommandImportTasksXml
        {
            get { return _canExecuteCommandImportTasksXml; }
            set
            {
                if (_canExecuteCommandImportTasksXml == value) return;
                _canExecuteCommandImportTasksXml = value;
                RaisePropertyChanged(CanExecuteCommandImportTasksXmlPropertyName);
            }
        }

        public const string CanExecuteCommandImportTasksXmlPropertyName = nameof(ApplicationVm.CanExecuteCommandImportTasksXml);
        public RelayCommand CommandImportTasksXml { get; private set; }
        /// <summary>
        /// Imports tasks into the existing Project without reading the project header again. On
        /// success it prepares predecessors and levels the same way ExecuteCommandImportXml does,
        /// and opens the details stage. A failed AddTasksFromMSXml leaves every flag as it was.
        /// </summary>
        void ExecuteCommandImportTasksXml()
        {
            try
            {
                if(Project != null)
                {
                    if(Project.AddTasksFromMSXml(XTasks))
                    {
                        Project.AssignPredecessors();
                        Project.MaxLevel = Project.Tasks.Max(t => t.OutlineLevel);
                        Project.Levels = Project.MaxLevel;
                        StageDetailsEnabled = true;
                        if (StageDetailsEnabled) StageDetailsSelected = true;
                    }
                }
                else
                {
                    // With no Project there are no details to show, so that stage is disabled.
                    StageDetailsEnabled = false;
                }
            }
            catch (Exception e)
            {
                ExceptionHandler eh = new ExceptionHandler();
                eh.HandleException(e, "ApplicationVm.ExecuteCommandImportXml", true);
            }
        }
        #endregion

        #region CommandSummarizeTasksXml
        private bool _canExecuteCommandSummarizeTasksXml = true;
        /// <summary>
        /// Starts true; ExecuteCommandImportXml turns it off after a failed import and back on
        /// after a successful one.
        /// </summary>
        public bool CanExecuteCommandSummarizeTasksXml
        {
            get { return _canExecuteCommandSummarizeTasksXml; }
            set
            {
                if (_canExecuteCommandSummarizeTasksXml == value) return;
                _canExecuteCommandSummarizeTasksXml = value;
                RaisePropertyChanged(CanExecuteCommandSummarizeTasksXmlPropertyName);
            }
        }

        public const string CanExecuteCommandSummarizeTasksXmlPropertyName = nameof(ApplicationVm.CanExecuteCommandSummarizeTasksXml);
        public RelayCommand CommandSummarizeTasksXml { get; private set; }
        /// <summary>
        /// Processes the imported tasks and then opens the timetable. The first run only marks the
        /// Project as processed and works on the tasks the import already added. Each later run
        /// re-adds the tasks from XTasks first and stops without changes if that fails. The steps
        /// keep a fixed order: WBS codes are split, levels compressed and tasks summarized, and
        /// then the Project is refreshed before it is handed over.
        /// </summary>
        void ExecuteCommandSummarizeTasksXml()
        {
            try
            {
                if(Project != null)
                {
                    if(!Project.IsProcessed)
                        Project.IsProcessed = true;
                    else
                    {
                        if (!Project.AddTasksFromMSXml(XTasks))
                            return;
                    }
                    Project.SplitWBSCodes();
                    Project.CompressLevels();
                    Project.SummarizeTasks();
                    Project.Refresh(true);
                    // ExecuteCommandViewTimeTable takes the Project over and clears this object's
                    // Project, so a further summarize needs a new import.
                    ExecuteCommandViewTimeTable();
                }
            }
            catch (Exception e)
            {
                ExceptionHandler eh = new ExceptionHandler();
                eh.HandleException(e, "ApplicationVm.ExecuteCommandSummarizeXml", true);
            }
        }
        #endregion

        #region CommandViewDetails
        private bool _canExecuteCommandViewDetails = true;
        /// <summary>
        /// Can-execute flag for CommandViewDetails; it starts true and is not changed in this
        /// class.
        /// </summary>
        public bool CanExecuteCommandViewDetails
        {
            get { return _canExecuteCommandViewDetails; }
            set
            {
                if (_canExecuteCommandViewDetails == value) return;
                _canExecuteCommandViewDetails = value;
                RaisePropertyChanged(CanExecuteCommandViewDetailsPropertyName);
            }
        }
        public const string CanExecuteCommandViewDetailsPropertyName = nameof(ApplicationVm.CanExecuteCommandViewDetails);
        public RelayCommand CommandViewDetails { get; private set; }
        /// <summary>
        /// Only switches the wizard to the details stage. Enabling that stage is left to the import
        /// commands.
        /// </summary>
        void ExecuteCommandViewDetails()
        {
            try
            {
                StageDetailsSelected = true;
            }
            catch (Exception e)
            {
                ExceptionHandler eh = new ExceptionHandler();
                eh.HandleException(e, "ApplicationVm.ExecuteCommandViewDetails", true);
            }
        }
        #endregion

        #region CommandViewSelectFile
        private bool _canExecuteCommandViewSelectFile = true;
        /// <summary>
        /// Can-execute flag for CommandViewSelectFile; it starts true and is not changed in this
        /// class.
        /// </summary>
        public bool CanExecuteCommandViewSelectFile
        {
            get { return _canExecuteCommandViewSelectFile; }
            set
            {
                if (_canExecuteCommandViewSelectFile == value) return;
                _canExecuteCommandViewSelectFile = value;
                RaisePropertyChanged(CanExecuteCommandViewSelectFilePropertyName);
            }
        }
        public const string CanExecuteCommandViewSelectFilePropertyName = nameof(ApplicationVm.CanExecuteCommandViewSelectFile);
        public RelayCommand CommandViewSelectFile { get; private set; }
        /// <summary>
        /// Returns the wizard to the file selection stage. When StageSelectSelected changes to
        /// true, its setter also disables the details stage.
        /// </summary>
        void ExecuteCommandViewSelectFile()
        {
            try
            {
                StageSelectSelected = true;
                StageSelectEnabled = true;
            }
            catch (Exception e)
            {
                ExceptionHandler eh = new ExceptionHandler();
                eh.HandleException(e, "ApplicationVm.ExecuteCommandSelectFile", true);
            }
        }
        #endregion

        #region CommandViewTimeline
        private bool _canExecuteCommandViewTimeline = true;
        /// <summary>
        /// Can-execute flag for CommandViewTimeline; it starts true and is not changed in this
        /// class.
        /// </summary>
        public bool CanExecuteCommandViewTimeline
        {
            get { return _canExecuteCommandViewTimeline; }
            set
            {
                if (_canExecuteCommandViewTimeline == value) return;
                _canExecuteCommandViewTimeline = value;
                RaisePropertyChanged(CanExecuteCommandViewTimelinePropertyName);
            }
        }

        public const string CanExecuteCommandViewTimelinePropertyName = nameof(ApplicationVm.CanExecuteCommandViewTimeline);
        public RelayCommand CommandViewTimeline { get; private set; }
        /// <summary>
        /// Only recomputes the Project's levels; with a null Project the call does nothing.
        /// </summary>
        void ExecuteCommandViewTimeline()
        {
            try
            {
                if (Project != null) Project.RefreshLevels();
            }
            catch (Exception e)
            {
                ExceptionHandler eh = new ExceptionHandler();
                eh.HandleException(e, "ApplicationVm.ExecuteCommandViewTimeline", true);
            }
        }
        #endregion

        #region CommandViewTimeTable
        private bool _canExecuteCommandViewTimeTable = true;
        /// <summary>
        /// Can-execute flag for CommandViewTimeTable; it starts true and is not changed in this
        /// class.
        /// </summary>
        public bool CanExecuteCommandViewTimeTable
        {
            get { return _canExecuteCommandViewTimeTable; }
            set
            {
                if (_canExecuteCommandViewTimeTable == value) return;
                _canExecuteCommandViewTimeTable = value;
                RaisePropertyChanged(CanExecuteCommandViewTimeTablePropertyName);
            }
        }

        public const string CanExecuteCommandViewTimeTablePropertyName = nameof(ApplicationVm.CanExecuteCommandViewTimeTable);
        public RelayCommand CommandViewTimeTable { get; private set; }
        /// <summary>
        /// Attaches the imported Project to the active page as a new TimeTableVm and opens the
        /// configure dialog. Both ExecuteCommandSummarizeTasksXml and the bound command call it.
        /// </summary>
        void ExecuteCommandViewTimeTable()
        {
            try
            {
                // The imported project goes to the active document's view model.
                if (LookUpActiveDocumentVm() == null) return;
                // For a document with the add-in cell, the active page gets a PageVm if it has
                // none and becomes ActivePageVm, and it must already hold a shape from the
                // TimeTable master, or nothing happens. For any other document these checks are
                // skipped, and the document's current ActivePageVm is used as it is.
                if (IsValidDoc(VisioApplication.ActiveDocument))
                {
                    if (!ActiveDocumentVm.PageVms.Any(p => p.Page.ID == VisioApplication.ActivePage.ID))
                    {
                        ActiveDocumentVm.PageVms.Add(new PageVm(ActiveDocumentVm, VisioApplication.ActivePage));
                    }
                    ActiveDocumentVm.ActivePageVm = ActiveDocumentVm.PageVms.First(p => p.Page.ID == VisioApplication.ActivePage.ID);
                    Selection sel = ActiveDocumentVm.ActivePageVm.Page.CreateSelection(VisSelectionTypes.visSelTypeByMaster,
                        0, VisioApplication.ActiveDocument.Masters["TimeTable"]);
                    if (sel.Count == 0) return;
                }
                // Each import gets its own TimeTableVm, built from the current Project.
                TimeTableVm = new TimeTableVm(Project);
                // Ownership of the Project moves to the document. It is set on ActiveDocumentVm
                // here and this object's Project is cleared a few lines below, so the TimeTableVm
                // reads its Project back from the document.
                ActiveDocumentVm.Project = Project;
                ActiveDocumentVm.SetProjectData();
                ActiveDocumentVm.ActivePageVm.TimeTableVm = TimeTableVm;
                ActiveDocumentVm.ActivePageVm.TimeTableVm.PageVm = ActiveDocumentVm.ActivePageVm;
                ActiveDocumentVm.ActivePageVm.TimeTableVm.InPage = true;
                // The included summary tasks are computed before the dialog opens, and again after
                // it is confirmed, so the dialog's settings are picked up.
                ActiveDocumentVm.ActivePageVm.TimeTableVm.IncludedSummaryTasks = ActiveDocumentVm.Project.GetIncludedSummaryTasks();
                Project = null;
                ActiveDocumentVm.ActivePageVm.TimeTableVm.Project = ActiveDocumentVm.Project;
                ActiveDocumentVm.ActivePageVm.TimeTableVm.Project.Refresh(true);
                // If the import window is open, it is closed and dropped here. OpenImportDialog
                // checks _winImport for null after its dialog returns because of this.
                if (_winImport != null)
                {
                    _winImport.Close();
                    _winImport = null;
                }
                WindowConfigureTimeTable win = new WindowConfigureTimeTable(ActiveDocumentVm.ActivePageVm);
                // Only a confirmed dialog applies the shape settings. On cancel, the TimeTableVm
                // and Project stay attached to the page, but no shape settings are applied.
                if(win.ShowDialog() == true)
                {
                    ActiveDocumentVm.ActivePageVm.TimeTableVm.IncludedSummaryTasks = ActiveDocumentVm.Project.GetIncludedSummaryTasks();
                    TimeTableVm.SetShapeSettings();
                    // A page with fewer than two shapes, such as one holding only the TimeTable
                    // shape, gets the create-diagram window. That window is modeless, so this
                    // method returns while it is still open.
                    if (ActiveDocumentVm.ActivePageVm.Page.Shapes.Count < 2)
                    {
                        WindowCreateDiagram winCr = new WindowCreateDiagram(ActiveDocumentVm.ActivePageVm);
                        winCr.Show();
                    }
                }
            }
            catch (Exception e)
            {
                ExceptionHandler eh = new ExceptionHandler();
                eh.HandleException(e, "ApplicationVm.ExecuteCommandViewTimeTable", true);
            }
        }
        #endregion

        // ================================================
        bool NeedsToOpenImport;
        /// <summary>
        /// Set by RequestOpenImportDialog and RequestOpenConfigureDialog, and cleared by
        /// Application_NoEventsPending once its dialog has run. The dialogs therefore open from
        /// Visio's idle event, not inside the ribbon or event call that asked for them.
        /// </summary>
        bool NeedsToOpenConfigure;
        /// <summary>
        /// Created once by OpenDiagram when the first valid document is opened. IsLicensed reads
        /// its trial fields, and DisplayLicence shows its registration window.
        /// </summary>
        public Licensing Licensing;
        private readonly IDataService _dataService;
        /// <summary>
        /// Keeps the data service and asks it for data through a callback that does nothing with
        /// the item or the error. This constructor sets no VisioApplication and connects no Visio
        /// events.
        /// </summary>
        public ApplicationVm(IDataService dataService)
        {
            _dataService = dataService;
            _dataService.GetData(
                (item, error) =>
                {
                });
        }
        // Visio Exports ==========================
        public ApplicationVm()
        {
            // Takes the Visio application from the add-in's globals, then connects events through
            // Initialize.
            VisioApplication = Globals.ThisAddIn.Application;
            Initialize();
        }
        public ApplicationVm(Microsoft.Office.Interop.Visio.Application application)
        {
            try
            {
                // The application is stored before Initialize runs, because Initialize only
                // connects events when VisioApplication is set.
                VisioApplication = application;
                Initialize();
            }
            catch (Exception e)
            {
                ExceptionHandler eh = new ExceptionHandler();
                eh.HandleException(e, "ApplicationVm", false);
            }
        }
        private void Initialize()
        {
            try
            {
                // With a null application nothing is connected, and any error while connecting is
                // reported without a message box.
                if (VisioApplication != null)
                {
                    VisioEvents_Connect();
                }
            }
            catch (Exception e)
            {
                ExceptionHandler eh = new ExceptionHandler();
                eh.HandleException(e, "ApplicationVm.Initialize", false);
            }
        }
        /// <summary>
        /// True until the first Application_NoEventsPending, which calls CompleteInitialize once
        /// and then clears this flag.
        /// </summary>
        bool NeedsToCompleteInitialize = true;
        /// <summary>
        /// Builds every RelayCommand and runs the first-run sequence. Each can-execute delegate
        /// reads its private field directly, not the public property. The final false argument
        /// tells MvvmLight not to keep the delegate's target alive. Any error is reported without a
        /// message box, and the commands built before it remain set.
        /// </summary>
        private void CompleteInitialize()
        {
            try
            {
                CommandSelectFile = new RelayCommand(
                    ExecuteCommandSelectFile, () => _canExecuteCommandSelectFile, false);
                CommandImportXml = new RelayCommand(
                    ExecuteCommandImportXml, () => _canExecuteCommandImportXml, false);
                CommandImportTasksXml = new RelayCommand(
                    ExecuteCommandImportTasksXml, () => _canExecuteCommandImportTasksXml, false);
                CommandSummarizeTasksXml = new RelayCommand(
                    ExecuteCommandSummarizeTasksXml, () => _canExecuteCommandSummarizeTasksXml, false);
                CommandViewSelectFile = new RelayCommand(
                    ExecuteCommandViewSelectFile, () => _canExecuteCommandViewSelectFile, false);
                CommandViewDetails = new RelayCommand(
                    ExecuteCommandViewDetails, () => _canExecuteCommandViewDetails, false);
                CommandViewTimeline = new RelayCommand(
                    ExecuteCommandViewTimeline, () => _canExecuteCommandViewTimeline, false);
                CommandViewTimeTable = new RelayCommand(
                    ExecuteCommandViewTimeTable, () => _canExecuteCommandViewTimeTable, false);
                CommandOpenBrowser = new RelayCommand(
                    ExecuteCommandOpenBrowser, () => _canExecuteCommandOpenBrowser, false);

                // HasFirstRun mirrors the stored HasRun setting. While it is false, the welcome
                // page and the modal splash window are shown; then HasFirstRun's setter writes
                // true back and saves the settings, so the sequence runs once per settings store.
                HasFirstRun = AldeVio.Properties.Settings.Default.HasRun;
                if (!HasFirstRun)
                {
                    try
                    {
                        // A failure to open the welcome page is ignored, so the splash window
                        // still appears.
                        Process.Start(AldeVio.Properties.Settings.Default.FirstRunUrl);
                    }
                    catch
                    {
                        // nvm
                    }
                    WindowSplash win = new WindowSplash(this);
                    win.ShowDialog();
                    HasFirstRun = true;
                }
            }
            catch (Exception e)
            {
                ExceptionHandler eh = new ExceptionHandler();
                eh.HandleException(e, "ApplicationVm.CompleteInitialize", false);
            }
        }

        // Core class behaviour ===================
        // destructor
        ~ApplicationVm()
        {
            // The finalizer disconnects Visio events when an application is set and empties
            // DocumentVms. It runs on the finalizer thread, at a time chosen by the garbage
            // collector.
            if (VisioApplication != null)
            {
                VisioEvents_Disconnect();
            }
            DocumentVms.Clear();
        }
        // Properties =============================
        // Indicator for spinner
        private bool _isBusy;
        /// <summary>
        /// Drives a busy indicator. OpenDiagram sets it for the length of its work, and the setter
        /// notifies on every set.
        /// </summary>
        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                _isBusy = value;
                RaisePropertyChanged(IsBusyPropertyName);
            }
        }
        public const string IsBusyPropertyName = nameof(ApplicationVm.IsBusy);

        // ActiveDocumentVm property
        private DocumentVm _activeDocumentVm;
        /// <summary>
        /// Reassigned by many actions and event handlers. The setter notifies on every set,
        /// including when the same DocumentVm is assigned again.
        /// </summary>
        public DocumentVm ActiveDocumentVm
        {
            get { return _activeDocumentVm; }
            set
            {
                _activeDocumentVm = value;
                RaisePropertyChanged(ActiveDocumentVmPropertyName);
            }
        }
        public const string ActiveDocumentVmPropertyName = nameof(ApplicationVm.ActiveDocumentVm);

        // Points ActiveDocumentVm at the DocumentVm of Visio's active document, as each action
        // does first, and returns it; null when no document is active.
        public DocumentVm LookUpActiveDocumentVm()
        {
            // Visio's ActiveDocument is null when no document window is active, and the lookup
            // then gives null.
            if (VisioApplication.ActiveDocument == null) return null;
            // Entries are matched by Visio document ID. When no tracked DocumentVm matches,
            // ActiveDocumentVm keeps its earlier value and that value is returned. Several methods
            // below repeat this loop inline.
            foreach (DocumentVm docVm in DocumentVms)
            {
                if (docVm != null && docVm.Document.ID == VisioApplication.ActiveDocument.ID)
                {
                    ActiveDocumentVm = docVm;
                    break;
                }
            }
            return ActiveDocumentVm;
        }

        // DocumentVms property
        private ObservableCollection<DocumentVm> _DocumentVms = new ObservableCollection<DocumentVm>();
        /// <summary>
        /// One DocumentVm per tracked Visio document. AddDocVm adds entries through OpenDiagram and
        /// RemoveDocVm removes them; lookups throughout the class match on Document.ID.
        /// </summary>
        public ObservableCollection<DocumentVm> DocumentVms
        {
            get { return _DocumentVms; }
            set
            {
                if (_DocumentVms == value) return;
                _DocumentVms = value;
                RaisePropertyChanged(DocumentVmsPropertyName);
            }
        }
        public const string DocumentVmsPropertyName = nameof(ApplicationVm.DocumentVms);
        /// <summary>
        /// Read from the settings on each access; when the value is empty, the browser command does
        /// nothing.
        /// </summary>
        public string FirstRunUrl
        {
            get { return AldeVio.Properties.Settings.Default.FirstRunUrl; }
        }
        private bool _HasFirstRun = false;
        /// <summary>
        /// The setter copies the value to the HasRun setting and saves the whole settings store. A
        /// failed save is reported, but the in-memory value keeps the change.
        /// </summary>
        public bool HasFirstRun
        {
            get { return _HasFirstRun; }
            set
            {
                if (_HasFirstRun == value) return;
                _HasFirstRun = value;
                RaisePropertyChanged(HasFirstRunName);
                try
                {
                    AldeVio.Properties.Settings.Default.HasRun = _HasFirstRun;
                    AldeVio.Properties.Settings.Default.Save();
                }
                catch (Exception e)
                {
                    ExceptionHandler eh = new ExceptionHandler();
                    eh.HandleException(e, "ApplicationVm.HasFirstRun", false);
                }
            }
        }
        public const string HasFirstRunName = nameof(ApplicationVm.HasFirstRun);

        private Visibility _IsConnectedInvisibility = Visibility.Collapsed;
        /// <summary>
        /// Starts Collapsed. IsConnectedVisibility starts at Visible, which is the default value of
        /// the Visibility enum.
        /// </summary>
        public Visibility IsConnectedInvisibility
        {
            get => _IsConnectedInvisibility;
            set
            {
                _IsConnectedInvisibility = value;
                RaisePropertyChanged(IsConnectedInvisibilityName);
            }
        }
        public const string IsConnectedInvisibilityName = nameof(ApplicationVm.IsConnectedInvisibility);

        private Visibility _IsConnectedVisibility;
        public Visibility IsConnectedVisibility
        {
            get { return _IsConnectedVisibility; }
            set
            {
                _IsConnectedVisibility = value;
                RaisePropertyChanged(IsConnectedVisibilityName);
            }
        }
        public const string IsConnectedVisibilityName = nameof(ApplicationVm.IsConnectedVisibility);

        private Microsoft.Office.Interop.Visio.Application _visioApplication;
        /// <summary>
        /// Raises no change notification. The constructors set it before events are connected.
        /// </summary>
        public Microsoft.Office.Interop.Visio.Application VisioApplication
        {
            get { return _visioApplication; }
            set
            {
                _visioApplication = value;
            }
        }

        // XmlFilePath property
        private string _xmlFilePath = "";
        /// <summary>
        /// Setting a new path loads the file. An existing file whose root is a Project element in a
        /// Microsoft Project schema namespace gives a new ProjectVm, and the import command is
        /// enabled if its header is read. A file with any other root clears Project and XDoc and
        /// shows a warning. An empty or missing path clears them silently. Load errors are reported
        /// without a message box, and the change notification is raised in every case except
        /// setting the same path again.
        /// </summary>
        public string XmlFilePath
        {
            get { return _xmlFilePath; }
            set
            {
                if (_xmlFilePath == value) return;
                _xmlFilePath = value;
                // Read the xml file and populate the project
                try
                {
                    if (_xmlFilePath.Length > 0 && File.Exists(_xmlFilePath))
                    {
                        // Open the file to translate into a XML Document
                        XDoc = XDocument.Load(_xmlFilePath);
                        // check if the file read is valid
                        if (XDoc.Root.Name.LocalName.Equals("Project") &&
                        XDoc.Root.GetDefaultNamespace().NamespaceName.StartsWith("http://schemas.microsoft.com/project"))
                        {
                            // A new ProjectVm replaces any earlier one. The details stage stays
                            // off until the import command runs.
                            Project = new ProjectVm(this);
                            StageDetailsEnabled = false;
                            // use the data read above to populate the project
                            if (Project != null && XDoc != null)
                            {
                                // Only the project header is read here; the tasks come later from
                                // ExecuteCommandImportXml.
                                CanExecuteCommandImportXml = Project.AddProjectFromMSXml(XDoc.Root);
                            }
                        }
                        else
                        {
                            Project = null;
                            XDoc = null;
                            CanExecuteCommandImportXml = false;
                            StageDetailsEnabled = false;
                            MessageBox.Show("The file is not in the correct format.", "TimeTable", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        }
                    }
                    else
                    {
                        // An empty or missing path also disables the import command, so a stale
                        // file can't be imported.
                        Project = null;
                        XDoc = null;
                        CanExecuteCommandImportXml = false;
                    }
                }
                catch (Exception e)
                {
                    ExceptionHandler eh = new ExceptionHandler();
                    eh.HandleException(e, "ApplicationVm.XmlFilePath", false);
                }
                RaisePropertyChanged(XmlFilePathPropertyName);
            }
        }
        public const string XmlFilePathPropertyName = nameof(ApplicationVm.XmlFilePath);

        // StageSelectEnabled
        private bool _StageSelectEnabled = true;
        /// <summary>
        /// Starts true, so the wizard opens on the selection stage.
        /// </summary>
        public bool StageSelectEnabled
        {
            get { return _StageSelectEnabled; }
            set
            {
                if (_StageSelectEnabled == value) return;
                _StageSelectEnabled = value;
                RaisePropertyChanged(StageSelectEnabledPropertyName);
            }
        }
        public const string StageSelectEnabledPropertyName = nameof(ApplicationVm.StageSelectEnabled);

        // StageSelectSelected property
        private bool _StageSelectSelected = true;
        public bool StageSelectSelected
        {
            get { return _StageSelectSelected; }
            set
            {
                if (_StageSelectSelected == value) return;
                _StageSelectSelected = value;
                RaisePropertyChanged(StageSelectSelectedPropertyName);
                // Selecting the selection stage (Back, a new import) disables the details stage;
                // leaving it for the details stage keeps that stage enabled.
                if (value) StageDetailsEnabled = false;
            }
        }
        public const string StageSelectSelectedPropertyName = nameof(ApplicationVm.StageSelectSelected);

        // StageDetailsEnabled
        private bool _StageDetailsEnabled;
        /// <summary>
        /// The import commands turn it on. StageSelectSelected, XmlFilePath and failed imports turn
        /// it off.
        /// </summary>
        public bool StageDetailsEnabled
        {
            get { return _StageDetailsEnabled; }
            set
            {
                if (_StageDetailsEnabled == value) return;
                _StageDetailsEnabled = value;
                RaisePropertyChanged(StageDetailsEnabledPropertyName);
            }
        }
        public const string StageDetailsEnabledPropertyName = nameof(ApplicationVm.StageDetailsEnabled);

        // StageDetailsSelected property
        private bool _StageDetailsSelected;
        public bool StageDetailsSelected
        {
            get { return _StageDetailsSelected; }
            set
            {
                if (_StageDetailsSelected == value) return;
                _StageDetailsSelected = value;
                RaisePropertyChanged(StageDetailsSelectedPropertyName);
            }
        }
        public const string StageDetailsSelectedPropertyName = nameof(ApplicationVm.StageDetailsSelected);

        // XDoc property
        private XDocument _xDoc;
        /// <summary>
        /// Holds the loaded XML. ExecuteCommandImportXml reads its root again when it imports.
        /// </summary>
        public XDocument XDoc
        {
            get { return _xDoc; }
            set
            {
                if (_xDoc == value) return;
                _xDoc = value;
                RaisePropertyChanged(XDocPropertyName);
            }
        }
        public const string XDocPropertyName = nameof(ApplicationVm.XDoc);

        // Project property
        private ProjectVm _Project;
        /// <summary>
        /// Holds the project under import. It is cleared when ExecuteCommandViewTimeTable hands it
        /// to a document and when OpenImportDialog starts a new import.
        /// </summary>
        public ProjectVm Project
        {
            get { return _Project; }
            set
            {
                if (_Project == value) return;
                _Project = value;
                RaisePropertyChanged(ProjectPropertyName);
            }
        }
        public const string ProjectPropertyName = nameof(ApplicationVm.Project);

        // XTasks property
        private XElement _xTasks;
        /// <summary>
        /// The task element that AddTasksFromMSXml reads. The setter also enables the task import
        /// command exactly when it holds an element.
        /// </summary>
        public XElement XTasks
        {
            get { return _xTasks; }
            set
            {
                if (_xTasks == value) return;
                _xTasks = value;
                RaisePropertyChanged(XTasksPropertyName);
                if (_xTasks != null)
                {
                    CanExecuteCommandImportTasksXml = true;
                }
                else
                {
                    CanExecuteCommandImportTasksXml = false;
                }
            }
        }
        public const string XTasksPropertyName = nameof(ApplicationVm.XTasks);

        /// <summary>
        /// Pages waiting to be fitted and zoomed to their timetable. AddPageToQueue adds each page
        /// once, and Application_NoEventsPending empties the queue.
        /// </summary>
        public Queue<PageVm> PagesToResize = new Queue<PageVm>();

        // TimeTableVm property
        private TimeTableVm _TimeTableVm;
        /// <summary>
        /// The TimeTableVm built by the last ExecuteCommandViewTimeTable. It stays referenced here
        /// after being attached to the page.
        /// </summary>
        public TimeTableVm TimeTableVm
        {
            get { return _TimeTableVm; }
            set
            {
                if (_TimeTableVm == value) return;
                _TimeTableVm = value;
                RaisePropertyChanged(TimeTableVmPropertyName);
            }
        }
        public const string TimeTableVmPropertyName = nameof(ApplicationVm.TimeTableVm);

        // WindowImport
        private WindowImport _winImport;

        /// <summary>
        /// True only when a Licensing object exists, its TrialName is non-empty and its TrialLeft
        /// is an empty string; a null field gives false.
        /// </summary>
        public bool IsLicensed
        {
            get
            {
                return Licensing != null &&
                    Licensing.TrialName != null &&
                    Licensing.TrialLeft != null &&
                    Licensing.TrialName.Length > 0 &&
                    Licensing.TrialLeft.Length == 0;
            }
            // The private setter stores nothing. It only raises the notification and asks the
            // ribbon to re-query the two licence-dependent controls.
            private set
            {
                RaisePropertyChanged(IsLicensedName);
                try
                {
                    ThisAddIn.e_ribbon.InvalidateControl("checkBoxTTHighlightCritical");
                    ThisAddIn.e_ribbon.InvalidateControl("editBoxTTSlackThreshold");
                }
                catch (Exception e)
                {
                    ExceptionHandler eh = new ExceptionHandler();
                    eh.HandleException(e, "ApplicationVm.IsLicensed", false);
                }
            }
        }
        public const string IsLicensedName = nameof(ApplicationVm.IsLicensed);

        /// <summary>
        /// Makes bindings read IsLicensed again after the Licensing state has changed.
        /// </summary>
        public void RefreshLicense()
        {
            RaisePropertyChanged(IsLicensedName);
        }

        /// <summary>
        /// Queues the tracked PageVm for the given page, not the instance passed in, and only when
        /// both its document and its page are tracked. A page already in the queue, matched by page
        /// ID, is not added twice.
        /// </summary>
        public void AddPageToQueue(PageVm pagVm)
        {
            Microsoft.Office.Interop.Visio.Document doc = pagVm.DocumentVm.Document;
            if (DocumentVms.Any(d => d.Document.ID == doc.ID))
            {
                DocumentVm docvm = DocumentVms.First(d => d.Document.ID == doc.ID);
                if (docvm.PageVms.Any(p => p.Page.ID == pagVm.Page.ID))
                {
                    if (!PagesToResize.Any(o => o.Page.ID == pagVm.Page.ID))
                        PagesToResize.Enqueue(docvm.PageVms.First(p => p.Page.ID == pagVm.Page.ID));
                }
            }
        }
        /// <summary>
        /// Compares layer names without regard to case, so "Tasks" matches "TASKS". An empty name,
        /// or any error while reading the layers, gives false.
        /// </summary>
        public bool LayerExists(Microsoft.Office.Interop.Visio.Page pag, string lyrName)
        {
            try
            {
                if (lyrName.Length == 0) return false;
                foreach (Microsoft.Office.Interop.Visio.Layer lyr in pag.Layers)
                {
                    if (lyr.Name.ToUpper().Equals(lyrName.ToUpper()))
                    {
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                ExceptionHandler eh = new ExceptionHandler();
                eh.HandleException(e, "ApplicationVm.LayerExists", false);
            }
            return false;
        }
        /// <summary>
        /// Returns the first layer whose local or universal name matches without regard to case. A
        /// null page, an empty name or no match gives null, and errors are not caught here.
        /// </summary>
        public Microsoft.Office.Interop.Visio.Layer GetLayer(Microsoft.Office.Interop.Visio.Page pag, string layerName)
        {
            if (pag == null) return null;
            // open the layer if already exists
            if (layerName.Length == 0) return null;
            foreach (Microsoft.Office.Interop.Visio.Layer layer in pag.Layers)
            {
                if (layer.Name.ToUpper().Equals(layerName.ToUpper()) ||
                    layer.NameU.ToUpper().Equals(layerName.ToUpper()))
                {
                    return layer;
                }
            }
            return null;
        }

        // Check if a doc shape contains the correct addin cells
        public bool IsValidDoc(Microsoft.Office.Interop.Visio.Document document)
        {
            // Any error during the check is reported with a message and counts as not valid.
            try
            {
                if (document == null) return false;
                // A document counts as valid only if its document sheet holds the User.AldeVio
                // cell.
                if (document.DocumentSheet.get_CellExistsU("User.AldeVio", (short)VisExistsFlags.visExistsAnywhere) == 0) return false;
                return true;
            }
            catch (Exception e)
            {
                ExceptionHandler eh = new ExceptionHandler();
                eh.HandleException(e, "ApplicationVm.IsValidDoc", true);
            }
            return false;
        }

        /// <summary>
        /// Replaces the active window's selection with every shape on the first layer of the active
        /// page whose name matches without regard to case. Nothing happens for a document without
        /// the add-in cell or when no layer matches.
        /// </summary>
        public void SelectByLayer(string layerName)
        {
            if (VisioApplication.ActivePage == null) return;
            try
            {
                if (IsValidDoc(VisioApplication.ActiveDocument))
                {
                    foreach (Microsoft.Office.Interop.Visio.Layer lyr in VisioApplication.ActivePage.Layers)
                    {
                        if (lyr.Name.ToLower().Equals(layerName.ToLower()))
                        {
                            VisioApplication.ActiveWindow.Selection = VisioApplication.ActivePage.CreateSelection(Microsoft.Office.Interop.Visio.VisSelectionTypes.visSelTypeByLayer, 0, lyr);
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ExceptionHandler eh = new ExceptionHandler();
                eh.HandleException(e, "ApplicationVm.SelectByLayer", true);
            }
        }

        /// <summary>
        /// Notifies IsLicensed before and after the registration window, so bindings match the
        /// state at both points, then has the ribbon re-query the licence-dependent controls. A
        /// missing native library shows up as DllNotFoundException and is reported like any other
        /// error.
        /// </summary>
        public void DisplayLicence()
        {
            try
            {
                RaisePropertyChanged(IsLicensedName);
                if (Licensing != null)
                {
                    Licensing.DisplayRegistration();
                }
                RaisePropertyChanged(IsLicensedName);
                try
                {
                    ThisAddIn.e_ribbon.InvalidateControl("checkBoxTTHighlightCritical");
                    ThisAddIn.e_ribbon.InvalidateControl("editBoxTTSlackThreshold");
                }
                catch (Exception e)
                {
                    ExceptionHandler eh = new ExceptionHandler();
                    eh.HandleException(e, "ApplicationVm.DisplayLicence", false);
                }
            }
            catch (DllNotFoundException e)
            {
                ExceptionHandler eh = new ExceptionHandler();
                eh.HandleException(e, "ApplicationVm.DisplayLicence", true);
            }
            catch (Exception e)
            {
                ExceptionHandler eh = new ExceptionHandler();
                eh.HandleException(e, "ApplicationVm.DisplayLicence", true);
            }
        }

        /// <summary>
        /// Shows the about window modally with this view model passed in.
        /// </summary>
        public void OpenAbout()
        {
            try
            {
                WindowAbout win = new WindowAbout(this);
                win.ShowDialog();
            }
            catch (Exception e)
            {
                ExceptionHandler eh = new ExceptionHandler();
                eh.HandleException(e, "ApplicationVm.OpenAbout", false);
            }
        }

        /// <summary>
        /// Set the NeedsToOpenConfigure to true, This will trigger a call next possible call to NoEventsPending
        /// </summary>
        public void RequestOpenConfigureDialog()
        {
            // Only sets the flag; Application_NoEventsPending opens the dialog on the next idle
            // event and then clears it.
            NeedsToOpenConfigure = true;
        }

        /// <summary>
        /// Looks up the active document's DocumentVm the same way as LookUpActiveDocumentVm, then
        /// opens its timetable configure dialog.
        /// </summary>
        public void OpenConfigureDialog()
        {
            try
            {
                if (VisioApplication.ActiveDocument == null) return;
                foreach (DocumentVm docVm in DocumentVms)
                {
                    if (docVm != null && docVm.Document.ID == VisioApplication.ActiveDocument.ID)
                    {
                        ActiveDocumentVm = docVm;
                        break;
                    }
                }
                if (ActiveDocumentVm == null) return;
                ActiveDocumentVm.OpenTTConfigure();
            }
            catch (Exception e)
            {
                ExceptionHandler eh = new ExceptionHandler();
                eh.HandleException(e, "ApplicationVm.OpenConfigureDialog", true);
            }
        }

        /// <summary>
        /// Same inline lookup, then opens that document's legend dialog.
        /// </summary>
        public void OpenLegendDialog()
        {
            try
            {
                if (VisioApplication.ActiveDocument == null) return;
                foreach (DocumentVm docVm in DocumentVms)
                {
                    if (docVm != null && docVm.Document.ID == VisioApplication.ActiveDocument.ID)
                    {
                        ActiveDocumentVm = docVm;
                        break;
                    }
                }
                if (ActiveDocumentVm == null) return;
                ActiveDocumentVm.OpenLegend();
            }
            catch (Exception e)
            {
                ExceptionHandler eh = new ExceptionHandler();
                eh.HandleException(e, "ApplicationVm.OpenLegendDialog", true);
            }
        }

        /// <summary>
        /// Returns the active page's legend after the same lookup. Having no active document, or
        /// any error, gives null.
        /// </summary>
        public LegendVm GetLegend()
        {
            try
            {
                if (VisioApplication.ActiveDocument == null) return null;
                foreach (DocumentVm docVm in DocumentVms)
                {
                    if (docVm != null && docVm.Document.ID == VisioApplication.ActiveDocument.ID)
                    {
                        ActiveDocumentVm = docVm;
                        break;
                    }
                }
                if (ActiveDocumentVm == null) return null;
                return ActiveDocumentVm.ActivePageVm.GetLegend();
            }
            catch (Exception e)
            {
                ExceptionHandler eh = new ExceptionHandler();
                eh.HandleException(e, "ApplicationVm.GetLegend", true);
            }
            return null;
        }

        /// <summary>
        /// Every selected shape with a Prop row named after the legend's Property gets that value
        /// forced to the item as a quoted string. For example, item "Done" with Property "Status"
        /// writes ="Done" into Prop.Status. Shapes without that row are left alone, and
        /// ActiveDocumentVm is used as last set, without a lookup.
        /// </summary>
        public void ApplyLegend(string legendItem)
        {
            try
            {
                if (ActiveDocumentVm == null) return;
                foreach (Microsoft.Office.Interop.Visio.Shape shp in VisioApplication.ActiveWindow.Selection)
                {
                    if (shp.get_CellExistsU("Prop." + ActiveDocumentVm.ActivePageVm.LegendVm.Property, (short)VisExistsFlags.visExistsAnywhere) != 0)
                        shp.get_CellsU("Prop." + ActiveDocumentVm.ActivePageVm.LegendVm.Property).FormulaForceU = "=\"" + legendItem + "\"";
                }
            }
            catch (Exception e)
            {
                ExceptionHandler eh = new ExceptionHandler();
                eh.HandleException(e, "ApplicationVm.ApplyLegend", true);
            }
        }

        /// <summary>
        /// Swaps the begin and end points of each selected one-dimensional shape; two-dimensional
        /// shapes are skipped.
        /// </summary>
        public void ReverseEnds()
        {
            try
            {
                if (ActiveDocumentVm == null) return;
                foreach (Microsoft.Office.Interop.Visio.Shape shp in VisioApplication.ActiveWindow.Selection)
                {
                    if (shp.OneD != 0)
                        shp.SwapEnds();
                }
            }
            catch (Exception e)
            {
                ExceptionHandler eh = new ExceptionHandler();
                eh.HandleException(e, "ApplicationVm.ReverseEnds", true);
            }
        }

        public void NewTask()
        {
            try
            {
                if (VisioApplication.ActiveDocument == null) return;
                foreach (DocumentVm docVm in DocumentVms)
                {
                    if (docVm != null && docVm.Document.ID == VisioApplication.ActiveDocument.ID)
                    {
                        ActiveDocumentVm = docVm;
                        break;
                    }
                }
                if (ActiveDocumentVm == null) return;
                foreach (Microsoft.Office.Interop.Visio.Shape shp in VisioApplication.ActiveWindow.Selection)
                {
                    if (shp.OneD != 0) ;
                }
            }
            catch (Exception e)
            {
                ExceptionHandler eh = new ExceptionHandler();
                eh.HandleException(e, "ApplicationVm.NewTask", true);
            }
        }

        public void NewMilestone()
        {
            try
            {
                if (VisioApplication.ActiveDocument == null) return;
                foreach (DocumentVm docVm in DocumentVms)
                {
                    if (docVm != null && docVm.Document.ID == VisioApplication.ActiveDocument.ID)
                    {
                        ActiveDocumentVm = docVm;
                        break;
                    }
                }
                if (ActiveDocumentVm == null) return;
                foreach (Microsoft.Office.Interop.Visio.Shape shp in VisioApplication.ActiveWindow.Selection)
                {
                    if (shp.OneD != 0) ;
                }
            }
            catch (Exception e)
            {
                ExceptionHandler eh = new ExceptionHandler();
                eh.HandleException(e, "ApplicationVm.NewMilestone", true);
            }
        }

        /// <summary>
        /// Links the selected Activity shapes into a chain. Only two-dimensional shapes with the
        /// Activity category are copied, in selection order, into a fresh selection that skips
        /// superselection, and LinkShapes then joins each shape to the next.
        /// </summary>
        public void NewLink()
        {
            try
            {
                if (VisioApplication.ActiveDocument == null) return;
                foreach (DocumentVm docVm in DocumentVms)
                {
                    if (docVm != null && docVm.Document.ID == VisioApplication.ActiveDocument.ID)
                    {
                        ActiveDocumentVm = docVm;
                        break;
                    }
                }
                if (ActiveDocumentVm == null) return;
                List<int> ids = new List<int>();
                Microsoft.Office.Interop.Visio.Selection newSel =
                    VisioApplication.
                    ActivePage.
                    CreateSelection(
                    Microsoft.Office.Interop.Visio.VisSelectionTypes.visSelTypeEmpty,
                    Microsoft.Office.Interop.Visio.VisSelectMode.visSelModeSkipSuper);
                foreach (Microsoft.Office.Interop.Visio.Shape shp in VisioApplication.ActiveWindow.Selection)
                {
                    if (shp.OneD == 0 && shp.HasCategory("Activity"))
                    {
                        ids.Add(shp.ID);
                        newSel.Select(shp, (short)Microsoft.Office.Interop.Visio.VisSelectArgs.visSelect);
                    }
                }
                LinkShapes(newSel);
            }
            catch (Exception e)
            {
                ExceptionHandler eh = new ExceptionHandler();
                eh.HandleException(e, "ApplicationVm.NewLink", true);
            }
        }

        /// <summary>
        /// Maps the row names of the master's custom property section to their row indexes.
        /// </summary>
        /// <param name="master"></param>
        public Dictionary<string, short> GetMasterPropDictionary(Microsoft.Office.Interop.Visio.Master master)
        {
            // Maps each row name of the master's custom property section to its row index, reading
            // the master's first shape; Visio collections count from 1. For example, rows UID and
            // OutlineNumber at 0 and 1 give UID→0 and OutlineNumber→1. A failure stops the loop,
            // and the rows gathered so far are returned.
            Dictionary<string, short> dictPropNames = new Dictionary<string, short>();
            short secProp = (short)Microsoft.Office.Interop.Visio.VisSectionIndices.visSectionProp;
            try
            {
                for (short i = 0; i < master.Shapes[1].get_RowCount(secProp); i++)
                {
                    dictPropNames.Add(master.Shapes[1].get_CellsSRC(secProp, i, (short)Microsoft.Office.Interop.Visio.VisCellIndices.visCustPropsLabel).RowName, i);
                }
            }
            catch (Exception e)
            {
                ExceptionHandler eh = new ExceptionHandler();
                eh.HandleException(e, "ApplicationVm.GetMasterPropDictionary", false);
            }
            return dictPropNames;
        }

        /// <summary>
        /// Drops a link line between each consecutive pair of the selected shapes and links them
        /// </summary>
        /// <param name="sel"></param>
        public void LinkShapes(Microsoft.Office.Interop.Visio.Selection sel)
        {
            // Fewer than two shapes make no link, and this check runs outside the error handler.
            if (sel.Count < 2) return;
            try
            {
                Microsoft.Office.Interop.Visio.Page page = sel.ContainingPage;
                // Both masters must be in the page's document. Their property row indexes are
                // looked up once here and reused for every link.
                Microsoft.Office.Interop.Visio.Master linkMaster = page.Document.Masters["Link Line"];
                Dictionary<string, short> dictLinkPropNames = GetMasterPropDictionary(linkMaster);
                Microsoft.Office.Interop.Visio.Master shapesMaster = page.Document.Masters["Activity"];
                Dictionary<string, short> dictShapePropNames = GetMasterPropDictionary(shapesMaster);

                short secProp = (short)Microsoft.Office.Interop.Visio.VisSectionIndices.visSectionProp;


                // A chain of n shapes needs n-1 links. For 4 selected activities, linkCount is 3,
                // so there are 3 masters in linkMasters and 6 doubles in coords.
                int linkCount = sel.Count - 1;
                // A chain of n shapes needs n−1 links. For 4 selected activities, linkCount is 3,
                // giving 3 masters in linkMasters and 6 doubles in coords.
                var linkMasters = Array.CreateInstance(typeof(object), linkCount);
                var coords = Array.CreateInstance(typeof(double), 2 * linkCount);
                int j = 0;
                // Each of the first linkCount shapes supplies the x and y for the link that starts
                // at it. If reading a shape fails, j does not advance, and the next shape fills
                // that slot.
                foreach (Microsoft.Office.Interop.Visio.Shape shp in sel)
                {
                    try
                    {
                        linkMasters.SetValue(linkMaster, j);
                        Double x = shp.get_CellsSRC(1, 1, 0).ResultIU;
                        Double y = shp.get_CellsSRC(1, 1, 1).ResultIU;
                        coords.SetValue(x, 2 * j);
                        coords.SetValue(y, 2 * j + 1);
                        j++;
                        // The last shape in the selection gets no link of its own, so only the
                        // first linkCount shapes supply drop positions.
                        if (j == linkCount) break;
                    }
                    catch (Exception e)
                    {
                        ExceptionHandler eh = new ExceptionHandler();
                        eh.HandleException(e, "ApplicationVm.LinkShapes(1)", true);
                    }
                }
                // Returns an array with the ID's of the link shapes
                System.Array ids;
                // DropManyU drops every link in one call and returns their shape IDs in drop
                // order, so ids[k] is the link from shape k to shape k+1.
                page.DropManyU(ref linkMasters, ref coords, out ids);
                // Each link needs 13 formula entries: seven property cells and six connection and
                // trigger cells written by UpdateLink. For 3 links, SID_SRCStream holds 4 × 3 × 13
                // = 156 shorts and formulas holds 39 entries.
                short rowCount = 13;
                var valueColumn = (short)Microsoft.Office.Interop.Visio.VisCellIndices.visCustPropsValue;
                var SID_SRCStream = Array.CreateInstance(typeof(short), 4 * linkCount * rowCount);
                var formulas = Array.CreateInstance(typeof(object), linkCount * rowCount);
                j = 0;

                // Prime the loop
                Microsoft.Office.Interop.Visio.Shape previousShp = null;
                // The second pass walks the same shapes. From j = 1 on, link ids[j-1] joins the
                // previous shape to the current one, with a fixed right-to-left type and zero lag;
                // each end's OutlineNumber and UID come from the Activity master's property rows.
                // A failure for one link is reported, and its 13 slots keep their default values.
                foreach (Microsoft.Office.Interop.Visio.Shape shp in sel)
                {
                    if (j > 0)
                    {
                        try
                        {
                            var id = (short)Convert.ToInt32(ids.GetValue(j-1));
                            PredecessorLink lnk = new PredecessorLink
                            {
                                Type = (int)PredecessorLink.Part.RIGHT_TO_LEFT,
                                LinkLag = 0,
                                Predecessor = new TaskVm
                                {
                                    OutlineNumber = previousShp.get_CellsSRC(secProp, dictShapePropNames["OutlineNumber"], valueColumn).ResultStr[""],
                                    UID = Convert.ToInt32(previousShp.get_CellsSRC(secProp, dictShapePropNames["UID"], valueColumn).ResultIU)
                                },
                                Successor = new TaskVm
                                {
                                    OutlineNumber = shp.get_CellsSRC(secProp, dictShapePropNames["OutlineNumber"], valueColumn).ResultStr[""],
                                    UID = Convert.ToInt32(shp.get_CellsSRC(secProp, dictShapePropNames["UID"], valueColumn).ResultIU)
                                }
                            };
                            UpdateLink(page, id, lnk, j-1, rowCount, SID_SRCStream, dictLinkPropNames, formulas);
                        }
                        catch (Exception e)
                        {
                            ExceptionHandler eh = new ExceptionHandler();
                            eh.HandleException(e, "ApplicationVm.LinkShapes(1)", true);
                        }
                    }
                    // The current shape becomes the predecessor of the next link.
                    previousShp = shp;
                    // This stops after the shape at index linkCount, which is the last one that can
                    // be a successor.
                    if (j == linkCount) break;
                    j++;
                }
                // All formulas are written in one batch. visSetBlastGuards lets the writes replace
                // guarded cells, and visSetUniversalSyntax has the formulas read in universal
                // syntax.
                page.SetFormulas(ref SID_SRCStream, ref formulas,
                    (short)(Microsoft.Office.Interop.Visio.VisGetSetArgs.visSetBlastGuards | Microsoft.Office.Interop.Visio.VisGetSetArgs.visSetUniversalSyntax));
            }
            catch (Exception e)
            {
                ExceptionHandler eh = new ExceptionHandler();
                eh.HandleException(e, "ApplicationVm.LinkShapes", true);
            }
            // End of sub
        }

        // Update a sel's connection point array
        public void UpdateLink(
            Microsoft.Office.Interop.Visio.Page page,
            short linkShapeId,
            PredecessorLink predecessorLink,
            int shapeIndex,
            int rowCount,
            Array SID_SRCStream,
            Dictionary<string, short> dictLinkPropNames,
            Array formulas)
        {
            // Update the Link Name
            page.Shapes.get_ItemFromID(linkShapeId).Name = $"LINK_{predecessorLink.Predecessor.UID}->{predecessorLink.Successor.UID}";
            // Fills this link's 13 slots in the batch arrays; besides the shape name set above,
            // nothing goes to Visio here, because LinkShapes sends the batch. Missing shape names
            // become empty strings in the cell references built below.
            string fromShapeName = predecessorLink.Predecessor.ShapeName ?? "";
            string toShapeName = predecessorLink.Successor.ShapeName ?? "";
            
            short secProp = (short)Microsoft.Office.Interop.Visio.VisSectionIndices.visSectionProp;
            short valueColumn = (short)Microsoft.Office.Interop.Visio.VisCellIndices.visCustPropsValue;
            try
            {
                // Link tasks to shape
                short offset = (short)(shapeIndex * rowCount);
                // The slots start at shapeIndex × rowCount, so link 2 with 13 rows uses slots 26
                // to 38; offset++ passes the current slot and moves to the next. Row indexes come
                // from the link master's row names, and First throws when a name is missing, which
                // stops this link's entries at that point.
                FillSetFormulaArrays(SID_SRCStream, linkShapeId, offset ++,
                    secProp,
                    dictLinkPropNames.First(pn=>pn.Key.Equals("PredecessorUID")).Value,
                    valueColumn, formulas, $"GUARD(\"{predecessorLink.Predecessor.UID}\")");
                // LinkType is written as an INDEX of the numeric type into the row's Format list,
                // so the cell holds the list entry at that position.
                FillSetFormulaArrays(SID_SRCStream, linkShapeId, offset ++, 
                    secProp,
                    dictLinkPropNames.First(pn => pn.Key.Equals("LinkType")).Value,
                    valueColumn, formulas, $"GUARD(INDEX({predecessorLink.Type},Prop.LinkType.Format))");
                FillSetFormulaArrays(SID_SRCStream, linkShapeId, offset ++, 
                    secProp, 
                    dictLinkPropNames.First(pn => pn.Key.Equals("LinkLag")).Value,
                    valueColumn, formulas, $"GUARD({predecessorLink.LinkLag})");
                FillSetFormulaArrays(SID_SRCStream, linkShapeId, offset ++,
                    secProp,
                    dictLinkPropNames.First(pn => pn.Key.Equals("SucessorUID")).Value,
                    valueColumn, formulas, $"GUARD(\"{predecessorLink.Successor.UID}\")");
                FillSetFormulaArrays(SID_SRCStream, linkShapeId, offset ++,
                    secProp,
                    dictLinkPropNames.First(pn => pn.Key.Equals("Predecessor")).Value,
                    valueColumn, formulas, $"GUARD(\"{predecessorLink.Predecessor.ShapeName}\")");
                FillSetFormulaArrays(SID_SRCStream, linkShapeId, offset ++,
                    secProp,
                    dictLinkPropNames.First(pn => pn.Key.Equals("Sucessor")).Value,
                    valueColumn, formulas, $"GUARD(\"{predecessorLink.Successor.ShapeName}\")");
                FillSetFormulaArrays(SID_SRCStream, linkShapeId, offset ++,
                    secProp,
                    dictLinkPropNames.First(pn => pn.Key.Equals("Link")).Value,
                    valueColumn, formulas, $"GUARD(\"{predecessorLink.Predecessor.UID}->{predecessorLink.Successor.UID}\")");

                // Link to shapes
                string fromPoint = "";
                string toPoint = "";
                // The link type picks named connection points on both shapes. For example,
                // RIGHT_TO_LEFT joins the predecessor's RT point to the successor's LT point, and
                // any other type leaves both names empty.
                switch ((PredecessorLink.Part)predecessorLink.Type)
                {
                    case PredecessorLink.Part.RIGHT_TO_RIGHT:
                        fromPoint = "Connections.RT";
                        toPoint = "Connections.RB";
                        break;
                    case PredecessorLink.Part.RIGHT_TO_LEFT:
                        fromPoint = "Connections.RT";
                        toPoint = "Connections.LT";
                        break;
                    case PredecessorLink.Part.LEFT_TO_RIGHT:
                        fromPoint = "Connections.LB";
                        toPoint = "Connections.RB";
                        break;
                    case PredecessorLink.Part.LEFT_TO_LEFT:
                        fromPoint = "Connections.LB";
                        toPoint = "Connections.LT";
                        break;
                    default:
                        break;
                }
                // The next four entries point cells of the link at the connection points through
                // PAR(PNT(...)) references: the first two at the predecessor's point and the last
                // two at the successor's.
                FillSetFormulaArrays(SID_SRCStream, linkShapeId,offset ++, 
                    1, 4, 0, formulas, $"PAR(PNT({fromShapeName}!{fromPoint}.X,{fromShapeName}!{fromPoint}.Y))");
                FillSetFormulaArrays(SID_SRCStream, linkShapeId, offset ++, 
                    1, 4, 1, formulas, $"PAR(PNT({fromShapeName}!{fromPoint}.X,{fromShapeName}!{fromPoint}.Y))");
                FillSetFormulaArrays(SID_SRCStream, linkShapeId, offset ++, 
                    1, 4, 2 ,formulas, $"PAR(PNT({toShapeName}!{toPoint}.X,{toShapeName}!{toPoint}.Y))");
                FillSetFormulaArrays(SID_SRCStream, linkShapeId, offset ++,
                    1, 4, 3, formulas, $"PAR(PNT({toShapeName}!{toPoint}.X,{toShapeName}!{toPoint}.Y))");
                // The two _XFTRIGGER formulas refer to each shape's EventXFMod cell, so the link
                // recalculates whenever either shape is moved or resized.
                FillSetFormulaArrays(SID_SRCStream, linkShapeId, offset ++,
                    1, 17, 11, formulas, $"_XFTRIGGER({fromShapeName}!EventXFMod)");
                FillSetFormulaArrays(SID_SRCStream, linkShapeId, offset ++,
                    1, 17, 12, formulas, $"_XFTRIGGER({toShapeName}!EventXFMod)");
            }
            catch (Exception e)
            {
                ExceptionHandler eh = new ExceptionHandler();
                eh.HandleException(e, "ApplicationVm.UpdateLink", false);
            }
        }

        /// <summary>
        /// Writes one batch entry. The cell address takes four consecutive shorts in SID_SRCStream
        /// (shape ID, section, row, column), and the formula goes to the same index in formulas, so
        /// index 5 fills shorts 20 to 23 and formula 5. An index past the end of either array
        /// throws, which is reported.
        /// </summary>
        public void FillSetFormulaArrays(Array SID_SRCStream, short shapeID, int index, short section, short row, short column, Array formulas, string formula)
        {
            try
            {
                SID_SRCStream.SetValue(shapeID, 4 * index);
                SID_SRCStream.SetValue(section, 4 * index + 1);
                SID_SRCStream.SetValue(row, 4 * index + 2);
                SID_SRCStream.SetValue(column, 4 * index + 3);
                formulas.SetValue(formula, index);
            }
            catch (Exception e)
            {
                ExceptionHandler eh = new ExceptionHandler();
                eh.HandleException(e, "ApplicationVm.FillSetFormulaArrays", false);
            }
        }

        /// <summary>
        /// Runs a built-in Visio command through DoCmd, by its numeric ID. It needs
        /// ActiveDocumentVm to have been set earlier.
        /// </summary>
        public void ReshapeText()
        {
            try
            {
                if (ActiveDocumentVm == null) return;
                foreach (Microsoft.Office.Interop.Visio.Shape shp in VisioApplication.ActiveWindow.Selection)
                {
                }
                VisioApplication.DoCmd(1451);
            }
            catch (Exception e)
            {
                ExceptionHandler eh = new ExceptionHandler();
                eh.HandleException(e, "ApplicationVm.ReshapeText", true);
            }
        }

        /// <summary>
        /// Toggles one cell of each selected shape: a non-zero value is forced to 0 deg and a zero
        /// value to 90 deg, so repeated calls alternate. Forcing the formula also replaces a
        /// guarded one.
        /// </summary>
        public void RotateText()
        {
            try
            {
                if (ActiveDocumentVm == null) return;
                foreach (Microsoft.Office.Interop.Visio.Shape shp in VisioApplication.ActiveWindow.Selection)
                {
                    if (shp.get_CellsSRC(1, 12, 6).ResultIU != 0)
                    {
                        shp.get_CellsSRC(1, 12, 6).FormulaForceU = "0 deg";
                    }
                    else
                    {
                        shp.get_CellsSRC(1, 12, 6).FormulaForceU = "90 deg";

                    }
                }
            }
            catch (Exception e)
            {
                ExceptionHandler eh = new ExceptionHandler();
                eh.HandleException(e, "ApplicationVm.RotateText", true);
            }
        }

        /// <summary>
        /// The same toggle on another cell of each selected shape, switching between 1 and 0.
        /// </summary>
        public void ChangeCase()
        {
            try
            {
                if (ActiveDocumentVm == null) return;
                foreach (Microsoft.Office.Interop.Visio.Shape shp in VisioApplication.ActiveWindow.Selection)
                {
                    if (shp.get_CellsSRC(3, 0, 3).ResultIU != 0)
                    {
                        shp.get_CellsSRC(3, 0, 3).FormulaForceU = "0";
                    }
                    else
                    {
                        shp.get_CellsSRC(3, 0, 3).FormulaForceU = "1";
                    }
                }
            }
            catch (Exception e)
            {
                ExceptionHandler eh = new ExceptionHandler();
                eh.HandleException(e, "ApplicationVm.ChangeCase", true);
            }
        }

        /// <summary>
        /// Only sets the flag; the import dialog opens on the next idle event.
        /// </summary>
        public void RequestOpenImportDialog()
        {
            try
            {
                NeedsToOpenImport = true;
            }
            catch (Exception e)
            {
                ExceptionHandler eh = new ExceptionHandler();
                eh.HandleException(e, "ApplicationVm.RequestOpenImportDialog", true);
            }
        }
        /// <summary>
        /// Resets the wizard to a fresh selection stage and shows the import window modally, with
        /// this view model as its DataContext. Clearing XmlFilePath also clears Project and XDoc
        /// through its setter, unless the path was already empty.
        /// </summary>
        public void OpenImportDialog()
        {
            try
            {
                Project = null;
                StageSelectSelected = true;
                XmlFilePath = "";
                StageSelectSelected = true;
                StageDetailsSelected = false;
                StageDetailsEnabled = false;
                StageSelectEnabled = true;
                _winImport = new WindowImport() { DataContext = this };
                // The window's commands drive the import while it is open.
                // ExecuteCommandViewTimeTable may close the window and null _winImport, which is
                // why _winImport is checked for null below.
                if (_winImport.ShowDialog() == true)
                {
                    if (VisioApplication.ActiveDocument == null) return;
                    foreach (DocumentVm docVm in DocumentVms)
                    {
                        if (docVm != null && docVm.Document.ID == VisioApplication.ActiveDocument.ID)
                        {
                            ActiveDocumentVm = docVm;
                            break;
                        }
                    }
                    // The imported Project replaces the document's own only when that document
                    // already has one.
                    if (ActiveDocumentVm != null && ActiveDocumentVm.Project != null)
                    {
                        // associate the import project with the active document
                        ActiveDocumentVm.Project = Project;
                        ActiveDocumentVm.SetProjectData();
                    }
                }
                if(_winImport != null) _winImport.Close();
            }
            catch (Exception e)
            {
                ExceptionHandler eh = new ExceptionHandler();
                eh.HandleException(e, "ApplicationVm.OpenImportDialog", true);
            }
            // The field is cleared after errors as well, so the next run creates a new window.
            _winImport = null;
        }
        /// <summary>
        /// Same inline lookup, then the document creates the timetable element; no checks are made
        /// here.
        /// </summary>
        public void NewTimeTable()
        {
            try
            {
                if (VisioApplication.ActiveDocument == null) return;
                foreach (DocumentVm docVm in DocumentVms)
                {
                    if (docVm != null && docVm.Document.ID == VisioApplication.ActiveDocument.ID)
                    {
                        ActiveDocumentVm = docVm;
                        break;
                    }
                }
                if (ActiveDocumentVm == null) return;
                // create a new TimeTable element, assumes that all checks have been done already
                ActiveDocumentVm.NewTimeTable();
            }
            catch (Exception e)
            {
                ExceptionHandler eh = new ExceptionHandler();
                eh.HandleException(e, "ApplicationVm.NewTimeTable", true);
            }
        }

        /// <summary>
        /// Makes sure the active page has a PageVm and queues it. The fitting itself happens in
        /// Application_NoEventsPending.
        /// </summary>
        public void FitPageToTimeTable()
        {
            try
            {
                if (VisioApplication.ActiveDocument == null) return;
                foreach (DocumentVm docVm in DocumentVms)
                {
                    if (docVm != null && docVm.Document.ID == VisioApplication.ActiveDocument.ID)
                    {
                        ActiveDocumentVm = docVm;
                        break;
                    }
                }
                if (ActiveDocumentVm == null) return;
                if (!ActiveDocumentVm.PageVms.Any(p => p.Page.ID == ActiveDocumentVm.Document.Application.ActivePage.ID))
                {
                    ActiveDocumentVm.PageVms.Add(new PageVm(ActiveDocumentVm, ActiveDocumentVm.Document.Application.ActivePage));
                }
                ActiveDocumentVm.ActivePageVm = ActiveDocumentVm.PageVms.First(p => p.Page.ID == ActiveDocumentVm.Document.Application.ActivePage.ID);
                if (ActiveDocumentVm.ActivePageVm == null) return;
                AddPageToQueue(ActiveDocumentVm.ActivePageVm);

            }
            catch (Exception e)
            {
                ExceptionHandler eh = new ExceptionHandler();
                eh.HandleException(e, "ApplicationVm.FitPageToTimeTable", true);
            }
        }

        /// <summary>
        /// Unlike FitPageToTimeTable, this zooms at once, to the primary shape among the page's
        /// TimeTable master shapes. Nothing happens when the page has none.
        /// </summary>
        public void ZoomSelectedDates()
        {
            try
            {
                if (VisioApplication.ActiveDocument == null) return;
                foreach (DocumentVm docVm in DocumentVms)
                {
                    if (docVm != null && docVm.Document.ID == VisioApplication.ActiveDocument.ID)
                    {
                        ActiveDocumentVm = docVm;
                        break;
                    }
                }
                if (ActiveDocumentVm == null) return;
                if (!ActiveDocumentVm.PageVms.Any(p => p.Page.ID == ActiveDocumentVm.Document.Application.ActivePage.ID))
                {
                    ActiveDocumentVm.PageVms.Add(new PageVm(ActiveDocumentVm, ActiveDocumentVm.Document.Application.ActivePage));
                }
                ActiveDocumentVm.ActivePageVm = ActiveDocumentVm.PageVms.First(p => p.Page.ID == ActiveDocumentVm.Document.Application.ActivePage.ID);
                if (ActiveDocumentVm.ActivePageVm == null) return;
                Microsoft.Office.Interop.Visio.Selection sel = ActiveDocumentVm.ActivePageVm.Page.CreateSelection(Microsoft.Office.Interop.Visio.VisSelectionTypes.visSelTypeByMaster,
                    0, ActiveDocumentVm.Document.Masters["TimeTable"]);
                if (sel.Count == 0) return;
                ActiveDocumentVm.ActivePageVm.ZoomToSelectedDates(sel.PrimaryItem);
            }
            catch (Exception e)
            {
                ExceptionHandler eh = new ExceptionHandler();
                eh.HandleException(e, "ApplicationVm.ZoomToSelectedDates", true);
            }
        }

        // Opens the active diagram linked to this document
        public void OpenDiagram(Microsoft.Office.Interop.Visio.Document document)
        {
            try
            {
                // Only documents with the add-in cell are tracked.
                if (!IsValidDoc(document)) return;
                IsBusy = true;
                // Licensing is created once, when the first document is opened, and the
                // licence-dependent ribbon controls are then re-queried.
                if (DocumentVms.Count == 0 && Licensing == null)
                {
                    Licensing = new Licensing();
                    RaisePropertyChanged(IsLicensedName);
                    try
                    {
                        ThisAddIn.e_ribbon.InvalidateControl("checkBoxTTHighlightCritical");
                        ThisAddIn.e_ribbon.InvalidateControl("editBoxTTSlackThreshold");
                    }
                    catch (Exception e)
                    {
                        ExceptionHandler eh = new ExceptionHandler();
                        eh.HandleException(e, "ApplicationVm.OpenDiagram", true);
                    }
                }
                Microsoft.Office.Interop.Visio.Page pag = _visioApplication.ActivePage;
                // Look for an already open diagram containing the current visio document
                if (DocumentVms.Any(d => d.Document.ID == document.ID))
                {
                    // An existing entry with this document ID is reused as the active one.
                    ActiveDocumentVm = DocumentVms.Single(d => d.Document.ID == document.ID);
                    // do not automagically update the diagram - may cause more errors than it fixes
                    // user can elect to reshow page and see the diagram was previously deleted
                }
                // only create new one if no current open diagram
                else
                {
                    // A new document gets a DocumentVm, which AddDocVm adds once.
                    ActiveDocumentVm = new DocumentVm(this, document);
                    AddDocVm(ActiveDocumentVm);
                }
            }
            catch (Exception e)
            {
                ExceptionHandler eh = new ExceptionHandler();
                eh.HandleException(e, "ApplicationVm.OpenDiagram", true);
            }
            // IsBusy is cleared after errors as well.
            IsBusy = false;
        }
        /// <summary>
        /// Removes the DocumentVm with that document's ID; a null document does nothing.
        /// </summary>
        private void CloseDiagram(Microsoft.Office.Interop.Visio.Document document)
        {
            if (document != null)
                RemoveDocVm(document.ID);
        }
        /// <summary>
        /// Adds the DocumentVm unless an equal one is already present. A null collection is
        /// replaced with a new one first.
        /// </summary>
        private void AddDocVm(DocumentVm visDocVm)
        {
            try
            {
                if (DocumentVms == null)
                {
                    DocumentVms = new ObservableCollection<DocumentVm>();
                }
                if (!DocumentVms.Any(d => d.Equals(visDocVm)))
                {
                    DocumentVms.Add(visDocVm);
                }
            }
            catch (Exception e)
            {
                ExceptionHandler eh = new ExceptionHandler();
                eh.HandleException(e, "ApplicationVm.AddDocVm.", true);
            }
        }
        /// <summary>
        /// When the document has a Project, the links between that Project and its DocumentVm are
        /// cut in both directions, and this object's Project is also unhooked from its document,
        /// before the entry is removed. If the removed entry was active, ActiveDocumentVm becomes
        /// null. An unknown ID does nothing.
        /// </summary>
        private void RemoveDocVm(int docId)
        {
            try
            {
                if (DocumentVms != null)
                {
                    if (DocumentVms.Any(d => d.Document.ID == docId))
                    {
                        DocumentVm visDocVm = DocumentVms.Single(d => d.Document.ID == docId);
                        if(visDocVm.Project != null)
                        {
                            visDocVm.Project.DocumentVm = null;
                            visDocVm.Project = null;
                            if (Project != null) Project.DocumentVm = null;
                        }
                        if (ActiveDocumentVm == visDocVm)
                        {
                            ActiveDocumentVm = null;
                        }
                        DocumentVms.Remove(visDocVm);
                    }
                }
            }
            catch (Exception e)
            {
                ExceptionHandler eh = new ExceptionHandler();
                eh.HandleException(e, "ApplicationVm.RemoveDocVm.", true);
            }
        }

        // Visio Events ===========================
        private void Application_WindowActivatedEventHandler(Microsoft.Office.Interop.Visio.Window window)
        {
            // Invalidating the tab makes the ribbon re-query its callbacks for the newly active
            // window.
            if (window == null) return;
            try
            {
                ThisAddIn.e_ribbon.InvalidateControl("TabAldeVio");
            }
            catch (Exception e)
            {
                ExceptionHandler eh = new ExceptionHandler();
                eh.HandleException(e, "ApplicationVm.Application_WindowChangedEventHandler", true);
            }
        }
        private void Application_WindowChangedEventHandler(Microsoft.Office.Interop.Visio.Window window)
        {
            // Same re-query when a window changes.
            if (window == null) return;
            try
            {
                ThisAddIn.e_ribbon.InvalidateControl("TabAldeVio");
            }
            catch (Exception e)
            {
                ExceptionHandler eh = new ExceptionHandler();
                eh.HandleException(e, "ApplicationVm.Application_WindowChangedEventHandler", true);
            }
        }

        private void Application_WindowTurnedToPageEventHandler(Microsoft.Office.Interop.Visio.Window window)
        {
            if (window == null) return;
            // Only drawing windows matter; the tab is re-queried when one turns to another page.
            if (window.Type != (short)Microsoft.Office.Interop.Visio.VisWinTypes.visDrawing) return;
            try
            {
                ThisAddIn.e_ribbon.InvalidateControl("TabAldeVio");
            }
            catch (Exception e)
            {
                ExceptionHandler eh = new ExceptionHandler();
                eh.HandleException(e, "ApplicationVm.Application_WindowTurnedToPageEventHandler", true);
            }
        }

        private void Application_DocumentSavedEventHandler(Microsoft.Office.Interop.Visio.Document document)
        {
        }

        /// <summary>
        /// The tab is re-queried for any new document. One with the add-in cell is also tracked,
        /// its tab is brought to the front, and the import dialog is requested for the next idle
        /// event.
        /// </summary>
        private void Application_DocumentCreatedEventHandler(Microsoft.Office.Interop.Visio.Document document)
        {
            try
            {
                ThisAddIn.e_ribbon.InvalidateControl("TabAldeVio");
                // don't do anything unless stencil has been loaded
                if (IsValidDoc(document))
                {
                    OpenDiagram(document);
                    ThisAddIn.e_ribbon.ActivateTab("TabAldeVio");
                    RequestOpenImportDialog();
                }
            }
            catch (Exception e)
            {
                ExceptionHandler eh = new ExceptionHandler();
                eh.HandleException(e, "ApplicationVm.Application_DocumentCreatedEventHandler.", true);
            }
        }

        /// <summary>
        /// Same as creation, without the import request.
        /// </summary>
        private void Application_DocumentOpenedEventHandler(Microsoft.Office.Interop.Visio.Document document)
        {
            try
            {
                ThisAddIn.e_ribbon.InvalidateControl("TabAldeVio");
                // don't do anything unless stencil has been loaded
                if (IsValidDoc(document))
                {
                    OpenDiagram(document);
                    ThisAddIn.e_ribbon.ActivateTab("TabAldeVio");
                }
            }
            catch (Exception e)
            {
                ExceptionHandler eh = new ExceptionHandler();
                eh.HandleException(e, "ApplicationVm.Application_DocumentOpenedEventHandler.", true);
            }
        }

        private void Application_BeforeDocumentCloseEventHandler(Microsoft.Office.Interop.Visio.Document document)
        {
            try
            {
                if (document == null) return;
                // Stencils and invalid-type documents are not tracked, so closing them leaves
                // DocumentVms untouched.
                if (document.Type == Microsoft.Office.Interop.Visio.VisDocumentTypes.visTypeStencil ||
                    document.Type == Microsoft.Office.Interop.Visio.VisDocumentTypes.visDocTypeInval) return;
                // Removes the DocumentVm, then re-queries the tab.
                CloseDiagram(document);
                ThisAddIn.e_ribbon.InvalidateControl("TabAldeVio");
            }
            catch (Exception e)
            {
                ExceptionHandler eh = new ExceptionHandler();
                eh.HandleException(e, "ApplicationVm.Application_BeforeDocumentCloseEventHandler.", true);
            }
        }

        /// <summary>
        /// Primary shape of the last handled selection; a repeated event for the same shape returns
        /// early.
        /// </summary>
        private Microsoft.Office.Interop.Visio.Shape lastSelected;

        private void Application_SelectionChanged(Microsoft.Office.Interop.Visio.Window visioWindow)
        {
            // Handles only drawing windows that show a page and have a primary selected shape.
            if (visioWindow == null) return;
            if (visioWindow.Type != (short)Microsoft.Office.Interop.Visio.VisWinTypes.visDrawing) return;
            // Don't run the shape selection event until the page is done
            // e.g. Shape selection code is running too often
            // the page needs some time after load to get the TimeTable master shape in place
            //sometimes the selection will happen on the TimeTable master shape which will screw the font selection
            // so we need a little delay on slow pages but once loaded we can refresh
            if (visioWindow.Page == null) return;
            if (visioWindow.Selection == null) return;
            if (visioWindow.Selection.PrimaryItem == null) return;
            if (visioWindow.Selection.PrimaryItem == lastSelected) return;

            try
            {
                // store the shape so we don't repeat the selection - to avoid the repeated TimeTable font problem.
                lastSelected = visioWindow.Selection.PrimaryItem;
                // Each listed ribbon control re-queries its state for the new selection.
                ThisAddIn.e_ribbon.InvalidateControl("TabRMTasks");
                // TimeTable selected
                ThisAddIn.e_ribbon.InvalidateControl("buttonTTReshapeText");
                ThisAddIn.e_ribbon.InvalidateControl("buttonTTRotateText");
                ThisAddIn.e_ribbon.InvalidateControl("buttonTTChangeCase");
                ThisAddIn.e_ribbon.InvalidateControl("buttonTTReverseLink");
                ThisAddIn.e_ribbon.InvalidateControl("checkBoxTTDataDate");
                ThisAddIn.e_ribbon.InvalidateControl("checkBoxTTImportedLinks");
                ThisAddIn.e_ribbon.InvalidateControl("checkBoxTTProgress");
                ThisAddIn.e_ribbon.InvalidateControl("checkBoxTTHighlightCritical");
                ThisAddIn.e_ribbon.InvalidateControl("editBoxTTSlackThreshold");
            }
            catch (Exception e)
            {
                ExceptionHandler eh = new ExceptionHandler();
                eh.HandleException(e, "ApplicationVm.Application_SelectionChanged.", true);
            }

            try
            {
                // Selecting a WBS shape whose name matches a summary task's ShapeName makes that
                // task the Project's selected summary task and selected object.
                if (lastSelected != null && lastSelected.HasCategory("WBS") && ActiveDocumentVm != null && ActiveDocumentVm.Project != null
                    && ActiveDocumentVm.Project.SummaryTasks.Any(st => st.ShapeName.Equals(lastSelected.Name)))
                {
                    ActiveDocumentVm.Project.SelectedSummaryTask = ActiveDocumentVm.Project.SummaryTasks.First(st => st.ShapeName.Equals(lastSelected.Name));
                    ActiveDocumentVm.Project.SelectedObject = ActiveDocumentVm.Project.SelectedSummaryTask;
                }
            }
            catch (Exception e)
            {
                ExceptionHandler eh = new ExceptionHandler();
                eh.HandleException(e, "ApplicationVm.Application_SelectionChanged", true);
            }
        }

        private void Application_NoEventsPending(Microsoft.Office.Interop.Visio.Application application)
        {
            // Each idle event works in a fixed order: one-time setup, then a requested import
            // dialog, then a requested configure dialog, then the resize queue. Each flag is
            // cleared after its dialog returns, and an error skips the remaining steps until the
            // next idle event.
            try
            {
                // Commands and the first-run window are built once, on the first idle event and
                // not in the constructor.
                if(NeedsToCompleteInitialize)
                {
                    CompleteInitialize();
                    NeedsToCompleteInitialize = false;
                }
                if (NeedsToOpenImport)
                {
                    OpenImportDialog();
                    NeedsToOpenImport = false;
                }
                if (NeedsToOpenConfigure)
                {
                    OpenConfigureDialog();
                    NeedsToOpenConfigure = false;
                }
                // If a call to a centering function is queued
                if (PagesToResize !=null)
                {
                    // Every queued page is fitted to its first TimeTable shape and zoomed to its
                    // dates. Pages without such a shape are dropped from the queue without
                    // changes.
                    while (PagesToResize.Count > 0)
                    {
                        PageVm pagVm = PagesToResize.Dequeue();
                        Microsoft.Office.Interop.Visio.Selection sel = pagVm.Page.CreateSelection(Microsoft.Office.Interop.Visio.VisSelectionTypes.visSelTypeByMaster,
                                    0, pagVm.Page.Document.Masters["TimeTable"]);
                        if (sel.Count > 0)
                        {
                            pagVm.MakePageFitTimeTable(sel.PrimaryItem);
                            pagVm.ZoomToSelectedDates(sel.PrimaryItem);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ExceptionHandler eh = new ExceptionHandler();
                eh.HandleException(e, "ApplicationVm.Application_NoEventsPending", false);
            }
        }

        private void Application_MarkerEvent(Microsoft.Office.Interop.Visio.Application application, int sequenceNumber, string contextString)
        {
            // Marker events act only when the active window is a drawing window showing a page.
            if (application == null) return;
            if (application.ActiveWindow == null) return;
            if (application.ActiveWindow.Type != (short)Microsoft.Office.Interop.Visio.VisWinTypes.visDrawing) return;
            if (application.ActiveWindow.Page == null) return;
            try
            {
                // The context string is split on dots, so "RMTimeTable.WBSLock" gives RMTimeTable
                // and WBSLock. The first part must equal TIMETABLE or RMTIMETABLE, ignoring case.
                string[] cmd = contextString.Split('.');
                // The first part of the context string is compared without case, and both
                // "TimeTable" and "ALDEVIO" forms are accepted. The command part after the dot is
                // matched with case.
                if (cmd.GetValue(0).ToString().ToUpper().Equals("TimeTable".ToUpper()) ||
                    cmd.GetValue(0).ToString().ToUpper().Equals("RM" + "TimeTable".ToUpper())) // two forms, ribbon uses the abbreviation
                {
                    // A string without a dot, such as "TimeTable", has upper bound 0 and is
                    // ignored.
                    if (cmd.GetUpperBound(0) < 1) return;
                    // Command names are matched with case, so "swapends" falls to the default
                    // branch.
                    switch (cmd.GetValue(1).ToString())
                    {
                        case "SwapEnds":
                            // Swaps the ends of selected one-dimensional shapes, as ReverseEnds
                            // does, but without requiring ActiveDocumentVm.
                            foreach (Microsoft.Office.Interop.Visio.Shape shp in application.ActiveWindow.Selection)
                            {
                                if (shp.OneD != 0)
                                    shp.SwapEnds();
                            }
                            break;
                        case "WBSLock":
                            // Runs only when both an active document and an active page view model
                            // are set.
                            ActiveDocumentVm?.ActivePageVm?.WBSLock();
                            break;
                        case "WBSBand":
                            Globals.ThisAddIn.OnActionWBSBand();
                            break;
                        case "WBSDisband":
                            Globals.ThisAddIn.OnActionWBSDisband();
                            break;
                        case "ResetText":
                            Globals.ThisAddIn.OnActionResetText();
                            break;
                        default:
                            // An unknown command is only written to the console.
                            Console.WriteLine("Unknown " + cmd.GetValue(1).ToString());
                            break;
                    }
                }
            }
            catch (COMException e)
            {
                ExceptionHandler eh = new ExceptionHandler();
                eh.HandleException(e, "ApplicationVm.Application_MarkerEvent", false);
            }
            catch (Exception e)
            {
                ExceptionHandler eh = new ExceptionHandler();
                eh.HandleException(e, "ApplicationVm.Application_MarkerEvent", false);
            }
        }
    }
}
