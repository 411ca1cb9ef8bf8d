namespace AldeVio {
    
    
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "15.0.0.0")]
    internal sealed class Globals {
        
        public const int TLPSleep = 500;
        
        public const string AppName = "TimeTable";
        
        public const string AnchorBarTitle = "TimeTable";
        
        public const string AnchorBarMergeTitle = "TT";
        
        public const string CustomMergeId = "{4A9EEDA5-0AFD-4BCC-B501-2C8B2055953F}";
        
        public const double HeaderHeight = 0.5D;
        
        public const double TaskHeight = 0.5D;
        
        public const int RowSpacing = 2;
        
        // Private fields:
        private static ThisAddIn _ThisAddIn;
        
        private static Microsoft.Office.Tools.Factory _factory;
        
        private static ThisRibbonCollection _ThisRibbonCollection;
        
        private Globals() {
        }
        
        // Internal accessors:
        internal static ThisAddIn ThisAddIn {
            get {
                return _ThisAddIn;
            }
            set {
                if ((_ThisAddIn == null)) {
                    _ThisAddIn = value;
                }
                else {
                    throw new System.NotSupportedException();
                }
            }
        }
        
        internal static Microsoft.Office.Tools.Factory Factory {
            get {
                return _factory;
            }
            set {
                if ((_factory == null)) {
                    _factory = value;
                }
                else {
                    throw new System.NotSupportedException();
                }
            }
        }
        
        internal static ThisRibbonCollection Ribbons {
            get {
                if ((_ThisRibbonCollection == null)) {
                    _ThisRibbonCollection = new ThisRibbonCollection(_factory.GetRibbonFactory());
                }
                return _ThisRibbonCollection;
            }
        }
        
        public static class AddinConsts {
            
            public const string SOLUTION_XML_NAME = "RM.AddIns.TimeTable";
            
            public const string XmlElement = "<SolutionXML/>";
            
            public const string NameAttribute = "Name";
            
            public const string NamespaceAttributePrefix = "xmlns:";
            
            public const string NamespacePrefix = "AldeVio";
            
            public const string NamespaceUri = "http://www.minoVex.net/Schemas";
        }
        
        public static class DOCUDCells {
            
            public const string RMTTUDC = "AldeVio";
            
            public const string RMLVLUDC = "RMMaxLevel";
        }
        
        public static class LGNDShapeDataRows {
            
            public const string Legend = "Legend";
        }
        
        public static class LGNDUDCells {
            
            public const string Names = "LegendNames";
            
            public const string Fields = "LegendFields";
            
            public const string ItemNames = "LegendItemNames";
            
            public const string ItemColors = "LegendItemColors";
            
            public const string ItemCounts = "LegendItemCounts";
        }
        
        public static class Layers {
            
            public const string Link = "Connector";
        }
        
        public static class Masters {
            
            public const string TT = "TimeTable";
            
            public const string WBS = "WBS";
            
            public const string Activity = "Activity";
            
            public const string Task = "Task";
            
            public const string Link = "Link Line";
        }
        
        public static class PAGEUDCells {
            
            public const string BUSY = "IsBusy";
            
            public const string TPStart = "TimeTableStart";
        }
        
        public static class PAGEUShapeDataRows {
            
            public const string USELEGEND = "UseLegendColors";
        }
        
        public static class ShapeSheetConsts {
            
            public const string CELL_NAME_USER_PREFIX = "User.";
            
            public const string CELL_NAME_PROP_PREFIX = "Prop.";
            
            public const string CELL_NAME_ACTIONS_PREFIX = "Actions.";
            
            public const string CELL_NAME_SMART_TAG_PREFIX = "SmartTags.";
        }
        
        public static class TTShapeDataRows {
            
            public const string Start = "TimePeriodStart";
            
            public const string Finish = "TimePeriodFinish";
            
            public const string AutoTP = "AutoTimePeriod";
            
            public const string SelectedStart = "SelectedPeriodStart";
            
            public const string SelectedFinish = "SelectedPeriodFinish";
            
            public const string TPScale = "TimePeriodScale";
            
            public const string ShowWN = "ShowWeekNumbers";
            
            public const string WNStart = "WeekNumbersStartsOn";
            
            public const string WNReset = "WeeKNumbersResetAnnually";
            
            public const string TSLocn = "TimescaleLocation";
            
            public const string HdrUnits = "HeaderUnits";
            
            public const string Slack = "SlackThreshold";
            
            public const string ImpDate = "ImportDate";
            
            public const string DataDate = "DataDate";
            
            public const string ShowDataDate = "ShowDataDate";
            
            public const string ShowCritical = "ShowCritical";
            
            public const string ShowProgress = "ShowProgress";
            
            public const string IncludeLinks = "IncludeLinks";
            
            public const string IncludeTasks = "IncludeTasks";
            
            public const string IsMetric = "IsMetric";
        }
        
        public static class TTUDCells {
            
            public const string TPScale = "TimePeriodScaleIdx";
            
            public const string TSLocn = "TimescaleLocationIdx";
            
            public const string TSSelected = "SelectedItems";
            
            public const string TSIncluded = "IncludedSummaryTasks";
        }
        
        public static class TaskShapeDataRows {
            
            public const string Start = "Start";
            
            public const string Finish = "Finish";
            
            public const string Milestone = "Milestone";
        }
    }
}
