using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Office.Interop.Visio;
using AldeVio.UI;
using AldeVio.ViewModel;
using Application = Microsoft.Office.Interop.Visio.Application;
using Window = Microsoft.Office.Interop.Visio.Window;

namespace AldeVio.Util
{
    /// <summary>
    /// Hosts the Windows Forms explorer inside a Visio anchor window, docked to the right of the
    /// drawing.
    /// </summary>
    public class AnchorBarsUsage
    {
        #region Private member variables

        /// <summary>
        /// Assigned as MergeID to every anchor window that OpenExplorer creates.
        /// </summary>
        private const string customMergeId = "{4A9EEDA5-0AFD-4BCC-B501-2C8B2055953F}";

        #endregion

        #region Constructors

        public AnchorBarsUsage()
        {
        }

        #endregion

        #region Public methods

        //Creates a new anchor bar, docks a window to it and sets the CustomMergeID value.
        public FormExplorer OpenExplorer()
        {
            try
            {
                // The states combine visible, merged with other anchor bars, and docked right.
                var anchorWindowFormExp = AddAnchorWindow(
                                                          Globals.ThisAddIn.Application,
                                                          "TimeTable",
                                                          VisWindowStates.visWSVisible | VisWindowStates.visWSAnchorMerged | VisWindowStates.visWSDockedRight,
                                                          VisWinTypes.visAnchorBarAddon);
                // AddAnchorWindow has reported its failure; no form is made without a window to hold it.
                if (anchorWindowFormExp == null)
                    return null;

                // The form keeps a reference to the host application.
                var displayFormExp = new FormExplorer
                                     {
                                         ParentVisioApplication = Globals.ThisAddIn.Application
                                     };


                // Zijn er al eerder pagina's van het visio document benaderd?
                // Zo niet, maak dan een Pagina aan van de huidige fysieke pagina
                if (Globals.ThisAddIn.AppVm.ActiveDocumentVm.PageVms.All(p => p.Page.ID != Globals.ThisAddIn.Application.ActivePage.ID))
                {
                    Globals.ThisAddIn.AppVm.ActiveDocumentVm.PageVms.Add(new PageVm(Globals.ThisAddIn.AppVm.ActiveDocumentVm,
                                                                                    Globals.ThisAddIn.Application.ActivePage));
                }

                // The page list is filled above when needed, so First always finds the active page
                // here. ActiveDocumentVm must already be set.
                Globals.ThisAddIn.AppVm.ActiveDocumentVm.ActivePageVm = Globals.ThisAddIn.AppVm.ActiveDocumentVm.PageVms.First(
                    p => p.Page.ID == Globals.ThisAddIn.Application.ActivePage.ID);

                // The document is bound before the form is parented into the anchor window.
                displayFormExp.SetDocument(Globals.ThisAddIn.AppVm.ActiveDocumentVm);

                // Het proxyform explicit verbinden met het anchored form. Hiervoor dien 
                //  je iedere wijziging in de proxylist te rebindren met het anchored form.
                AddFormToAnchorWindow(anchorWindowFormExp, displayFormExp);

                // The merge settings are applied only after the form is attached.
                anchorWindowFormExp.MergeID = customMergeId;
                anchorWindowFormExp.MergeClass = "";
                anchorWindowFormExp.MergeCaption = "TT";

                return displayFormExp;
            }
            catch (Exception e)
            {
                // Any failure is passed to the handler, and the method then returns null, so
                // callers must check for null.
                new ExceptionHandler().HandleException(e, "AnchorBarsUsage.OpenExplorer", true);
            }
            return null;
        }

        #endregion

        #region Private methods

        //Creates a new anchor bar.
        private Window AddAnchorWindow(Application visioApplication, string caption, object windowStates, object windowTypes)
        {
            Window window = null;

            try
            {
                // After the type come left 8, top 10, width 300 and height 300. The merge
                // arguments are 0 here; OpenExplorer sets the merge values afterwards.
                window = visioApplication.ActiveWindow.Windows.Add(
                                                                   caption, windowStates, windowTypes,
                                                                   8,
                                                                   10, 300, 300,
                                                                   0, 0, 0);
            }
            catch (Exception e)
            {
                // On failure this returns null.
                new ExceptionHandler().HandleException(e, "AnchorBarsUsage.AddAnchorWindow", true);
            }

            return window;
        }

        /// <summary>
        /// Turns the form into a child window of the anchor bar. The order matters: show the form,
        /// change its style to child, reparent it, dock it, then resize.
        /// </summary>
        private void AddFormToAnchorWindow(Window anchorBar, Form displayForm)
        {
            try
            {
                // Showing the form first ensures its handle exists and is visible before the style
                // change.
                displayForm.Show();
                // The handle is narrowed to int to match the 32-bit P/Invoke signatures below.
                int displayHandle = displayForm.Handle.ToInt32();

                // SetWindowLongW returns the previous style, and that may really be 0. A failure
                // is assumed only when the last Win32 error is also nonzero.
                if (NativeMethods.SetWindowLongW(displayHandle, NativeMethods.GWL_STYLE, NativeMethods.WS_VISIBLE | NativeMethods.WS_CHILD) == 0 &&
                    Marshal.GetLastWin32Error() != 0)
                {
                    throw new Exception("Cannot set windowslong");
                }
                // Attach the form to the anchor window.
                if (NativeMethods.SetParent(displayHandle, anchorBar.WindowHandle32) == 0)
                {
                    throw new Exception("Cannot set parent");
                }

                // Make the form fill its anchored window.
                displayForm.Dock = DockStyle.Fill;

                int left, top, right, bottom;

                // Growing the bottom by one pixel gives the anchor window a resize after the child
                // is attached, so the Fill dock takes effect.
                anchorBar.GetWindowRect(out left, out top, out right, out bottom);
                anchorBar.SetWindowRect(left, top, right, bottom + 1);
            }
            catch (Exception)
            {
                // Rethrown unchanged, so OpenExplorer's handler receives it.
                throw;
            }
        }

        /// <summary>
        /// The user32 imports take window handles as 32-bit ints.
        /// </summary>
        private class NativeMethods
        {
            [DllImport("user32.dll", EntryPoint = "SetParent")]
            internal static extern int SetParent(int hWndChild, int hWndNewParent);

            [DllImport("user32.dll", EntryPoint = "SetWindowLongW", SetLastError = true)]
            internal static extern int SetWindowLongW(int hwnd, int nIndex, int dwNewLong);

            // Constants for SetWindowLongW (user32.dll)
            internal const short GWL_STYLE = -16;

            // The window is a child window. A window with this style cannot have a menu bar.
            internal const int WS_CHILD = 0x40000000;

            //Same as the WS_VISIBLE constant.
            internal const int WS_VISIBLE = 0x10000000;

            //This class has only static members; it does not need a default constructor.
            private NativeMethods()
            {
            }
        }

        #endregion
    }
}
