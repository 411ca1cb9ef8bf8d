namespace AldeVio {
    
    
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "15.0.0.0")]
    public sealed partial class ThisAddIn : global::Microsoft.Office.Tools.AddInBase {
        
        internal global::Microsoft.Office.Interop.Visio.Application Application;
        
        public ThisAddIn(global::Microsoft.Office.Tools.Factory factory, global::System.IServiceProvider serviceProvider) : 
                base(factory, serviceProvider) {
            Globals.Factory = factory;
        }
        
        protected override void Initialize() {
            base.Initialize();
            this.Application = this.GetHostItem<global::Microsoft.Office.Interop.Visio.Application>(typeof(global::Microsoft.Office.Interop.Visio.Application), "Application");
            Globals.ThisAddIn = this;
        }
        
        protected override void FinishInitialization() {
            this.InternalStartup();
            this.OnStartup();
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "15.0.0.0")]
    internal sealed partial class ThisRibbonCollection : global::Microsoft.Office.Tools.Ribbon.RibbonCollectionBase {
        
        internal ThisRibbonCollection(global::Microsoft.Office.Tools.Ribbon.RibbonFactory factory) : 
                base(factory) {
        }
    }
}
