// Stand-in for the Visio host program (Microsoft.Office.Interop.Visio): the Application, its documents
// and its windows, kept in memory. Members marked "Host side" are what a program playing Visio's part
// calls; the add-in itself only uses the others.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Visio
{
    public class Application
    {
        private readonly List<string> _markers = new List<string>();
        private int _markerSequence;
        private int _undoScope;
        internal int LastDocumentId;
        internal int LastWindowHandle = 0x10000;
        // Documents that were saved, by FullName, so that Documents.Open can open them again.
        internal readonly Dictionary<string, Document> SavedDocuments = new Dictionary<string, Document>(StringComparer.OrdinalIgnoreCase);

        public event EApplication_WindowActivatedEventHandler WindowActivated;
        public event EApplication_WindowChangedEventHandler WindowChanged;
        public event EApplication_WindowTurnedToPageEventHandler WindowTurnedToPage;
        public event EApplication_SelectionChangedEventHandler SelectionChanged;
        public event EApplication_DocumentCreatedEventHandler DocumentCreated;
        public event EApplication_DocumentOpenedEventHandler DocumentOpened;
        public event EApplication_DocumentSavedEventHandler DocumentSaved;
        public event EApplication_BeforeDocumentCloseEventHandler BeforeDocumentClose;
        public event EApplication_NoEventsPendingEventHandler NoEventsPending;
        public event EApplication_MarkerEventEventHandler MarkerEvent;

        // Host side.
        public Application()
        {
            Documents = new Documents(this);
            Windows = new Windows(this, null);
        }

        public Documents Documents { get; }

        public Windows Windows { get; }

        public Window ActiveWindow { get; internal set; }

        public Document ActiveDocument
        {
            get { return ActiveWindow == null ? null : ActiveWindow.Document; }
        }

        public Page ActivePage
        {
            get { return ActiveWindow == null ? null : ActiveWindow.Page as Page; }
        }

        /// <summary>
        /// ScreenUpdating and DeferRecalc are only stored and change nothing here, whereas Visio
        /// stops redrawing while ScreenUpdating is 0 and holds back recalculation while DeferRecalc
        /// is nonzero.
        /// </summary>
        public short ScreenUpdating { get; set; } = 1;

        public short DeferRecalc { get; set; }

        public bool ShowChanges { get; set; } = true;

        // UI commands have nothing to act on in memory.
        public void DoCmd(short CommandID)
        {
        }

        // No undo history is kept, so scopes are only numbered.
        public int BeginUndoScope(string bstrUndoScopeName)
        {
            return ++_undoScope;
        }

        /// <summary>
        /// bCommit is ignored, so ending a scope with false does not roll back the scope's changes
        /// as it does in Visio.
        /// </summary>
        public void EndUndoScope(int nScopeID, bool bCommit)
        {
        }

        // Host side: the context string comes back in MarkerEvent when Visio next goes idle.
        public int QueueMarkerEvent(string ContextString)
        {
            _markers.Add(ContextString);
            return _markerSequence + _markers.Count;
        }

        // Host side: Visio has finished what it was doing; raises the queued MarkerEvents, then NoEventsPending.
        public void Idle()
        {
            List<string> markers = _markers.ToList();
            _markers.Clear();
            foreach (string context in markers)
            {
                _markerSequence++;
                MarkerEvent?.Invoke(this, _markerSequence, context);
            }
            NoEventsPending?.Invoke(this);
        }

        internal void Activate(Window window)
        {
            ActiveWindow = window;
            WindowActivated?.Invoke(window);
        }

        internal void OnWindowChanged(Window window)
        {
            WindowChanged?.Invoke(window);
        }

        internal void OnWindowTurnedToPage(Window window)
        {
            WindowTurnedToPage?.Invoke(window);
        }

        internal void OnSelectionChanged(Window window)
        {
            SelectionChanged?.Invoke(window);
        }

        internal void OnDocumentCreated(Document document)
        {
            DocumentCreated?.Invoke(document);
        }

        internal void OnDocumentOpened(Document document)
        {
            DocumentOpened?.Invoke(document);
        }

        internal void OnDocumentSaved(Document document)
        {
            DocumentSaved?.Invoke(document);
        }

        internal void OnBeforeDocumentClose(Document document)
        {
            BeforeDocumentClose?.Invoke(document);
        }
    }

    public class Documents : IEnumerable
    {
        private readonly Application _application;
        private readonly List<Document> _documents = new List<Document>();
        private int _drawingCount;

        internal Documents(Application application)
        {
            _application = application;
        }

        public Document this[object NameOrIndex]
        {
            get
            {
                if (NameOrIndex is string name)
                {
                    Document document = _documents.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase) ||
                                                                       string.Equals(d.FullName, name, StringComparison.OrdinalIgnoreCase));
                    if (document == null)
                    {
                        throw new COMException("Document not found: " + name);
                    }
                    return document;
                }
                return _documents[Convert.ToInt32(NameOrIndex) - 1];
            }
        }

        // Host side: a new drawing with one empty page, shown in a new drawing window that becomes the active
        // one. Raises DocumentCreated and WindowActivated.
        public Document Add(string FileName)
        {
            // FileName is ignored: every call makes a blank drawing named Drawing with the next
            // count, whereas Visio uses FileName as the template of the new document and makes a
            // blank drawing only for an empty string.
            _drawingCount++;
            var document = new Document(_application, "Drawing" + _drawingCount, VisDocumentTypes.visTypeDrawing);
            document.Pages.Add();
            _documents.Add(document);
            Window window = OpenWindow(document);
            _application.OnDocumentCreated(document);
            _application.Activate(window);
            return document;
        }

        // Host side: opens again a document that was saved under that FullName (and closed).
        // Raises DocumentOpened and WindowActivated.
        public Document Open(string FileName)
        {
            Document document;
            if (!_application.SavedDocuments.TryGetValue(FileName, out document))
            {
                throw new COMException("File not found: " + FileName);
            }
            if (!_documents.Contains(document))
            {
                _documents.Add(document);
            }
            Window window = OpenWindow(document);
            _application.OnDocumentOpened(document);
            _application.Activate(window);
            return document;
        }

        internal void Remove(Document document)
        {
            _documents.Remove(document);
        }

        private Window OpenWindow(Document document)
        {
            var window = new Window(_application, document, (short) VisWinTypes.visDrawing, document.Name);
            window.Show(document.Pages.Cast<Page>().First());
            _application.Windows.Items.Add(window);
            _application.ActiveWindow = window;
            return window;
        }

        public IEnumerator GetEnumerator()
        {
            return _documents.ToList().GetEnumerator();
        }
    }

    public class Document
    {
        private readonly Dictionary<string, string> _solutionXml = new Dictionary<string, string>();

        internal Document(Application application, string fullName, VisDocumentTypes type)
        {
            Application = application;
            FullName = fullName;
            Type = type;
            ID = ++application.LastDocumentId;
            Pages = new Pages(this);
            Masters = new Masters(this);
            DocumentSheet = new Shape(this);
        }

        public Application Application { get; }

        public Masters Masters { get; }

        public Pages Pages { get; }

        public Shape DocumentSheet { get; }

        public string FullName { get; private set; }

        internal string Name
        {
            get { return System.IO.Path.GetFileName(FullName); }
        }

        public VisDocumentTypes Type { get; }

        public int ID { get; }

        public string Title { get; set; } = "";

        public string Subject { get; set; } = "";

        // No undo history is kept.
        public void PurgeUndo()
        {
        }

        public IndexedProperty<string, string> SolutionXMLElement
        {
            get
            {
                return new IndexedProperty<string, string>(name => _solutionXml[name], (name, value) => _solutionXml[name] = value);
            }
        }

        // Whether a solution XML element of that name is stored in the document.
        public bool this[string solutionXmlName]
        {
            get { return _solutionXml.ContainsKey(solutionXmlName); }
        }

        // Host side: raises DocumentSaved; the document can then be opened again by its FullName.
        public void Save()
        {
            // Nothing is written to disk; the document is only kept in SavedDocuments under its
            // FullName, whereas Visio writes the file. After a SaveAs, the entry under the old
            // name stays in place as well.
            Application.SavedDocuments[FullName] = this;
            Application.OnDocumentSaved(this);
        }

        // Host side: Save under another name.
        public short SaveAs(string FileName)
        {
            FullName = FileName;
            Save();
            return 0;
        }

        // Host side: raises BeforeDocumentClose, then closes the document's windows.
        public void Close()
        {
            Application.OnBeforeDocumentClose(this);
            Window active = Application.ActiveWindow;
            foreach (Window window in Application.Windows.Items.Where(w => w.Document == this).ToList())
            {
                Application.Windows.Items.Remove(window);
            }
            Application.Documents.Remove(this);
            if (active != null && active.Document == this)
            {
                Application.ActiveWindow = null;
                if (Application.Windows.Items.Count > 0)
                {
                    Application.Activate(Application.Windows.Items.Last());
                }
            }
        }
    }

    public class Windows : IEnumerable
    {
        private readonly Application _application;
        private readonly Window _parent;
        internal readonly List<Window> Items = new List<Window>();

        internal Windows(Application application, Window parent)
        {
            _application = application;
            _parent = parent;
        }

        // Adds a window (an anchor bar) inside the parent window.
        public Window Add(object bstrCaption, object nFlags, object nType, object nLeft, object nTop, object nWidth, object nHeight,
                          object bstrMergeID, object bstrMergeClass, object nMergePosition)
        {
            // Only the visible bit of nFlags is read, and bstrMergeID, bstrMergeClass and
            // nMergePosition are ignored, so the docking and merging that Visio does from these
            // arguments never happen here.
            var window = new Window(_application, _parent == null ? null : _parent.Document, Convert.ToInt16(nType), Convert.ToString(bstrCaption));
            window.Visible = (Convert.ToInt32(nFlags) & (int) VisWindowStates.visWSVisible) != 0;
            window.SetRect(Convert.ToInt32(nLeft), Convert.ToInt32(nTop), Convert.ToInt32(nWidth), Convert.ToInt32(nHeight));
            Items.Add(window);
            return window;
        }

        public IEnumerator GetEnumerator()
        {
            return Items.ToList().GetEnumerator();
        }
    }

    public class Window
    {
        private readonly Application _application;
        private readonly List<Shape> _selected = new List<Shape>();
        private Page _page;
        private int _left, _top, _width, _height;
        private double _viewLeft, _viewTop, _viewWidth, _viewHeight;

        internal Window(Application application, Document document, short type, string caption)
        {
            _application = application;
            Document = document;
            Type = type;
            Caption = caption;
            // This is a number counted up from LastWindowHandle for each window, not an
            // operating-system window handle as Visio gives.
            WindowHandle32 = ++application.LastWindowHandle;
            Windows = new Windows(application, this);
        }

        public Document Document { get; }

        public short Type { get; }

        public Windows Windows { get; }

        // The page shown; null for windows that show no page. Host side: setting it turns the window to
        // that page and raises WindowTurnedToPage.
        public object Page
        {
            get { return _page; }
            set
            {
                Show((Page) value);
                _application.OnWindowTurnedToPage(this);
            }
        }

        internal void Show(Page page)
        {
            _page = page;
            _selected.Clear();
        }

        // A copy of what is selected in the window; setting it selects those shapes and raises SelectionChanged.
        public Selection Selection
        {
            get { return new Selection(_page, _selected); }
            set
            {
                _selected.Clear();
                _selected.AddRange(value.Cast<Shape>());
                _application.OnSelectionChanged(this);
            }
        }

        public double Zoom { get; set; } = 1;

        public short ShowGrid { get; set; } = 1;

        public string Caption { get; set; }

        public bool Visible { get; set; } = true;

        public int WindowHandle32 { get; }

        public string MergeID { get; set; }

        public string MergeClass { get; set; }

        public string MergeCaption { get; set; }

        // Raises SelectionChanged.
        public void Select(Shape SheetObject, short SelectAction)
        {
            Selection.ApplySelect(_selected, SheetObject, SelectAction);
            _application.OnSelectionChanged(this);
        }

        public void SetViewRect(double dLeft, double dTop, double dWidth, double dHeight)
        {
            _viewLeft = dLeft;
            _viewTop = dTop;
            _viewWidth = dWidth;
            _viewHeight = dHeight;
        }

        public void GetViewRect(out double pdLeft, out double pdTop, out double pdWidth, out double pdHeight)
        {
            pdLeft = _viewLeft;
            pdTop = _viewTop;
            pdWidth = _viewWidth;
            pdHeight = _viewHeight;
        }

        // No stencils are docked in memory.
        public void DockedStencils(out Array NameArray)
        {
            NameArray = new string[0];
        }

        public void GetWindowRect(out int pnLeft, out int pnTop, out int pnWidth, out int pnHeight)
        {
            pnLeft = _left;
            pnTop = _top;
            pnWidth = _width;
            pnHeight = _height;
        }

        // Raises WindowChanged.
        public void SetWindowRect(int nLeft, int nTop, int nWidth, int nHeight)
        {
            SetRect(nLeft, nTop, nWidth, nHeight);
            _application.OnWindowChanged(this);
        }

        // Host side: makes this the active window and raises WindowActivated.
        public void Activate()
        {
            _application.Activate(this);
        }

        internal void SetRect(int left, int top, int width, int height)
        {
            _left = left;
            _top = top;
            _width = width;
            _height = height;
        }
    }
}
