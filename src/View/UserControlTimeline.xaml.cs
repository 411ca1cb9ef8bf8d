using System.Windows.Controls;

namespace AldeVio.View
{
    /// <summary>
    /// Interaction logic for UserControlTimeline.xaml
    /// </summary>
    public partial class UserControlTimeline : UserControl
    {
        /// <summary>
        /// Shows the timetable settings of the TimeTableVm that is set as its DataContext.
        /// </summary>
        public UserControlTimeline()
        {
            InitializeComponent();
        }
    }
}
