/*
 * Lists milestones or activities in a grid for a summary task or a project. Both constructors take
 * the title from the first task in the list and bind the list to the grid. The zoom and select
 * buttons turn a row button's DataContext into a TASK_ shape name and call the Visio helpers,
 * passing failures to the exception handler. OK sets a true dialog result and hides the window.
 */
using AldeVio.Util;
using AldeVio.ViewModel;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Linq;

namespace AldeVio.View
{
    /// <summary>
    /// Interaction logic for WindowTasks.xaml
    /// </summary>
    public partial class WindowTasks : Window
    {
        public WindowTasks()
        {
            InitializeComponent();
        }

        public WindowTasks( SummaryTaskVm summaryTask, List<TaskVm> tasks)
        {
            InitializeComponent();

            DataContext = summaryTask;

            // The first task decides the title for the whole list, so a list mixing milestones and
            // activities is titled by whichever comes first.
            if (tasks.FirstOrDefault().Milestone)
            {
                Title = "Milestones for " + summaryTask;
            }
            else
            {
                Title = "Activities for " + summaryTask;
            }

            _dataGrid.ItemsSource = tasks;
        }

        public WindowTasks(ProjectVm project, List<TaskVm> tasks)
        {
            InitializeComponent();

            DataContext = project;

            // Same title rule as the summary task constructor, with the project's text in the
            // title.
            if (tasks.FirstOrDefault().Milestone)
            {
                Title = "Milestones for " + project;
            }
            else
            {
                Title = "Activities for " + project;
            }

            _dataGrid.ItemsSource = tasks;
        }

        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Hide();
        }

        private void ButtonZoom_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Button button = (Button)sender;
                object taskId = button.DataContext;

                // Task shapes are named TASK_ followed by the task's UID (TaskVm.ShapeName), so the
                // button's DataContext as text must be that UID.
                VisiHelperFunctions.ZoomToShapeByName(string.Format("TASK_{0}", taskId));
            }
            catch (Exception ex)
            {
                new ExceptionHandler().HandleException(ex, "WindowTasks.ButtonZoom_Click", true);
            }
        }

        private void ButtonSelect_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Button button = (Button)sender;
                object taskId = button.DataContext;

                // Builds the same name as the zoom button, so both act on the same shape.
                VisiHelperFunctions.SelectShapeByName(string.Format("TASK_{0}", taskId) );
            }
            catch (Exception ex)
            {
                new ExceptionHandler().HandleException(ex, "WindowTasks.ButtonSelect_Click", true);
            }
        }
    }
}
