// Stand-in for the VSTO runtime's add-in base (Microsoft.Office.Tools.AddInBase and Factory).
using System;
using Microsoft.Office.Core;

namespace Microsoft.Office.Tools
{
    public interface Factory
    {
        Ribbon.RibbonFactory GetRibbonFactory();
    }

    /// <summary>
    /// Base of an add-in class. The host calls Load when it loads the add-in, RequestRibbon when it
    /// wants the ribbon, and Unload when it unloads the add-in.
    /// </summary>
    public abstract class AddInBase
    {
        private readonly IServiceProvider _serviceProvider;

        protected AddInBase(Factory factory, IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public event EventHandler Startup;

        public event EventHandler Shutdown;

        protected virtual void Initialize()
        {
        }

        protected virtual void FinishInitialization()
        {
        }

        protected virtual void OnStartup()
        {
            Startup?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void OnShutdown()
        {
            Shutdown?.Invoke(this, EventArgs.Empty);
        }

        protected virtual IRibbonExtensibility CreateRibbonExtensibilityObject() => null;

        /// <summary>
        /// The host object of the given type, as the host's service provider gives it.
        /// </summary>
        protected T GetHostItem<T>(Type type, string name)
        {
            return (T)_serviceProvider.GetService(type);
        }

        public void Load()
        {
            Initialize();
            FinishInitialization();
        }

        public void Unload()
        {
            OnShutdown();
        }

        public IRibbonExtensibility RequestRibbon()
        {
            return CreateRibbonExtensibilityObject();
        }
    }
}
