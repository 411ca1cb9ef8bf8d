using System;
using Microsoft.Office.Core;
using AldeVio.Util;
using AldeVio.ViewModel;

namespace AldeVio
{
    /// <summary>
    /// The add-in that Visio loads. At start-up it creates the one ApplicationVm for the host
    /// application; the ribbon actions are handed on to that view model.
    /// </summary>
    public partial class ThisAddIn
    {
        // Set by Ribbon1.Ribbon_Load, used to invalidate ribbon controls.
        public static Microsoft.Office.Core.IRibbonUI e_ribbon;

        private ApplicationVm _appVm;
        public ApplicationVm AppVm
        {
            get { return _appVm; }
        }

        private void ThisAddIn_Startup(object sender, System.EventArgs e)
        {
            try
            {
                _appVm = new ApplicationVm(Application);
            }
            catch (Exception ex)
            {
                ExceptionHandler eh = new ExceptionHandler();
                eh.HandleException(ex, "ThisAddIn.ThisAddIn_Startup", false);
            }
        }

        private void ThisAddIn_Shutdown(object sender, System.EventArgs e)
        {
        }

        protected override IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            return new Ribbon1();
        }

        public bool IsLicensed()
        {
            return AppVm.IsLicensed;
        }

        // Ribbon actions =========================
        // The import and configure dialogs open on Visio's next idle event (NoEventsPending).
        public void OnActionOpenImportDialog()
        {
            AppVm.RequestOpenImportDialog();
        }

        public void OnActionOpenConfigureDialog()
        {
            AppVm.RequestOpenConfigureDialog();
        }

        public void OnActionNewTimeTable()
        {
            AppVm.NewTimeTable();
        }

        public void OnActionFitPageToTimeTable()
        {
            AppVm.FitPageToTimeTable();
        }

        public void OnActionZoomSelectedDates()
        {
            AppVm.ZoomSelectedDates();
        }

        public void OnActionNewTask()
        {
            AppVm.NewTask();
        }

        public void OnActionNewMilestone()
        {
            AppVm.NewMilestone();
        }

        public void OnActionNewLink()
        {
            AppVm.NewLink();
        }

        public void OnActionOpenLegendDialog()
        {
            AppVm.OpenLegendDialog();
        }

        public void OnActionReshapeText()
        {
            AppVm.ReshapeText();
        }

        public void OnActionRotateText()
        {
            AppVm.RotateText();
        }

        public void OnActionChangeCase()
        {
            AppVm.ChangeCase();
        }

        public void OnActionReverseEnds()
        {
            AppVm.ReverseEnds();
        }

        public void OnActionApplyLegend(string legendItem)
        {
            AppVm.ApplyLegend(legendItem);
        }

        // These act on the view model of the active document, looked up first.
        public void OnActionWBSBand()
        {
            AppVm.LookUpActiveDocumentVm()?.WBSBand();
        }

        public void OnActionWBSDisband()
        {
            AppVm.LookUpActiveDocumentVm()?.WBSDisband();
        }

        public void OnActionToggleExplorerWindow()
        {
            AppVm.LookUpActiveDocumentVm()?.ToggleExplorerWindow();
        }

        public void OnActionSelectLegend()
        {
            AppVm.LookUpActiveDocumentVm()?.SelectLegend();
        }

        public void OnActionResetText()
        {
            AppVm.LookUpActiveDocumentVm()?.ResetText();
        }

        #region VSTO generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InternalStartup()
        {
            this.Startup += new System.EventHandler(ThisAddIn_Startup);
            this.Shutdown += new System.EventHandler(ThisAddIn_Shutdown);
        }

        #endregion
    }
}
