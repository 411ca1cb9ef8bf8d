// Plays the part of Visio, the host that loads the add-in: starts ThisAddIn on the Visio stand-in,
// asks it for its ribbon, opens a TimeTable drawing and clicks the ribbon control named on the command line.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Visio;
using AldeVio;

namespace HostExample
{
    /// <summary>
    /// Drives the add-in through one start, ribbon load, document open and control click, and
    /// returns the exit code: 0 when the click ran, 1 when Load threw, and 2 when the control is
    /// missing, has no onAction or is disabled.
    /// </summary>
    internal class Program
    {
        // Visio's UI thread is a single-threaded apartment, as WPF windows need.
        [STAThread]
        private static int Main(string[] args)
        {
            // The first command-line argument is the id of the ribbon control to click; with no
            // arguments, "buttonTTFit" is used.
            string controlId = args.Length > 0 ? args[0] : "buttonTTFit";
            var visio = new Application();
            // MakeDrawing saves and closes the file under this relative name, so the Open call
            // later in Main reopens it from the same working directory.
            MakeDrawing(visio, "TimeTable.vsdx");

            // Load the add-in as VSTO does.
            var addIn = new ThisAddIn(new HostFactory(), new HostServices(visio));
            try
            {
                // Any exception from Load is printed with its full type name and ends Main with 1,
                // before the ribbon is ever requested.
                addIn.Load();
            }
            catch (Exception e)
            {
                Console.WriteLine("The add-in did not start: " + e.GetType().FullName + ": " + e.Message);
                return 1;
            }
            Console.WriteLine("Add-in loaded.");

            // Ask it for its ribbon.
            IRibbonExtensibility ribbon = addIn.RequestRibbon();
            // The XML is parsed so that callback names can be read from its attributes; every
            // later call into the ribbon goes by those names.
            XDocument ui = XDocument.Parse(ribbon.GetCustomUI("Microsoft.Visio.Drawing"));
            var ribbonUi = new HostRibbonUI();
            // The onLoad callback gets the recording HostRibbonUI, so everything the add-in later
            // asks of its ribbon is collected there; a root without onLoad makes Attribute return
            // null and .Value throw.
            Call(ribbon, ui.Root.Attribute("onLoad").Value, ribbonUi);
            // Counts every element that has an id at any depth, so tabs and groups are counted as
            // well as buttons.
            Console.WriteLine("Ribbon loaded: " + ui.Descendants().Count(e => e.Attribute("id") != null) + " controls.");

            // Open the drawing; the add-in sees DocumentOpened and WindowActivated.
            Document document = visio.Documents.Open("TimeTable.vsdx");
            Window window = visio.ActiveWindow;
            // Take returns and clears what the add-in asked of the ribbon since onLoad, or
            // "nothing" if it asked nothing.
            Console.WriteLine("Opened " + document.FullName + " in window " + window.Caption + "; the add-in asked the ribbon: " + ribbonUi.Take());

            // The id is matched at any depth of the XML; if two elements share the id, the first
            // in document order wins.
            XElement element = ui.Descendants().FirstOrDefault(e => (string) e.Attribute("id") == controlId);
            if (element == null)
            {
                Console.WriteLine("The ribbon has no control " + controlId + ".");
                return 2;
            }
            // Context is the active window and Tag is the element's tag attribute, or null when
            // the XML has none.
            var control = new HostRibbonControl(controlId, window, (string) element.Attribute("tag"));
            Console.WriteLine("Control " + controlId + " (" + element.Name.LocalName + "):");
            // The same callbacks are printed again after the click, so the two lists can be
            // compared.
            PrintCallbacks(ribbon, element, control);
            // Describe finds the TimeTable shape and the Connector layer with First, so both must
            // be on the active page or it throws.
            Console.WriteLine("Before: " + Describe(visio));

            string onAction = (string) element.Attribute("onAction");
            if (onAction == null)
            {
                Console.WriteLine("The control has no onAction.");
                return 2;
            }
            // Office never clicks a control whose getEnabled answers false.
            string getEnabled = (string) element.Attribute("getEnabled");
            // The cast assumes that getEnabled returns a bool; a callback returning anything else
            // throws InvalidCastException.
            if (getEnabled != null && !(bool) Call(ribbon, getEnabled, control))
            {
                Console.WriteLine("The control is disabled; it is not clicked.");
                return 2;
            }
            // A check box's onAction takes a second argument, the new pressed state. It is read
            // through getPressed and flipped: if getPressed answers false, onAction is called with
            // true. A check box without getPressed passes a null name to GetMethod, which throws.
            if (element.Name.LocalName == "checkBox")
            {
                bool pressed = (bool) Call(ribbon, (string) element.Attribute("getPressed"), control);
                Console.WriteLine("Click: " + onAction + "(" + controlId + ", " + !pressed + ")");
                Call(ribbon, onAction, control, !pressed);
            }
            else
            {
                Console.WriteLine("Click: " + onAction + "(" + controlId + ")");
                Call(ribbon, onAction, control);
            }
            visio.Idle();

            Console.WriteLine("After:  " + Describe(visio));
            PrintCallbacks(ribbon, element, control);
            Console.WriteLine("The add-in asked the ribbon: " + ribbonUi.Take());
            // Unload comes after the last Take, so anything the add-in asks of the ribbon while
            // unloading is not printed.
            addIn.Unload();
            return 0;
        }

        // A drawing made from the add-in's template, saved so that it can be opened: the document cell
        // User.AldeVio, the masters the code looks up, and a TimeTable shape with an activity on the page.
        private static void MakeDrawing(Application visio, string fileName)
        {
            Document document = visio.Documents.Add("");
            Shape sheet = document.DocumentSheet;
            // A named row must exist before CellsU can find it, so each AddNamedRow comes before
            // the FormulaU that sets its cell.
            sheet.AddNamedRow((short) VisSectionIndices.visSectionUser, "AldeVio", 0);
            sheet.CellsU["User.AldeVio"].FormulaU = "\"\"";
            sheet.AddNamedRow((short) VisSectionIndices.visSectionUser, "RMMaxLevel", 0);
            sheet.CellsU["User.RMMaxLevel"].FormulaU = "1";

            // The TimeTable master is a 10 by 4 rectangle, and its shape gets the Prop and User
            // rows the add-in reads.
            Shape timeTable = NewMaster(document, "TimeTable", 10, 4);
            // Every Prop and User cell that the add-in reads from the TimeTable shape.
            foreach (string cell in new[] { "Prop.ShowDataDate", "Prop.ShowProgress", "Prop.ShowCritical", "Prop.SlackThreshold", "Prop.HeaderUnits", "Prop.TimescaleLocation",
                                            "Prop.IsMetric", "Prop.TimePeriodStart", "Prop.TimePeriodFinish", "Prop.SelectedPeriodStart", "Prop.SelectedPeriodFinish",
                                            "Prop.ImportDate", "Prop.DataDate", "Prop.WeekNumbersStartsOn", "Prop.AutoTimePeriod", "Prop.ShowWeekNumbers",
                                            "Prop.WeeKNumbersResetAnnually", "Prop.TimePeriodScale", "User.TimescaleLocationIdx", "User.TimePeriodScaleIdx", "User.IncludedSummaryTasks" })
            {
                string[] parts = cell.Split('.');
                // The section comes from the prefix: "Prop.ShowDataDate" splits into "Prop" and
                // "ShowDataDate", so row ShowDataDate goes into the Prop section; any other prefix
                // goes to User.
                timeTable.AddNamedRow((short) (parts[0] == "Prop" ? VisSectionIndices.visSectionProp : VisSectionIndices.visSectionUser), parts[1], 0);
                // Every row gets the formula 0, except User.IncludedSummaryTasks, which gets a
                // quoted string formula.
                timeTable.CellsU[cell].FormulaU = cell == "User.IncludedSummaryTasks" ? "\"\"" : "0";
            }
            // Two zero-width rectangles inside the master, at x=2 and x=8, span its full height of
            // 0 to 4. They are named so that they can be found as sub-shapes by these names.
            timeTable.DrawRectangle(2, 0, 2, 4).Name = "SelectedStartDate";
            timeTable.DrawRectangle(8, 0, 8, 4).Name = "SelectedFinishDate";
            foreach (string name in new[] { "WBS", "Activity", "Task", "Link Line" })
            {
                // The other masters are plain 1 by 0.25 rectangles; they exist so that lookups by
                // master name succeed.
                NewMaster(document, name, 1, 0.25);
            }

            Page page = document.Pages.Cast<Page>().First();
            page.PageSheet.CellsU["PageWidth"].FormulaU = "11";
            page.PageSheet.CellsU["PageHeight"].FormulaU = "8.5";
            page.PageSheet.CellsU["YGridSpacing"].FormulaU = "0.25";
            // Describe looks this layer up with First, so the drawing needs it.
            page.Layers.Add("Connector");
            // The TimeTable is dropped with its pin at (5.5, 6) on the 11 by 8.5 page, and the
            // Activity at (3, 1).
            page.Drop(document.Masters["TimeTable"], 5.5, 6);
            page.Drop(document.Masters["Activity"], 3, 1);
            document.SaveAs(fileName);
            document.Close();
        }

        /// <summary>
        /// Adds an empty master, names it and draws one rectangle from (0, 0) to (width, height).
        /// The rectangle is returned so that callers can add rows and sub-shapes to it.
        /// </summary>
        private static Shape NewMaster(Document document, string name, double width, double height)
        {
            Master master = document.Masters.Add();
            master.Name = name;
            return master.DrawRectangle(0, 0, width, height);
        }

        // What the ribbon shows for the control, from the callbacks its XML names.
        private static void PrintCallbacks(object ribbon, XElement element, IRibbonControl control)
        {
            // Only these five getters are printed, each only when the control's XML names a
            // callback for it.
            foreach (string attribute in new[] { "getEnabled", "getVisible", "getLabel", "getPressed", "getText" })
            {
                string callback = (string) element.Attribute(attribute);
                if (callback != null)
                {
                    Console.WriteLine("  " + attribute + " -> " + Call(ribbon, callback, control));
                }
            }
        }

        // Office calls the ribbon's callbacks by the names in the XML.
        private static object Call(object ribbon, string callback, params object[] arguments)
        {
            // Finds a public instance method by the callback name in the XML. For an unknown name
            // GetMethod returns null and the Invoke call throws NullReferenceException; an
            // overloaded name makes GetMethod throw AmbiguousMatchException.
            return ribbon.GetType().GetMethod(callback, BindingFlags.Public | BindingFlags.Instance).Invoke(ribbon, arguments);
        }

        /// <summary>
        /// Sums up the state a ribbon action can change: shape names, selection count, page height,
        /// the window's view rectangle, three TimeTable Prop formulas and one cell of the Connector
        /// layer.
        /// </summary>
        private static string Describe(Application visio)
        {
            Page page = visio.ActivePage;
            Shape timeTable = page.Shapes.Cast<Shape>().First(s => s.Master != null && s.Master.Name == "TimeTable");
            Layer connector = page.Layers.Cast<Layer>().First(l => l.Name == "Connector");
            double left, top, width, height;
            // The out values come back in the order left, top, width, height.
            visio.ActiveWindow.GetViewRect(out left, out top, out width, out height);
            return string.Format("shapes [{0}], selected {1}, PageHeight={2}, view=({3},{4},{5},{6}), ShowDataDate={7}, ShowProgress={8}, ShowCritical={9}, Connector visible={10}",
                                 string.Join(", ", page.Shapes.Cast<Shape>().Select(s => s.Name)), visio.ActiveWindow.Selection.Count,
                                 page.PageSheet.CellsU["PageHeight"].FormulaU, left, top, width, height,
                                 timeTable.CellsU["Prop.ShowDataDate"].FormulaU, timeTable.CellsU["Prop.ShowProgress"].FormulaU,
                                 timeTable.CellsU["Prop.ShowCritical"].FormulaU, connector[4].FormulaU);
        }
    }

    /// <summary>
    /// Gives the add-in constructor its Factory; GetRibbonFactory yields no RibbonFactory, and the
    /// ribbon reaches Main through RequestRibbon instead.
    /// </summary>
    internal class HostFactory : Microsoft.Office.Tools.Factory
    {
        public Microsoft.Office.Tools.Ribbon.RibbonFactory GetRibbonFactory()
        {
            return null;
        }
    }

    // Gives the add-in the host's Application.
    internal class HostServices : IServiceProvider
    {
        private readonly Application _visio;

        public HostServices(Application visio)
        {
            _visio = visio;
        }

        public object GetService(Type serviceType)
        {
            // Only a request for exactly the Application type gets the host's object; every other
            // type gets null.
            return serviceType == typeof(Application) ? _visio : null;
        }
    }

    // The loaded ribbon; records what the add-in asks of it.
    internal class HostRibbonUI : IRibbonUI
    {
        /// <summary>
        /// Kept in the order the add-in made the calls; emptied by each Take.
        /// </summary>
        private readonly List<string> _calls = new List<string>();

        // The calls recorded since the last Take.
        public string Take()
        {
            // For example, after InvalidateControl("a") and ActivateTab("b"), Take returns
            // "InvalidateControl(a), ActivateTab(b)", and a second Take right after returns
            // "nothing".
            string calls = _calls.Count == 0 ? "nothing" : string.Join(", ", _calls);
            _calls.Clear();
            return calls;
        }

        public void InvalidateControl(string ControlID)
        {
            _calls.Add("InvalidateControl(" + ControlID + ")");
        }

        public void ActivateTab(string ControlID)
        {
            _calls.Add("ActivateTab(" + ControlID + ")");
        }
    }

    /// <summary>
    /// Holds the three values Office passes with a control callback; they are fixed at
    /// construction.
    /// </summary>
    internal class HostRibbonControl : IRibbonControl
    {
        public HostRibbonControl(string id, object context, string tag)
        {
            Id = id;
            Context = context;
            Tag = tag;
        }

        public string Id { get; }

        public object Context { get; }

        public string Tag { get; }
    }
}
