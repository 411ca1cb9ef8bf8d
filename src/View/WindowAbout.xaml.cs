using System;
using System.Deployment.Application;
using System.Reflection;
using System.Security;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using AldeVio.Util;
using AldeVio.ViewModel;
using Window = System.Windows.Window;

namespace AldeVio.View
{
    /// <summary>
    /// Interaction logic for WindowAbout.xaml
    /// </summary>
    public partial class WindowAbout : Window
    {
        /// <summary>
        /// Set only by the constructor that takes a view model; the parameterless constructor
        /// leaves it null.
        /// </summary>
        public ApplicationVm AppVm;

        public WindowAbout()
        {
            InitializeComponent();
        }

        public WindowAbout(ApplicationVm appVm)
        {
            InitializeComponent();
            AppVm = appVm;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Each attribute lookup indexes [0], so an assembly lacking any of these
                // attributes throws here and the catch below reports it.
                Assembly assem = Assembly.GetExecutingAssembly();

                AssemblyTitleAttribute title = (AssemblyTitleAttribute)assem.GetCustomAttributes(typeof(AssemblyTitleAttribute), false)[0];
                AssemblyProductAttribute product = (AssemblyProductAttribute)assem.GetCustomAttributes(typeof(AssemblyProductAttribute), false)[0];
                AssemblyCopyrightAttribute copyright = (AssemblyCopyrightAttribute)assem.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false)[0];
                AssemblyCompanyAttribute company = (AssemblyCompanyAttribute)assem.GetCustomAttributes(typeof(AssemblyCompanyAttribute), false)[0];
                AssemblyDescriptionAttribute description = (AssemblyDescriptionAttribute)assem.GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false)[0];
                Version version = assem.GetName().Version;

                LabelName.Content = product.Product;
                this.labelVersion.Content = String.Format("Version {0}", version.ToString());
                this.labelCopyright.Content = copyright.Copyright.ToString();
                this.labelCompany.Content = company.Company;
                this.labelDescription.Content = description.Description;

                // ApplicationDeployment.CurrentDeployment can be read only in a network-deployed
                // run, so otherwise the assembly version stays.
                if (!ApplicationDeployment.IsNetworkDeployed)
                    return;
                ApplicationDeployment d = ApplicationDeployment.CurrentDeployment;
                this.labelVersion.Content =
                    d.CurrentVersion.Major.ToString() + "." +
                    d.CurrentVersion.Minor.ToString() + "." +
                    d.CurrentVersion.Build.ToString() + "." +
                    d.CurrentVersion.Revision.ToString();
            }
            catch (System.Exception ex)
            {
                var eh = new ExceptionHandler();
                eh.HandleException(ex, "WindowAbout.UserControl_Loaded", true);
            }

        }

        private void ButtonRegister_OnClick(object sender, RoutedEventArgs e)
        {
        }

        private void ButtonClose_OnClick(object sender, RoutedEventArgs e)
        {
            // Closes only when this element's Parent is a Grid whose own Parent is a Window; with
            // no parent it returns without closing.
            if (this.Parent == null) return;
            ((Window)((Grid)this.Parent).Parent).Close();
        }

        private void ButtonHelp_Click(object sender, RoutedEventArgs e)
        {
        }

        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Builds the licence summary from Globals.ThisAddIn.AppVm.Licensing, not from the AppVm
        /// field, and offers licence entry whatever the licence state.
        /// </summary>
        private void ButtonLicence_Click(object sender, RoutedEventArgs e)
        {
            var sb = new StringBuilder();

            if (Globals.ThisAddIn.AppVm.Licensing != null)
            {
                sb.AppendLine("Product : " + Globals.ThisAddIn.AppVm.Licensing.TrialName);
                sb.AppendLine(("Built : " + Globals.ThisAddIn.AppVm.Licensing.BuildDate));
                sb.AppendLine("");

                // A non-empty key is shown; an empty one shows the contact and purchase details
                // instead.
                if (Globals.ThisAddIn.AppVm.Licensing.LicenseKey.Length > 0)
                {
                    sb.AppendLine("License Key : " + Globals.ThisAddIn.AppVm.Licensing.LicenseKey);
                }
                else
                {
                    sb.AppendLine("");
                    sb.AppendLine("Either contact this email for a licence : " + Globals.ThisAddIn.AppVm.Licensing.LicReqContact);
                    sb.AppendLine("Or visit this web address : " + Globals.ThisAddIn.AppVm.Licensing.BuyUrl);

                }

                // && binds tighter than ||, so the trial lines appear when the key is empty, or
                // when TrialLeft is non-empty and converts to 14 or less. With a key present,
                // TrialLeft "10" shows them and "30" does not. Whenever TrialLeft is non-empty it
                // must convert to an integer, because Convert.ToInt32 runs before the key is
                // tested.
                if (Globals.ThisAddIn.AppVm.Licensing.TrialLeft.Length > 0 &&
                    Convert.ToInt32(Globals.ThisAddIn.AppVm.Licensing.TrialLeft) <= 14 ||
                    Globals.ThisAddIn.AppVm.Licensing.LicenseKey.Length == 0)
                {
                    sb.AppendLine("Remaining : " + Globals.ThisAddIn.AppVm.Licensing.TrialLeft + " of " +
                                  Globals.ThisAddIn.AppVm.Licensing.Quantity + " " + Globals.ThisAddIn.AppVm.Licensing.TrialMU);

                    sb.AppendLine("");
                    sb.AppendLine("Please contact the following to extend your trial : " + Globals.ThisAddIn.AppVm.Licensing.TrialExtendContact);
                    sb.AppendLine("");
                }

                sb.AppendLine("");

            }
            else
            {
                sb.AppendLine("Unable to check the licence.");
            }

            sb.AppendLine("Do you want to enter a registration code?");

            // Only Yes opens licence entry through DisplayLicence; No closes the message and
            // changes nothing.
            if (MessageBox.Show(sb.ToString(), "License Information", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                Globals.ThisAddIn.AppVm.DisplayLicence();
            }
        }
    }
}
