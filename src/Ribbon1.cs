/*
 * Supplies the Visio ribbon: Office reads the ribbon XML through GetCustomUI, hands over the
 * ribbon object in Ribbon_Load, and then calls the other public methods as named callbacks, each
 * of which switches on the control id. Checkbox and edit box state is not kept in this class but
 * in the document: reads and writes go to cells of the first shape made from the "TimeTable"
 * master on the active page, or to cells of the page's "Connector" layer. Enabled and visible
 * answers depend on a drawing window with a page, on AppVm.IsValidDoc and, for two controls, on
 * IsLicensed. Legend menus are built at run time as customUI XML whose buttons are numbered
 * "legendItem_NN"; OnAction maps those numbers back to legend positions and GetFilledRectangle
 * paints their colour swatches. A change that alters what another control should show is followed
 * by InvalidateControl on the shared ribbon reference, so Office asks again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Diagnostics;

using Microsoft.Office.Core;
using Microsoft.Office.Interop.Visio;

using AldeVio.Util;

namespace AldeVio
{
    /// <summary>
    /// Office reaches the ribbon interface and every callback named in the ribbon XML through COM,
    /// so the class has to be COM-visible or the callbacks cannot be found.
    /// </summary>
    [ComVisible(true)]
    public class Ribbon1 : Microsoft.Office.Core.IRibbonExtensibility
    {
        // Members

        private const VisSelectMode DefaultSelectMode = 0;

        /// <summary>
        /// Set in Ribbon_Load; the callbacks in this class invalidate controls through the static
        /// ThisAddIn.e_ribbon, which gets the same object.
        /// </summary>
        private Microsoft.Office.Core.IRibbonUI ribbon;

        // Constructors
        public Ribbon1()
        {
        }


        /// <summary>
        /// The ribbonID argument is ignored, so every ribbon Office asks for gets the same XML; if
        /// the resource cannot be found, GetResourceText returns an empty string.
        /// </summary>
        public string GetCustomUI(string ribbonID)
        {
            // The match is made by GetResourceText against the assembly's manifest resource names
            // without regard to case.
            return GetResourceText("AldeVio.Ribbon1.xml");
        }

        /// <summary>
        /// Office calls this once the XML from GetCustomUI has loaded, before any InvalidateControl
        /// call can work; until then ThisAddIn.e_ribbon holds no ribbon.
        /// </summary>
        public void Ribbon_Load(Microsoft.Office.Core.IRibbonUI ribbonUI)
        {
            this.ribbon = ribbonUI;
            // Stored statically so that code outside this instance, and the callbacks below, can
            // ask Office to refresh a control.
            ThisAddIn.e_ribbon = ribbonUI;
        }
        /// <summary>
        /// getText callback: only the slack-threshold edit box has a value, which is read from the
        /// TimeTable shape; every other id, and any failure, ends in an empty string.
        /// </summary>
        public string GetText(Microsoft.Office.Core.IRibbonControl control)
        {
            try
            {
                Window window = control.Context as Window;

                // The box shows nothing unless the ribbon's context is a drawing window and there
                // is an active page to search for the TimeTable shape.
                if ((window == null) || window.Type != (int)VisWinTypes.visDrawing || Globals.ThisAddIn.Application.ActivePage == null)
                {
                    return "";
                }

                string id = control.Id;
                switch (id)
                {

                    #region Group TimeTable
                    // "0" is shown when there is no document, no active page or no document view
                    // model, whereas an invalid document or a page without a TimeTable shape falls
                    // through to the empty string.
                    case "editBoxTTSlackThreshold":
                        if (Globals.ThisAddIn.Application.ActiveDocument == null || Globals.ThisAddIn.Application.ActivePage == null)
                        {
                            return "0";
                        }
                        if (Globals.ThisAddIn.AppVm.IsValidDoc(Globals.ThisAddIn.Application.ActiveDocument))
                        {
                            if (Globals.ThisAddIn.AppVm.ActiveDocumentVm == null)
                                return "0";
                            // Selecting by master gathers the instances of "TimeTable" on the
                            // active page, and PrimaryItem takes the first; a null result means
                            // the page has none. Any COM error, such as a failed master lookup,
                            // ends in the catch.
                            Shape shape = Globals.ThisAddIn.Application.ActivePage.CreateSelection(
                                                                  VisSelectionTypes.visSelTypeByMaster, DefaultSelectMode,
                                                                  Globals.ThisAddIn.Application.ActiveDocument.Masters["TimeTable"]).PrimaryItem;
                            if (shape != null)
                            {
                                // The cell value is cast to int, which drops the fraction toward
                                // zero, so a cell holding 3.9 is shown as "3".
                                return ((int)shape.CellsU["Prop.SlackThreshold"].ResultIU).ToString();
                            }
                        }
                        break;

                    #endregion

                    default:
                        break;
                }
            }
            catch (Exception err)
            {
                // Errors are reported rather than thrown back into Office, and the method then
                // goes on to return an empty string.
                ExceptionHandler handler = new ExceptionHandler();
                handler.HandleException(err, "Ribbon1.GetText");
            }

            return "";
        }

        /// <summary>
        /// onChange callback for the slack-threshold edit box: valid whole numbers are written into
        /// the TimeTable shape's cell, and anything else makes Office ask GetText again so that the
        /// box goes back to the value held in the document.
        /// </summary>
        public void OnChange(Microsoft.Office.Core.IRibbonControl control, System.String text)
        {
            try
            {
                Window window = control.Context as Window;

                if ((window == null) || window.Type != (int)VisWinTypes.visDrawing)
                {
                    return;
                }

                string id = control.Id;
                switch (id)
                {

                    #region Group TimeTable
                    case "editBoxTTSlackThreshold":
                        // Clearing the box does not change the cell; the invalidation makes Office
                        // call GetText, which puts the current value back in the box.
                        if (text.Length == 0)
                        {
                            ThisAddIn.e_ribbon.InvalidateControl(control.Id);
                            return;
                        }
                        int intVal;
                        // Only whole numbers are accepted: "7" is written, while "2.5" or "abc"
                        // fail to parse and, through the else branch, make the box refresh from
                        // the cell.
                        if (int.TryParse(text, out intVal))
                        {
                            if (Globals.ThisAddIn.AppVm.IsValidDoc(Globals.ThisAddIn.Application.ActiveDocument))
                            {
                                Shape shape = Globals.ThisAddIn.Application.ActivePage.CreateSelection(
                                                        VisSelectionTypes.visSelTypeByMaster, DefaultSelectMode,
                                                        Globals.ThisAddIn.Application.ActiveDocument.Masters["TimeTable"]).PrimaryItem;
                                if (shape != null)
                                {
                                    // The number is written as a formula, so "7" becomes the
                                    // formula "=7". FormulaU does not overwrite a guarded formula
                                    // in that cell.
                                    shape.CellsU["Prop.SlackThreshold"].FormulaU = "=" + intVal.ToString();
                                    return;
                                }
                            }
                        }
                        else
                            ThisAddIn.e_ribbon.InvalidateControl(control.Id);
                        break;

                    #endregion

                    default:
                        break;
                }
            }
            catch (Exception err)
            {
                ExceptionHandler handler = new ExceptionHandler();
                handler.HandleException(err, "Ribbon1.OnChange");
            }
        }


        /// <summary>
        /// getEnabled callback. Nothing is enabled without a drawing window that shows a page.
        /// After that, most controls need an active document that AppVm accepts, some need a
        /// selection as well, and a fixed group always answers false. Ids not listed, and any
        /// error, give false.
        /// </summary>
        public bool GetEnabled(Microsoft.Office.Core.IRibbonControl control)
        {
            try
            {
                // This is the only callback here that checks for a null control before reading its
                // context.
                Window window = control == null ? null : control.Context as Window;

                if ((window == null) || window.Type != (int)VisWinTypes.visDrawing || Globals.ThisAddIn.Application.ActivePage == null)
                {
                    return false;
                }

                // The window has to show a page as well as be a drawing window; the
                // Application.ActivePage check above looks at the active window, which need not be
                // the one in the context.
                if (window.Page == null)
                    return false;

                string id = control.Id;
                switch (id)
                {
                    #region Group Data
                    // The XML import is enabled whenever the view model exists, without the
                    // document check the layout buttons make.
                    case "BackstageButtonTTImportXML":
                    case "ButtonTTImportXML":
                        return Globals.ThisAddIn.AppVm != null;
                    // These data controls are reported disabled whatever the document or
                    // selection, and so are the other cases below that return false with no
                    // condition.
                    case "BackstageButtonTTImportP6":
                    case "ButtonTTImportP6":
                        return false;
                    case "ButtonTTSynchronizeTo":
                        return false;
                    case "ButtonTTSynchronizeFrom":
                        return false;
                    case "SplitButtonTTExport":
                        return false;
                    case "ButtonTTExportXML":
                        return false;
                    case "ButtonTTExportP6":
                        return false;
                    #endregion

                    #region Group Layout
                    // The six layout and selection buttons share one rule: an active document that
                    // AppVm.IsValidDoc accepts.
                    case "buttonSelectWBS":
                    case "buttonSelectPills":
                    case "buttonSelectActivities":
                    case "buttonSelectTasks":
                    case "buttonSelectLinks":
                    case "buttonTTConfigure":
                        if (Globals.ThisAddIn.Application.ActiveDocument == null)
                            return false;
                        return Globals.ThisAddIn.AppVm.IsValidDoc(Globals.ThisAddIn.Application.ActiveDocument);
                    case "buttonTTFit":
                        if (Globals.ThisAddIn.Application.ActiveDocument == null)
                            return false;
                        return Globals.ThisAddIn.AppVm.IsValidDoc(Globals.ThisAddIn.Application.ActiveDocument);
                    case "buttonTTZoomSelected":
                        if (Globals.ThisAddIn.Application.ActiveDocument == null)
                            return false;
                        return Globals.ThisAddIn.AppVm.IsValidDoc(Globals.ThisAddIn.Application.ActiveDocument);
                    case "buttonTTNewTimeTable":
                        if (Globals.ThisAddIn.Application.ActiveDocument == null)
                            return false;
                        return Globals.ThisAddIn.AppVm.IsValidDoc(Globals.ThisAddIn.Application.ActiveDocument);
                    case "buttonTTResetLayout":
                        return false;
                    #endregion

                    #region Group Properties
                    case "checkBoxTTDataDate":
                        if (Globals.ThisAddIn.Application.ActiveDocument == null)
                            return false;
                        return Globals.ThisAddIn.AppVm.IsValidDoc(Globals.ThisAddIn.Application.ActiveDocument);
                    case "checkBoxTTImportedLinks":
                        if (Globals.ThisAddIn.Application.ActiveDocument == null)
                            return false;
                        return Globals.ThisAddIn.AppVm.IsValidDoc(Globals.ThisAddIn.Application.ActiveDocument);
                    case "checkBoxTTProgress":
                        if (Globals.ThisAddIn.Application.ActiveDocument == null)
                            return false;
                        return Globals.ThisAddIn.AppVm.IsValidDoc(Globals.ThisAddIn.Application.ActiveDocument);
                    // Highlighting the critical path needs a licence first; without one the
                    // checkbox stays disabled even in a valid document.
                    case "checkBoxTTHighlightCritical":
                        #region License
                        if (!Globals.ThisAddIn.IsLicensed())
                        {
                            return false;
                        }
                        #endregion

                        if (Globals.ThisAddIn.Application.ActiveDocument == null)
                            return false;
                        return Globals.ThisAddIn.AppVm.IsValidDoc(Globals.ThisAddIn.Application.ActiveDocument);
                    // The slack threshold edit box is enabled only when licensed and the
                    // critical-path checkbox is ticked; OnPressedAction invalidates this box when
                    // that checkbox changes, so this answer is asked for again.
                    case "editBoxTTSlackThreshold":
                        #region License
                        if (!Globals.ThisAddIn.IsLicensed())
                        {
                            return false;
                        }
                        #endregion

                        return IsChecked("checkBoxTTHighlightCritical");
                    #endregion

                    #region Group WBS
                    case "buttonTTWBSDisband":
                        if (Globals.ThisAddIn.Application.ActiveDocument == null)
                            return false;
                        return Globals.ThisAddIn.AppVm.IsValidDoc(Globals.ThisAddIn.Application.ActiveDocument);
                    case "buttonTTWBSBand":
                        return false;
                    case "buttonTTWBSNewChild":
                        return false;
                    case "buttonTTWBSNewSibling":
                        return false;
                    case "buttonTTOutlineWindow":
                        if (Globals.ThisAddIn.Application.ActiveDocument == null)
                            return false;
                        return Globals.ThisAddIn.AppVm.IsValidDoc(Globals.ThisAddIn.Application.ActiveDocument);
                    #endregion

                    #region Group Baseline
                    case "buttonTTSaveNewBaseline":
                        return false;
                    case "ComboBoxTTBaselines":
                        return false;
                    #endregion

                    #region Group New
                    case "buttonTTNewTaskOrMilestone":
                        return false;
                    case "buttonTTNewTask":
                        return false;
                    case "buttonTTNewMilestone":
                        return false;
                    case "buttonTTNewLink":
                        if (Globals.ThisAddIn.Application.ActiveDocument == null)
                            return false;
                        return Globals.ThisAddIn.AppVm.IsValidDoc(Globals.ThisAddIn.Application.ActiveDocument);
                    #endregion

                    #region Group Legend
                    case "buttonTTConfigureLegend":
                        if (Globals.ThisAddIn.Application.ActiveDocument == null)
                            return false;
                        return Globals.ThisAddIn.AppVm.IsValidDoc(Globals.ThisAddIn.Application.ActiveDocument);
                    case "GalleryTTLegend":
                        if (Globals.ThisAddIn.Application.ActiveDocument == null)
                            return false;
                        return Globals.ThisAddIn.AppVm.IsValidDoc(Globals.ThisAddIn.Application.ActiveDocument);
                    #endregion

                    #region Group Resize Text
                    // Text reshaping and rotation also need at least one selected shape in the
                    // active window.
                    case "buttonTTReshapeText":
                        if (Globals.ThisAddIn.Application.ActiveDocument == null)
                            return false;
                        return  Globals.ThisAddIn.AppVm.IsValidDoc(Globals.ThisAddIn.Application.ActiveDocument) &&
                                Globals.ThisAddIn.Application.ActiveWindow.Selection.Count > 0;
                    case "buttonTTRotateText":
                        if (Globals.ThisAddIn.Application.ActiveDocument == null)
                            return false;
                        return Globals.ThisAddIn.AppVm.IsValidDoc(Globals.ThisAddIn.Application.ActiveDocument) &&
                                Globals.ThisAddIn.Application.ActiveWindow.Selection.Count > 0;
                    #endregion

                    #region Group Link
                    case "buttonTTChangeCase":
                        if (Globals.ThisAddIn.Application.ActiveDocument == null)
                            return false;
                        return Globals.ThisAddIn.AppVm.IsValidDoc(Globals.ThisAddIn.Application.ActiveDocument) &&
                                Globals.ThisAddIn.Application.ActiveWindow.Selection.Count > 0;
                    // The count test runs first so that PrimaryItem is read only when something is
                    // selected; the button is then enabled only if that first selected shape has
                    // the "Link" category.
                    case "buttonTTReverseLink":
                        if (Globals.ThisAddIn.Application.ActiveDocument == null)
                            return false;
                        return  Globals.ThisAddIn.AppVm.IsValidDoc(Globals.ThisAddIn.Application.ActiveDocument) &&
                                (Globals.ThisAddIn.Application.ActiveWindow.Selection.Count == 0 ? false:
                                Globals.ThisAddIn.Application.ActiveWindow.Selection.PrimaryItem.HasCategory("Link"));

                    #endregion

                    // Unlisted ids leave the switch and reach the final false, so a control wired
                    // to this callback stays disabled until it is added here.
                    default:
                        break;
                }
            }
            catch (Exception err)
            {
                ExceptionHandler handler = new ExceptionHandler();
                handler.HandleException(err, "Ribbon1.GetEnabled");
            }
            return false;
        }

        /// <summary>
        /// getDescription callback: only the three legend menus have text; any other id, or an
        /// error, gives "???".
        /// </summary>
        public string GetDescription(Microsoft.Office.Core.IRibbonControl control)
        {
            try
            {
                string id = control.Id;
                switch (id)
                {
                    case "MenuTTSelectLegend":
                        return "Apply the selected Legend";
                    case "MenuTTLegendName":
                        return "Legend Name";
                    case "MenuTTLegendProperty":
                        return "Legend Property";
                    default:
                        break;
                }
            }
            catch (Exception err)
            {
                ExceptionHandler handler = new ExceptionHandler();
                handler.HandleException(err, "Ribbon1.GetDescription");
            }

            // Reached both for unlisted ids, whose case breaks out of the switch, and after an
            // error has been reported.
            return "???";
        }

        /// <summary>
        /// getLabel callback mapping control ids to fixed strings; most ids map to "???", and ids
        /// not listed get "???" from the default case.
        /// </summary>
        public string GetLabel(Microsoft.Office.Core.IRibbonControl control)
        {
            try
            {
                string id = control.Id;
                switch (id)
                {

                    #region Group Data
                    case "ButtonTTImportXML":
                        return "???";
                    case "ButtonTTImportP6":
                        return "???";
                    case "ButtonTTSynchronizeTo":
                        return "???";
                    case "ButtonTTSynchronizeFrom":
                        return "???";
                    case "SplitButtonTTExport":
                        return "???";
                    case "ButtonTTExportXML":
                        return "???";
                    case "ButtonTTExportP6":
                        return "???";
                    #endregion

                    #region Group Layout
                    case "buttonTTConfigure":
                        return "???";
                    case "buttonTTNewTimeTable":
                        return "???";
                    case "buttonTTResetLayout":
                        return "???";
                    #endregion

                    #region Group Properties
                    case "checkBoxTTDataDate":
                        return "???";
                    case "checkBoxTTImportedLinks":
                        return "???";
                    case "checkBoxTTProgress":
                        return "???";
                    case "checkBoxTTHighlightCritical":
                        return "???";
                    #endregion

                    #region Group WBS
                    case "buttonTTWBSDisband":
                        return "???";
                    case "buttonTTWBSBand":
                        return "???";
                    case "buttonTTWBSNewChild":
                        return "???";
                    case "buttonTTWBSNewSibling":
                        return "???";
                    case "buttonTTOutlineWindow":
                        return "Outline Window";
                    #endregion

                    #region Group Baseline
                    case "buttonTTSaveNewBaseline":
                        return "???";
                    case "ComboBoxTTBaselines":
                        return "???";
                    #endregion

                    #region Group New
                    case "buttonTTNewTaskOrMilestone":
                        return "???";
                    case "buttonTTNewTask":
                        return "???";
                    case "buttonTTNewMilestone":
                        return "???";
                    case "buttonTTNewLink":
                        return "???";
                    #endregion

                    #region Group Legend
                    case "TTGroupLegend":
                        return "???";
                    case "buttonTTConfigureLegend":
                        return "???";
                    case "GalleryTTLegend":
                        return "???";
                    #endregion

                    #region Group Resize Text
                    case "buttonTTReshapeText":
                        return "???";
                    case "buttonTTRotateText":
                        return "???";
                    #endregion

                    #region Group Link
                    case "buttonTTChangeCase":
                        return "???";
                    case "buttonTTReverseLink":
                        return "Reverse Ends";
                    #endregion

                    #region Drop Down Menu
                    case "MenuTTSelectLegend":
                        return "Apply Legend";
                    case "MenuTTLegendName":
                        return "Legend Name";
                    case "MenuTTLegendProperty":
                        return "Legend By";
                    #endregion

                    // The default case returns, so the empty string after the catch is reached
                    // only when reading the control id fails.
                    default:
                        return "???";
                }
            }
            catch (Exception err)
            {
                ExceptionHandler handler = new ExceptionHandler();
                handler.HandleException(err, "Ribbon1.IsChecked");
            }

            return "";
        }

        /// <summary>
        /// getPressed callback: the three property checkboxes take their ticked state from the
        /// document, either from a TimeTable shape cell or from a Connector layer cell. False is
        /// given for a non-drawing window, a missing page, an invalid document, a missing shape or
        /// layer, and any error.
        /// </summary>
        public bool GetPressed(Microsoft.Office.Core.IRibbonControl control)
        {
            try
            {
                Window window = control.Context as Window;

                if ((window == null) || window.Type != (int)VisWinTypes.visDrawing)
                {
                    return false;
                }

                if (window.Page == null)
                    return false;

                string id = control.Id;
                switch (id)
                {
                    case "checkBoxTTDataDate":
                        if (Globals.ThisAddIn.AppVm.IsValidDoc(Globals.ThisAddIn.Application.ActiveDocument))
                        {
                            Shape shape = Globals.ThisAddIn.Application.ActivePage.CreateSelection(
                                                                  VisSelectionTypes.visSelTypeByMaster, DefaultSelectMode,
                                                                  Globals.ThisAddIn.Application.ActiveDocument.Masters["TimeTable"]).PrimaryItem;
                            if (shape != null)
                            {
                                // Any non-zero cell value counts as ticked, so 1 gives true and 0
                                // gives false.
                                return Convert.ToBoolean(shape.CellsU["Prop.ShowDataDate"].ResultIU);
                            }
                        }
                        break;
                    // The layer is looked for first so that GetLayer is called only when a
                    // "Connector" layer is on the active page.
                    case "checkBoxTTImportedLinks":
                        if (Globals.ThisAddIn.AppVm.IsValidDoc(Globals.ThisAddIn.Application.ActiveDocument) &&
                                            Globals.ThisAddIn.AppVm.LayerExists(Globals.ThisAddIn.Application.ActivePage, "Connector"))
                        {
                            // Only layer cell 4 decides the tick, although OnPressedAction writes
                            // the same value to cells 4 and 5.
                            return Convert.ToBoolean(Globals.ThisAddIn.AppVm.GetLayer(Globals.ThisAddIn.Application.ActivePage, "Connector")[4].ResultIU);
                        }
                        break;
                    case "checkBoxTTProgress":
                        if (Globals.ThisAddIn.AppVm.IsValidDoc(Globals.ThisAddIn.Application.ActiveDocument))
                        {
                            Shape shape = Globals.ThisAddIn.Application.ActivePage.CreateSelection(
                                                                  VisSelectionTypes.visSelTypeByMaster, DefaultSelectMode,
                                                                  Globals.ThisAddIn.Application.ActiveDocument.Masters["TimeTable"]).PrimaryItem;
                            if (shape != null)
                            {
                                return Convert.ToBoolean(shape.CellsU["Prop.ShowProgress"].ResultIU);
                            }
                        }
                        break;

                    // Handled by IsChecked, which GetEnabled also calls to decide whether the
                    // slack threshold box can be used.
                    case "checkBoxTTHighlightCritical":
                        return IsChecked(control.Id);
                    default:
                        break;
                }
            }
            catch (Exception err)
            {
                ExceptionHandler handler = new ExceptionHandler();
                handler.HandleException(err, "Ribbon1.OnPressedAction", true);
            }
            return false;
        }

        /// <summary>
        /// Reads a checkbox state from the document when only the id is known. Only
        /// "checkBoxTTHighlightCritical" is handled; any other id gives false.
        /// </summary>
        private bool IsChecked(string controlId)
        {
            try
            {
                // The active window stands in for the missing control context, so the result
                // follows whichever window is active.
                Window window = Globals.ThisAddIn.Application.ActiveWindow;

                if (window == null || window.Type != (int)VisWinTypes.visDrawing || Globals.ThisAddIn.Application.ActivePage == null)
                {
                    return false;
                }

                if (controlId == "checkBoxTTHighlightCritical")
                {
                    #region Group Properties
                    if (Globals.ThisAddIn.AppVm.IsValidDoc(Globals.ThisAddIn.Application.ActiveDocument))
                    {
                        Shape shape = Globals.ThisAddIn.Application.ActivePage.CreateSelection(
                                                              VisSelectionTypes.visSelTypeByMaster, DefaultSelectMode,
                                                              Globals.ThisAddIn.Application.ActiveDocument.Masters["TimeTable"]).PrimaryItem;
                        if (shape != null)
                        {
                            // Non-zero ShowCritical counts as ticked, as with the other property
                            // cells.
                            return Convert.ToBoolean(shape.CellsU["Prop.ShowCritical"].ResultIU);
                        }
                    }
                    #endregion
                }
            }
            catch (Exception err)
            {
                ExceptionHandler handler = new ExceptionHandler();
                handler.HandleException(err, "Ribbon1.IsChecked");
            }
            return false;
        }


        /// <summary>
        /// onAction callback for the property checkboxes: the new state is written into the
        /// document, so GetPressed reads it back when Office refreshes. Nothing is written without
        /// a drawing window, an active page and a document that IsValidDoc accepts.
        /// </summary>
        public void OnPressedAction(Microsoft.Office.Core.IRibbonControl control, bool pressed)
        {
            try
            {
                Window window = control.Context as Window;

                if ((window == null) || window.Type != (int)VisWinTypes.visDrawing || Globals.ThisAddIn.Application.ActivePage == null)
                {
                    return;
                }

                string id = control.Id;
                switch (id)
                {
                    case "checkBoxTTDataDate":
                        if (Globals.ThisAddIn.AppVm.IsValidDoc(Globals.ThisAddIn.Application.ActiveDocument))
                        {
                            Shape shape = Globals.ThisAddIn.Application.ActivePage.CreateSelection(
                                                                  VisSelectionTypes.visSelTypeByMaster, DefaultSelectMode,
                                                                  Globals.ThisAddIn.Application.ActiveDocument.Masters["TimeTable"]).PrimaryItem;
                            if (shape != null)
                            {
                                // The boolean becomes a formula such as "=True" or "=False".
                                // FormulaForceU replaces the formula even when the cell is
                                // guarded.
                                shape.CellsU["Prop.ShowDataDate"].FormulaForceU = "=" + pressed.ToString();
                            }
                        }
                        break;
                    case "checkBoxTTImportedLinks":
                        if (Globals.ThisAddIn.AppVm.IsValidDoc(Globals.ThisAddIn.Application.ActiveDocument) &&
                                            Globals.ThisAddIn.AppVm.LayerExists(Globals.ThisAddIn.Application.ActivePage, "Connector"))
                        {
                            Layer layer = Globals.ThisAddIn.AppVm.GetLayer(Globals.ThisAddIn.Application.ActivePage, "Connector");
                            // The layer cells get "=1" or "=0" from the boolean, and both cell 4
                            // and cell 5 are kept to the same value.
                            layer[4].FormulaForceU = string.Format("={0}", Convert.ToInt32(pressed));
                            layer[5].FormulaForceU = string.Format("={0}", Convert.ToInt32(pressed));
                        }
                        break;
                    case "checkBoxTTProgress":
                        if (Globals.ThisAddIn.AppVm.IsValidDoc(Globals.ThisAddIn.Application.ActiveDocument))
                        {
                            Shape shape = Globals.ThisAddIn.Application.ActivePage.CreateSelection(
                                                                  VisSelectionTypes.visSelTypeByMaster, DefaultSelectMode,
                                                                  Globals.ThisAddIn.Application.ActiveDocument.Masters["TimeTable"]).PrimaryItem;
                            if (shape != null)
                            {
                                // As with ShowDataDate, FormulaForceU writes "=True" or "=False"
                                // even over a guarded formula.
                                shape.CellsU["Prop.ShowProgress"].FormulaForceU = "=" + pressed.ToString();
                            }
                        }
                        break;

                    case "checkBoxTTHighlightCritical":
                        #region Group Properties
                        if (Globals.ThisAddIn.AppVm.IsValidDoc(Globals.ThisAddIn.Application.ActiveDocument))
                        {
                            Shape shape = Globals.ThisAddIn.Application.ActivePage.CreateSelection(
                                                                  VisSelectionTypes.visSelTypeByMaster, DefaultSelectMode,
                                                                  Globals.ThisAddIn.Application.ActiveDocument.Masters["TimeTable"]).PrimaryItem;
                            if (shape != null)
                            {
                                // Unlike the other two shape cells, this one is written with
                                // FormulaU, which does not write over a guarded formula.
                                shape.CellsU["Prop.ShowCritical"].FormulaU = "=" + pressed.ToString();
                            }
                            // The edit box's enabled state depends on this checkbox through
                            // IsChecked, so Office is asked to refresh it. This happens even when
                            // no TimeTable shape was found, but only for a valid document.
                            ThisAddIn.e_ribbon.InvalidateControl("editBoxTTSlackThreshold");
                        }
                        #endregion
                        break;
                    default:
                        break;
                }
            }
            catch (Exception err)
            {
                ExceptionHandler handler = new ExceptionHandler();
                handler.HandleException(err, "Ribbon1.OnPressedAction", true);
            }
        }

        /// <summary>
        /// onAction callback for buttons: each id is passed on to AppVm or ThisAddIn. Generated
        /// legend buttons are recognised in the default case by their "legendItem_" prefix, and
        /// every error apart from link launches goes to the handler.
        /// </summary>
        public void OnAction(Microsoft.Office.Core.IRibbonControl control)
        {
            try
            {
                Window window = (Window)control.Context;
                string id = control.Id;
                #region Group Layout
                switch (id)
                {
                    // Each select button selects the shapes on one named layer; the link button
                    // uses the same "Connector" layer that the imported-links checkbox switches.
                    case "buttonSelectWBS":
                        Globals.ThisAddIn.AppVm.SelectByLayer("SummaryTasks");
                        break;
                    case "buttonSelectPills":
                        Globals.ThisAddIn.AppVm.SelectByLayer("Pills");
                        break;
                    case "buttonSelectActivities":
                        Globals.ThisAddIn.AppVm.SelectByLayer("Activities");
                        break;
                    case "buttonSelectTasks":
                        Globals.ThisAddIn.AppVm.SelectByLayer("Tasks");
                        break;
                    case "buttonSelectLinks":
                        Globals.ThisAddIn.AppVm.SelectByLayer("Connector");
                        break;
                    case "buttonTTLicence":
                        Globals.ThisAddIn.AppVm.DisplayLicence();
                        break;
                    case "buttonAbout":
                    case "buttonAbout2":
                    case "backstageButtonAbout":
                        Globals.ThisAddIn.AppVm.OpenAbout();
                        break;
                    case "buttonTTWebLink":
                    case "buttonRMWebLink":
                    case "buttonTTWebLink2":
                    case "buttonRMWebLink2":
                        // The address is read from the application settings and opened with
                        // Process.Start; an error while starting it is dropped without going
                        // through ExceptionHandler.
                        try
                        {
                            System.Diagnostics.Process.Start(AldeVio.Properties.Settings.Default.ProductUrl);
                        }
                        catch (Exception) { }
                        break;
                    case "buttonbVWebLink":
                    case "buttonbVWebLink2":
                        try
                        {
                            System.Diagnostics.Process.Start(AldeVio.Properties.Settings.Default.DeveloperUrl);
                        }
                        catch (Exception) { }
                        break;
                    #endregion

                    #region Group Data
                    // The import, configure and other document actions are carried out in
                    // ThisAddIn; GetEnabled decides when Office lets them be clicked.
                    case "BackstageButtonTTImportXML":
                    case "ButtonTTImportXML":
                        Globals.ThisAddIn.OnActionOpenImportDialog();
                        break;
                    case "buttonTTConfigure":
                        Globals.ThisAddIn.OnActionOpenConfigureDialog();
                        break;
                    case "buttonTTNewTimeTable":
                        Globals.ThisAddIn.OnActionNewTimeTable();
                        break;
                    case "buttonTTFit":
                        Globals.ThisAddIn.OnActionFitPageToTimeTable();
                        break;
                    case "buttonTTZoomSelected":
                        Globals.ThisAddIn.OnActionZoomSelectedDates();
                        break;
                    case "buttonTTWBSDisband":
                        Globals.ThisAddIn.OnActionWBSDisband();
                        break;
                    case "buttonTTWBSBand":
                        Globals.ThisAddIn.OnActionWBSBand();
                        break;
                    case "buttonTTOutlineWindow":
                        Globals.ThisAddIn.OnActionToggleExplorerWindow();
                        break;
                    case "buttonTTNewTask":
                        Globals.ThisAddIn.OnActionNewTask();
                        break;
                    case "buttonTTNewMilestone":
                        Globals.ThisAddIn.OnActionNewMilestone();
                        break;
                    case "buttonTTNewLink":
                        Globals.ThisAddIn.OnActionNewLink();
                        break;
                    case "buttonTTConfigureLegend":
                        Globals.ThisAddIn.OnActionOpenLegendDialog();
                        break;
                    case "buttonTTReshapeText":
                        Globals.ThisAddIn.OnActionReshapeText();
                        break;
                    case "buttonTTRotateText":
                        Globals.ThisAddIn.OnActionRotateText();
                        break;
                    case "buttonTTChangeCase":
                        Globals.ThisAddIn.OnActionChangeCase();
                        break;
                    case "buttonTTReverseLink":
                        Globals.ThisAddIn.OnActionReverseEnds();
                        break;
                    #endregion

                    #region Drop Down Menu
                    case "MenuTTSelectLegend":
                        Globals.ThisAddIn.OnActionSelectLegend();
                        break;
                    case "TTWebLink1":
                    case "TTWebLink2":
                        try
                        {
                            System.Diagnostics.Process.Start(AldeVio.Properties.Settings.Default.ProductUrl);
                        }
                        catch (Exception) { }
                        break;
                    #endregion

                    #region Default
                    default:
                        // The ids "legendName_NN" and "legendProperty_NN" from the other generated
                        // menus also reach this branch, but only ids starting with "legendItem_"
                        // are acted on.
                        if (control.Id.StartsWith("legendItem_"))
                        {
                            // The number after the underscore is parsed from its zero-padded form,
                            // so "legendItem_03" gives 3 and "legendItem_100" gives 100.
                            int id_num = Convert.ToInt32(control.Id.Split('_').GetValue(1));
                            // Ids start from 01, so 3 selects Items[2]. GetContent builds the menu
                            // from AppVm.GetLegend(), and this lookup reads the active page's
                            // legend, so the number finds the clicked item only while both lists
                            // hold the same items in the same order.
                            Globals.ThisAddIn.OnActionApplyLegend(Globals.ThisAddIn.AppVm.ActiveDocumentVm.ActivePageVm.LegendVm.Items[id_num-1].Name);
                        }
                        break;
                    #endregion
                }
            }
            catch (Exception err)
            {
                ExceptionHandler handler = new ExceptionHandler();
                handler.HandleException(err, "Ribbon1.OnAction");
            }
        }

        /// <summary>
        /// getScreentip callback mapping control ids to fixed tip strings. Ids not listed get
        /// "????", and an error gives an empty string.
        /// </summary>
        public string GetScreentip(Microsoft.Office.Core.IRibbonControl control)
        {
            try
            {
                string id = control.Id;
                switch (id)
                {
                    #region Group Data
                    case "ButtonTTImportXML":
                        return "???";
                    case "ButtonTTImportP6":
                        return "???";
                    case "ButtonTTSynchronizeTo":
                        return "???";
                    case "ButtonTTSynchronizeFrom":
                        return "???";
                    case "SplitButtonTTExport":
                        return "???";
                    case "ButtonTTExportXML":
                        return "???";
                    case "ButtonTTExportP6":
                        return "???";
                    #endregion

                    #region Group Layout
                    case "buttonTTConfigure":
                        return "???";
                    case "buttonTTNewTimeTable":
                        return "???";
                    case "buttonTTResetLayout":
                        return "???";
                    #endregion

                    #region Group Properties
                    case "checkBoxTTDataDate":
                        return "???";
                    case "checkBoxTTImportedLinks":
                        return "???";
                    case "checkBoxTTProgress":
                        return "???";
                    case "checkBoxTTHighlightCritical":
                        return "???";
                    #endregion

                    #region Group WBS
                    case "buttonTTWBSDisband":
                        return "???";
                    case "buttonTTWBSBand":
                        return "???";
                    case "buttonTTWBSNewChild":
                        return "???";
                    case "buttonTTWBSNewSibling":
                        return "???";
                    case "buttonTTOutlineWindow":
                        return "Toggle the WBS Outline Window";
                    #endregion

                    #region Group Baseline
                    case "buttonTTSaveNewBaseline":
                        return "???";
                    case "ComboBoxTTBaselines":
                        return "???";
                    #endregion

                    #region Group New
                    case "buttonTTNewTaskOrMilestone":
                        return "???";
                    case "buttonTTNewTask":
                        return "???";
                    case "buttonTTNewMilestone":
                        return "???";
                    case "buttonTTNewLink":
                        return "???";
                    #endregion

                    #region Group Legend
                    case "TTGroupLegend":
                        return "???";
                    case "buttonTTConfigureLegend":
                        return "???";
                    case "GalleryTTLegend":
                        return "???";
                    #endregion

                    #region Group Resize Text
                    case "buttonTTReshapeText":
                        return "???";
                    case "buttonTTRotateText":
                        return "???";
                    #endregion

                    #region Group Link
                    case "buttonTTChangeCase":
                        return "???";
                    case "buttonTTReverseLink":
                        return "???";
                    #endregion
                    default:
                        return "????";
                }
            }
            catch (Exception err)
            {
                ExceptionHandler handler = new ExceptionHandler();
                handler.HandleException(err, "Ribbon1.GetVisible");
            }
            return "";
        }

        /// <summary>
        /// The supertip is always the same text as the screentip.
        /// </summary>
        public string GetSupertip(Microsoft.Office.Core.IRibbonControl control)
        {
            return GetScreentip(control);
        }

        /// <summary>
        /// getVisible callback. Nothing is visible without a drawing window showing a page. The two
        /// custom tabs also need an active drawing window and a valid active document, while every
        /// other listed control is always visible. Unlisted ids and errors give false.
        /// </summary>
        public bool GetVisible(Microsoft.Office.Core.IRibbonControl control)
        {
            try
            {
                Window window = control == null ? null : control.Context as Window;

                if ((window == null) || window.Type != (int)VisWinTypes.visDrawing)
                {
                    return false;
                }

                if (window.Page == null)
                    return false;

                string id = control.Id;
                switch (id)
                {
                    #region Ribbon Tabs
                    // The tabs check both the context window and Application.ActiveWindow, so they
                    // are hidden whenever either one is not a drawing window.
                    case "TabAldeVio":
                        if (Globals.ThisAddIn.Application.ActiveDocument == null)
                            return false;
                        if (Globals.ThisAddIn.Application.ActiveWindow.Type != (int)VisWinTypes.visDrawing)
                            return false;
                        return Globals.ThisAddIn.AppVm.IsValidDoc(Globals.ThisAddIn.Application.ActiveDocument);
                    case "TabRMTasks":
                        if (Globals.ThisAddIn.Application.ActiveDocument == null)
                            return false;
                        if (Globals.ThisAddIn.Application.ActiveWindow.Type != (int)VisWinTypes.visDrawing)
                            return false;
                        return Globals.ThisAddIn.AppVm.IsValidDoc(Globals.ThisAddIn.Application.ActiveDocument);
                    #endregion

                    #region Group Data
                    // Once the tab is visible these controls are always shown; whether they can be
                    // used is left to GetEnabled.
                    case "BackstageButtonTTImportXML":
                    case "ButtonTTImportXML":
                        return true;
                    case "BackstageButtonTTImportP6":
                    case "ButtonTTImportP6":
                        return true;
                    case "ButtonTTSynchronizeTo":
                        return true;
                    case "ButtonTTSynchronizeFrom":
                        return true;
                    case "SplitButtonTTExport":
                        return true;
                    case "ButtonTTExportXML":
                        return true;
                    case "ButtonTTExportP6":
                        return true;
                    #endregion

                    #region Group Layout
                    case "buttonTTConfigure":
                        return true;
                    case "buttonTTNewTimeTable":
                        return true;
                    case "buttonTTResetLayout":
                        return true;
                    #endregion

                    #region Group Properties
                    case "checkBoxTTDataDate":
                        return true;
                    case "checkBoxTTImportedLinks":
                        return true;
                    case "checkBoxTTProgress":
                        return true;
                    case "checkBoxTTHighlightCritical":
                        return true;
                    #endregion

                    #region Group WBS
                    case "buttonTTWBSDisband":
                        return true;
                    case "buttonTTWBSBand":
                        return true;
                    case "buttonTTWBSNewChild":
                        return true;
                    case "buttonTTWBSNewSibling":
                        return true;
                    case "buttonTTOutlineWindow":
                        return true;
                    #endregion

                    #region Group Baseline
                    case "buttonTTSaveNewBaseline":
                        return true;
                    case "ComboBoxTTBaselines":
                        return true;
                    #endregion

                    #region Group New
                    case "buttonTTNewTaskOrMilestone":
                        return true;
                    case "buttonTTNewTask":
                        return true;
                    case "buttonTTNewMilestone":
                        return true;
                    case "buttonTTNewLink":
                        return true;
                    #endregion

                    #region Group Legend
                    case "TTGroupLegend":
                        return true;
                    case "buttonTTConfigureLegend":
                        return true;
                    case "GalleryTTLegend":
                        return true;
                    #endregion

                    #region Group Resize Text
                    case "buttonTTReshapeText":
                        return true;
                    case "buttonTTRotateText":
                        return true;
                    #endregion

                    #region Group Link
                    case "buttonTTChangeCase":
                        return true;
                    case "buttonTTReverseLink":
                        return true;
                    #endregion

                    #region Dropdown Menu
                    case "MenuTTLegendName":
                        return true;
                    case "MenuTTLegendProperty":
                        return true;
                    #endregion

                    // Unlisted ids reach the final false, so a control that uses this callback and
                    // is not named here is hidden.
                    default:
                        break;
                }
            }
            catch (Exception err)
            {
                ExceptionHandler handler = new ExceptionHandler();
                handler.HandleException(err, "Ribbon1.GetVisible");
            }
            return false;
        }

        /// <summary>
        /// getImage callback for generated legend buttons: paints a 48 by 48 swatch in the colour
        /// stored in the button's tag by GetDynamicMenuAttributes, and returns null if the tag
        /// cannot be parsed.
        /// </summary>
        public Bitmap GetFilledRectangle(Microsoft.Office.Core.IRibbonControl control)
        {
            try
            {
                int ImgHeight = 48;
                int ImgWidth = 48;

                // A 24-bit RGB format has no alpha channel, so the swatch is always fully opaque.
                Bitmap bitmap = new Bitmap(ImgWidth, ImgHeight, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                // The tag is expected to hold "red,green,blue" as built in GetDynamicMenu;
                // "255,128,0" gives an orange swatch. A missing part or a value that is not a
                // number makes Convert or GetValue throw, and FromArgb throws for a value outside
                // 0 to 255.
                string[] color = control.Tag.Split(',');
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    using (SolidBrush brush = new SolidBrush(System.Drawing.Color.FromArgb(255, Convert.ToInt32(color.GetValue(0)), Convert.ToInt32(color.GetValue(1)), Convert.ToInt32(color.GetValue(2)))))
                    {
                        g.FillRectangle(brush, new System.Drawing.Rectangle(0, 0, ImgWidth, ImgHeight));
                    }
                    // Returning from inside the using disposes the Graphics object only; the
                    // bitmap itself goes back to Office.
                    return bitmap;
                }
            }
            catch (Exception err)
            {
                ExceptionHandler handler = new ExceptionHandler();
                handler.HandleException(err, "Ribbon1.GetFilledRectangle");
            }
            return null;
        }

        /// <summary>
        /// getImage callback for fixed controls: maps ids to image files in the assembly's
        /// resources. Unlisted ids give null, and so does a failed load, through GetResourceImage.
        /// </summary>
        public Bitmap GetImage(Microsoft.Office.Core.IRibbonControl control)
        {
            try
            {
                string id = control.Id;
                switch (id)
                {
                    case "ImageLogo":
                        return GetResourceImage("RM TimeTable Splash.png");
                    case "buttonRMWebLink":
                    case "buttonRMWebLink2":
                    case "ImageRMLogo":
                        return GetResourceImage("TimeTableLogoSquare.png");
                    case "buttonTTWebLink":
                    case "buttonTTWebLink2":
                    case "ImageTTLogo":
                        return GetResourceImage("TimeTableLogoSquare.png");
                    case "buttonbVWebLink":
                    case "buttonbVWebLink2":
                    case "ImagebVLogo":
                        return GetResourceImage("minoVexLogo.png");
                    case "buttonTTOutlineWindow":
                        return GetResourceImage("TimeTableLogoSquare.png");
                    case "MenuTTSelectLegend":
                        return GetResourceImage("TimeTableLogoSquare.png");
                    case "buttonAbout":
                    case "buttonAbout2":
                    case "backstageButtonAbout":
                        return GetResourceImage("TimeTableLogoSquare.png");
                    default:
                        return null;
                }
            }
            catch (Exception err)
            {
                ExceptionHandler handler = new ExceptionHandler();
                handler.HandleException(err, "Ribbon1.GetImage");
            }
            return null;
        }


        /// <summary>
        /// getContent callback for the three dynamic legend menus: returns menu XML built from
        /// AppVm.GetLegend(), or an empty string when there is no legend, for other ids, or after
        /// an error.
        /// </summary>
        public string GetContent(Microsoft.Office.Core.IRibbonControl control)
        {
            try
            {
                string id = control.Id;
                switch (id)
                {
                    case "MenuTTSelectLegend":
                        // Type 2 lists the legend items with colour swatches, type 0 lists names
                        // and type 1 lists properties, as GetDynamicMenu expects.
                        AldeVio.ViewModel.LegendVm legend = Globals.ThisAddIn.AppVm.GetLegend();
                        if (legend == null)
                            return "";
                        return GetDynamicMenu(legend, 2);
                    case "MenuTTLegendName":
                        AldeVio.ViewModel.LegendVm legendNames = Globals.ThisAddIn.AppVm.GetLegend();
                        if (legendNames == null)
                            return "";
                        return GetDynamicMenu(legendNames, 0);
                    case "MenuTTLegendProperty":
                        AldeVio.ViewModel.LegendVm legendProp = Globals.ThisAddIn.AppVm.GetLegend();
                        if (legendProp == null)
                            return "";
                        return GetDynamicMenu(legendProp, 1);
                    default:
                        return "";
                }
            }
            catch (Exception err)
            {
                ExceptionHandler handler = new ExceptionHandler();
                handler.HandleException(err, "Ribbon1.GetContent");
            }
            return "";
        }

        // Utilities

        private Bitmap GetResourceImage(string image)
        {
            // This is a pack URI into the WPF resources of the AldeVio assembly. If the resource
            // is missing, the lookup fails and the handler below returns null.
            Uri uri = new Uri("/AldeVio;component/Images/" + image, UriKind.Relative);
            try
            {
                // A bitmap made from a stream needs that stream for its whole life, so a copy is
                // made while the stream is open and returned; it outlives the stream.
                using (Stream s = System.Windows.Application.GetResourceStream(uri).Stream)
                using (System.Drawing.Bitmap streamed = new System.Drawing.Bitmap(s))
                {
                    return new System.Drawing.Bitmap(streamed);
                }
            }
            catch (Exception err)
            {
                ExceptionHandler handler = new ExceptionHandler();
                handler.HandleException(err, "Ribbon1.GetResourceImage");
            }
            return null;
        }
        /// <summary>
        /// Searches the assembly's embedded resources for a name that matches without regard to
        /// case and returns its full text, so "aldevio.ribbon1.xml" would find
        /// "AldeVio.Ribbon1.xml". If nothing matches, or on any error, it returns an empty string.
        /// </summary>
        private static string GetResourceText(string resourceName)
        {
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                string[] resourceNames = asm.GetManifestResourceNames();
                for (int i = 0; i < resourceNames.Length; ++i)
                {
                    // The first name that matches is read and returned at once, so later resources
                    // are never looked at.
                    if (string.Compare(resourceName, resourceNames[i], StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        using (StreamReader resourceReader = new StreamReader(asm.GetManifestResourceStream(resourceNames[i])))
                        {
                            if (resourceReader != null)
                            {
                                return resourceReader.ReadToEnd();
                            }
                        }
                    }
                }
            }
            catch (Exception err)
            {
                ExceptionHandler handler = new ExceptionHandler();
                handler.HandleException(err, "Ribbon1.GetResourceText");
            }
            return "";
        }

        /// <summary>
        /// Reports whether the child window captioned "TT" of any window showing the given document
        /// is visible. The first such window found decides; a null document, no match or an error
        /// gives false.
        /// </summary>
        public static bool IsExplorerWindowOpen(Document document)
        {
            try
            {
                if (document != null)
                {
                    foreach (Window docWindow in document.Application.Windows)
                    {
                        if (docWindow.Document == document)
                        {
                            // Only the child windows of the document's own windows are searched,
                            // not the top-level window list.
                            foreach (Window window in docWindow.Windows)
                            {
                                // The window is found by its caption alone, so another child
                                // window with the caption "TT" would be taken as this one.
                                if (window.Caption == "TT")
                                {
                                    return window.Visible;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception err)
            {
                ExceptionHandler handler = new ExceptionHandler();
                handler.HandleException(err, "Ribbon1.IsExplorerWindowOpen");
            }
            return false;
        }

        // Dynamic Menu

        //0:Name; 1:Property; 2:Legend
        private string GetDynamicMenu(AldeVio.ViewModel.LegendVm legend, byte type)
        {
            // Wraps the generated buttons in a menu element in the customUI namespace, which
            // Office's dynamicMenu content must use. Even after an error, the closing tag below is
            // still appended, so Office always receives a whole element, though it may be empty.
            StringBuilder DynamicMenu = new StringBuilder("<menu xmlns=\"http://schemas.microsoft.com/office/2009/07/customui\" >");
            try
            {
                switch (type)
                {
                    case 0:
                        DynamicMenu.Append(GetDynamicMenuAttributes(legend.Names.ToList(), type, null));
                        break;
                    case 1:
                        DynamicMenu.Append(GetDynamicMenuAttributes(legend.Properties.ToList(), type, null));
                        break;
                    case 2:
                        // The names and the colour strings are built from one Items sequence in
                        // one order, so position i of each refers to the same item; an item with
                        // Red 255, Green 0 and Blue 0 gives the tag "255,0,0".
                        DynamicMenu.Append(GetDynamicMenuAttributes(legend.Items.Select(l => l.Name).ToList(),
                                                                    type,
                                                                    legend.Items.Select(l => l.Red.ToString()+ "," + l.Green.ToString() + "," + l.Blue.ToString()).ToArray()));
                        break;
                }
            }
            catch (Exception err)
            {
                ExceptionHandler handler = new ExceptionHandler();
                handler.HandleException(err, "Ribbon1.GetDynamicMenu");
            }
            // Appended outside the try so the XML stays well formed when the attribute step has
            // failed and added nothing.
            DynamicMenu.Append("</menu>");
            return DynamicMenu.ToString();
        }

        /// <summary>
        /// Builds a gallery element in the customUI namespace whose buttons use the same
        /// "legendItem_NN" numbering as the legend menu, so OnAction would apply the same legend
        /// item for either.
        /// </summary>
        private string GetDynamicGallery(AldeVio.ViewModel.LegendVm legend)
        {
            StringBuilder DynamicGallery = new StringBuilder("<gallery xmlns=\"http://schemas.microsoft.com/office/2009/07/customui\" id=\"legendGallery\" Label=\"Legend\" >");
            try
            {
                // Only the item names are passed; gallery buttons carry no colour tag and so do
                // not use GetFilledRectangle.
                DynamicGallery.Append(GetDynamicGalleryAttributes(legend.Items.Select(l => l.Name).ToList()));
            }
            catch (Exception err)
            {
                ExceptionHandler handler = new ExceptionHandler();
                handler.HandleException(err, "Ribbon1.GetDynamicGallery");
            }
            DynamicGallery.Append("</gallery>");
            return DynamicGallery.ToString();
        }

        //0:Name; 1:Property; 2:Legend
        private string GetDynamicMenuAttributes(List<string> items, byte type, Array colors)
        {
            // Turns a list of strings into button elements, with the id prefix picked by type: 0
            // gives "legendName_", 1 gives "legendProperty_" and 2 gives "legendItem_". Any other
            // type leaves the prefix empty. Every button calls OnAction. Only type 2 adds a colour
            // tag and the GetFilledRectangle image, and it needs a colours array at least as long
            // as the items.
            try
            {
                int i = 0;
                string controlId = "";
                switch (type)
                {
                    case 0:
                        controlId = "legendName_";
                        break;
                    case 1:
                        controlId = "legendProperty_";
                        break;
                    case 2:
                        controlId = "legendItem_";
                        break;
                }
                StringBuilder DynamicMenuAttributes = new StringBuilder("");
                foreach (string item in items)
                {
                    DynamicMenuAttributes.Append("<button id=\"");
                    DynamicMenuAttributes.Append(controlId ?? "");
                    // Numbering starts at 1 and has at least two digits, so the third item becomes
                    // "legendItem_03" and the hundredth becomes "legendItem_100", which OnAction
                    // parses back to 100.
                    DynamicMenuAttributes.Append((i+1).ToString("00"));
                    DynamicMenuAttributes.Append("\" ");
                    if (type == 2)
                    {
                        DynamicMenuAttributes.Append(" tag=\"");
                        // The colour for the item at the same position is written unescaped; the
                        // "r,g,b" strings hold only digits and commas, so no escaping is needed.
                        DynamicMenuAttributes.Append(colors.GetValue(i));
                        DynamicMenuAttributes.Append("\" ");
                    }
                    DynamicMenuAttributes.Append(" label=\"");
                    // Names are XML-escaped because they go into an attribute; "R&D" is written as
                    // "R&amp;D", and a quote in a name cannot end the label early.
                    DynamicMenuAttributes.Append(System.Security.SecurityElement.Escape(item));
                    DynamicMenuAttributes.Append("\" onAction=\"OnAction\" ");
                    // For a type 0 item named "Alpha" the finished element is a button with id
                    // "legendName_01", label "Alpha" and onAction "OnAction", with no tag or
                    // image.
                    if (type == 2)
                    {
                        DynamicMenuAttributes.Append(" getImage=\"");
                        DynamicMenuAttributes.Append("GetFilledRectangle");
                        DynamicMenuAttributes.Append("\" />");
                    }
                    else
                    {
                        DynamicMenuAttributes.Append(" />");
                    }
                    i++;
                }
                return DynamicMenuAttributes.ToString();
            }
            catch (Exception err)
            {
                ExceptionHandler handler = new ExceptionHandler();
                handler.HandleException(err, "Ribbon1.GetDynamicMenuAttributes");
            }
            return "";
        }

        /// <summary>
        /// Builds gallery buttons like the legend-item menu buttons, but each one shows a built-in
        /// Office image instead of a colour swatch and carries its escaped name as the tag.
        /// </summary>
        private string GetDynamicGalleryAttributes(List<string> items)
        {
            try
            {
                int i = 0;
                string controlId = "legendItem_";
                StringBuilder DynamicGalleryAttributes = new StringBuilder("");
                foreach (string item in items)
                {
                    DynamicGalleryAttributes.Append("<button id=\"");
                    DynamicGalleryAttributes.Append(controlId ?? "");
                    DynamicGalleryAttributes.Append((i + 1).ToString("00"));
                    DynamicGalleryAttributes.Append("\" tag=\"");
                    // The tag holds the escaped item name rather than a colour string; OnAction
                    // never reads it, since it finds the item from the number in the id.
                    DynamicGalleryAttributes.Append(System.Security.SecurityElement.Escape(item));
                    DynamicGalleryAttributes.Append("\" label=\"");
                    DynamicGalleryAttributes.Append(System.Security.SecurityElement.Escape(item));
                    // imageMso names an icon built into Office, so no getImage callback is called
                    // for these buttons.
                    DynamicGalleryAttributes.Append("\" onAction=\"OnAction\" imageMso=\"");
                    DynamicGalleryAttributes.Append("GoToBookmark");
                    DynamicGalleryAttributes.Append("\" />");
                    i++;
                }
                return DynamicGalleryAttributes.ToString();
            }
            catch (Exception err)
            {
                ExceptionHandler handler = new ExceptionHandler();
                handler.HandleException(err, "Ribbon1.GetDynamicGalleryAttributes");
            }
            return "";
        }
    }
}
