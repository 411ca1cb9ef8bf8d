/*
 * Splash window that, when given an ApplicationVm, binds to it as DataContext and sets its
 * open-browser command flag before the window is shown. The OK and close buttons both just close
 * the window.
 */
using AldeVio.Util;
using AldeVio.ViewModel;
using System;
using System.Deployment.Application;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using Window = System.Windows.Window;

namespace AldeVio.View
{
    /// <summary>
    /// Interaction logic for WindowSplash.xaml
    /// </summary>
    public partial class WindowSplash : Window
    {
        public ApplicationVm AppVm;

        public WindowSplash()
        {
            InitializeComponent();
        }

        public WindowSplash(ApplicationVm appVm)
        {
            InitializeComponent();
            this.AppVm = appVm;
            // The view model becomes the binding source for the window's XAML.
            this.DataContext = this.AppVm;

            // Set in the constructor, before the window shows; the parameterless constructor sets
            // neither this flag nor DataContext.
            this.AppVm.CanExecuteCommandOpenBrowser = true;
        }


        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Each [0] lookup throws if the assembly lacks that attribute, and the catch below
                // reports it.
                Assembly assem = Assembly.GetExecutingAssembly();

                AssemblyTitleAttribute title = (AssemblyTitleAttribute)assem.GetCustomAttributes(typeof(AssemblyTitleAttribute), false)[0];
                AssemblyProductAttribute product = (AssemblyProductAttribute)assem.GetCustomAttributes(typeof(AssemblyProductAttribute), false)[0];
                AssemblyCopyrightAttribute copyright = (AssemblyCopyrightAttribute)assem.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false)[0];
                AssemblyCompanyAttribute company = (AssemblyCompanyAttribute)assem.GetCustomAttributes(typeof(AssemblyCompanyAttribute), false)[0];
                AssemblyDescriptionAttribute description = (AssemblyDescriptionAttribute)assem.GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false)[0];
                Version version = assem.GetName().Version;

                // ApplicationDeployment.CurrentDeployment can be read only in a network-deployed
                // run, hence the early return.
                if (!ApplicationDeployment.IsNetworkDeployed)
                    return;
                ApplicationDeployment d = ApplicationDeployment.CurrentDeployment;
            }
            catch (System.Exception ex)
            {
                var eh = new ExceptionHandler();
                eh.HandleException(ex, "WindowSplash.UserControl_Loaded", true);
            }

        }

        private void ButtonClose_OnClick(object sender, RoutedEventArgs e)
        {
            // A Window is the root of its tree and has no parent, so it closes itself.
            this.Close();
        }


        #region Button methods

        /// <summary>
        /// OK and close both end the splash by closing this window.
        /// </summary>
        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }


        #endregion
    }
}
