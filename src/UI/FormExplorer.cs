using System.Windows.Forms;
using AldeVio.ViewModel;

namespace AldeVio.UI
{
    /// <summary>
    /// The form that AnchorBarsUsage docks into a Visio anchor window. It hosts the WPF explorer
    /// control.
    /// </summary>
    public partial class FormExplorer : Form
    {
        private Microsoft.Office.Interop.Visio.Application _parentVisioApplication;

        public FormExplorer()
        {
            InitializeComponent();
        }

        public Microsoft.Office.Interop.Visio.Application ParentVisioApplication
        {
            get { return _parentVisioApplication; }
            set { _parentVisioApplication = value; }
        }

        /// <summary>
        /// Binds the explorer to the document's project. The explorer scans the active page when
        /// it is loaded.
        /// </summary>
        public void SetDocument(DocumentVm documentVm)
        {
            userControlExplorer.DataContext = documentVm.Project;
        }
    }
}
