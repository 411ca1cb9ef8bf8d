/*
 * Shows a timeline window whose data context and title come from either a summary task or a
 * project view model; OK reports a true dialog result and hides the window.
 */
using AldeVio.ViewModel;
using System;
using System.Windows;
using System.Windows.Controls;

namespace AldeVio.View
{
    /// <summary>
    /// Interaction logic for WindowViewTimeLine.xaml
    /// </summary>
    public partial class WindowViewTimeLine : Window
    {
        public bool IsBusy { get; set; }
        public WindowViewTimeLine()
        {
            InitializeComponent();
        }

        public WindowViewTimeLine(SummaryTaskVm summaryTask)
        {
            InitializeComponent();
            // The task is flagged busy before binding, and IsBusy only copies that value once, so
            // later changes on the task don't update it.
            summaryTask.IsBusy = true;
            
            DataContext = summaryTask;
            IsBusy = summaryTask.IsBusy;
            Title = summaryTask.Name;
        }


        public WindowViewTimeLine(ProjectVm project)
        {
            InitializeComponent();
            DataContext = project;
            Title = project.Title;
        }

        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Hide();
        }

        private void ButtonTest_Click(object sender, RoutedEventArgs e)
        {
            // Prints the clicked element's Name, so one handler can serve several buttons.
            Console.WriteLine(((FrameworkElement)sender).Name);
        }
    }
}
