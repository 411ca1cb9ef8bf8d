using CommonServiceLocator;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Ioc;
using AldeVio.Design;
using AldeVio.Model;
using AldeVio.ViewModel;

namespace AldeVio.ViewModel
{
    /// <summary>
    /// This class contains static references to all the view models in the
    /// application and provides an entry point for the bindings.
    /// </summary>
    public class ViewModelLocator
    {
        /// <summary>
        /// Initializes a new instance of the ViewModelLocator class.
        /// </summary>
        static ViewModelLocator()
        {
            // The locator provider is set before anything is registered, so the AppVm getter below
            // resolves through SimpleIoc.Default.
            ServiceLocator.SetLocatorProvider(() => SimpleIoc.Default);

            // The design surface gets the design-time data service and a running add-in gets the
            // runtime one. This choice is made once, in the static constructor.
            if (ViewModelBase.IsInDesignModeStatic)
            {
                // Create design time view services and models
                SimpleIoc.Default.Register<IDataService, DesignDataService>();
            }
            else
            {
                // Create run time view services and models
                SimpleIoc.Default.Register<IDataService, DataService>();
            }


            // ApplicationVm is registered without a key, so each AppVm read returns the same
            // cached instance.
            SimpleIoc.Default.Register<ApplicationVm>();
        }

        /// <summary>
        /// Gets the application view model.
        /// </summary>
        /// <value>
        /// The application view model.
        /// </value>
        public ApplicationVm AppVm
        {
            get { return ServiceLocator.Current.GetInstance<ApplicationVm>(); }
        }

        /// <summary>
        /// Cleans up.
        /// </summary>
        public static void Cleanup()
        {
        }
    }
}
