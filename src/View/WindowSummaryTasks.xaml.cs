/*
 * Lists summary tasks in a grid for either a parent summary task or a project, whose text forms
 * the window title. The zoom and select buttons take the row button's DataContext, build the shape
 * name WBS_ followed by it, and ask the Visio helpers to zoom to or select that shape; failures go
 * to the exception handler. OK sets a true dialog result and hides the window.
 */
using AldeVio.Util;
using AldeVio.ViewModel;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace AldeVio.View
{
    /// <summary>
    /// Interaction logic for WindowSummaryTasks.xaml
    /// </summary>
    public partial class WindowSummaryTasks : Window
    {
        public WindowSummaryTasks()
        {
            InitializeComponent();
        }

        public WindowSummaryTasks(SummaryTaskVm summaryTask, List<SummaryTaskVm> tasks)
        {
            InitializeComponent();

            DataContext = summaryTask;
            // The title uses the summary task's string conversion.
            Title = "Summary Tasks for " + summaryTask;

            _dataGrid.ItemsSource = tasks;
        }
            public WindowSummaryTasks(ProjectVm project, List<SummaryTaskVm> tasks)
        {
            InitializeComponent();

            DataContext = project;
            Title = "Summary Tasks for " + project;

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
                object summaryTaskId = button.DataContext;

                // The DataContext text must match the part of the WBS shape name after the prefix.
                VisiHelperFunctions.ZoomToShapeByName(string.Format("WBS_{0}", summaryTaskId));
            }
            catch (Exception ex)
            {
                new ExceptionHandler().HandleException(ex, "WindowSummaryTasks.ButtonZoom_Click", true);
            }
        }

        private void ButtonSelect_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Button button = (Button)sender;
                object summaryTaskId = button.DataContext;

                VisiHelperFunctions.SelectShapeByName(string.Format("WBS_{0}", summaryTaskId));
            }
            catch (Exception ex)
            {
                new ExceptionHandler().HandleException(ex, "WindowSummaryTasks.ButtonSelect_Click", true);
            }
        }
    }
}
