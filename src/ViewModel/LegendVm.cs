/*
 * Gathers the state of a legend panel for binding: the LegendItemVm rows, lists of available names
 * and properties with the chosen Name and Property, a PageVm reference and two flags. Both
 * constructors start with three empty collections. Only the one taking a PageVm sets that
 * reference; the other leaves it null. Collection properties raise PropertyChanged only when a
 * different instance is assigned, while adding or removing entries is reported by the collection's
 * own events.
 */
using System.Collections.ObjectModel;

namespace AldeVio.ViewModel
{
    public class LegendVm : GalaSoft.MvvmLight.ViewModelBase
    {
        private ObservableCollection<string> _Names;
        private string _Name;
        private string _Property;
        private ObservableCollection<string> _Properties;
        private ObservableCollection<LegendItemVm> _Items;
        private PageVm _PageVm;
      

        public LegendVm()
        {
            this.Items = new ObservableCollection<LegendItemVm>();
            this.Names = new ObservableCollection<string>();
            this.Properties = new ObservableCollection<string>();
        }

        public LegendVm(PageVm pageVm)
        {
            this.PageVm = pageVm;
            this.Items = new ObservableCollection<LegendItemVm>();
            this.Names = new ObservableCollection<string>();
            this.Properties = new ObservableCollection<string>();
        }
        public ObservableCollection<string> Names
        {
            get
            {
                return _Names;
            }

            set
            {
                if (value != _Names)
                {
                    _Names = value;
                    RaisePropertyChanged(() => Names);
                }
            }
        }

        /// <summary>
        /// Not checked against Names, so any string, null included, can be set.
        /// </summary>
        public string Name
        {
            get
            {
                return _Name;
            }

            set
            {
                if (value != _Name)
                {
                    _Name = value;
                    RaisePropertyChanged(() => Name);
                }
            }
        }

        /// <summary>
        /// Not checked against Properties, so any string can be set.
        /// </summary>
        public string Property
        {
            get
            {
                return _Property;
            }

            set
            {
                if (value != _Property)
                {
                    _Property = value;
                    RaisePropertyChanged(() => Property);
                }
            }
        }

        public ObservableCollection<string> Properties
        {
            get
            {
                return _Properties;
            }

            set
            {
                if (value != _Properties)
                {
                    _Properties = value;
                    RaisePropertyChanged(() => Properties);
                }
            }
        }

        public ObservableCollection<LegendItemVm> Items
        {
            get
            {
                return _Items;
            }

            set
            {
                // Compared by reference: assigning the same instance raises nothing, even if its
                // contents have changed.
                if (value != _Items)
                {
                    _Items = value;
                    RaisePropertyChanged(() => Items);
                }
            }
        }

        /// <summary>
        /// Set by the second constructor. It can be replaced later, and null is accepted.
        /// </summary>
        public PageVm PageVm
        {
            get
            {
                return _PageVm;
            }

            set
            {
                if (value != _PageVm)
                {
                    _PageVm = value;
                    RaisePropertyChanged(() => PageVm);
                }
            }
        }
       
        /// <summary>
        /// Computed on each read with no stored value. It is true when
        /// Globals.ThisAddIn.IsLicensed() returns true. Otherwise rows can be added only while
        /// fewer than three exist, so two items give true and three give false.
        /// </summary>
        public bool CanAddRows
        {
            get
            {
                if (Globals.ThisAddIn.IsLicensed())
                    return true;
                else if (Items.Count < 3)
                    return true;
                else
                    return false;
            }
            // The assigned value is ignored. Any assignment only raises PropertyChanged so that
            // bindings read the getter again. This is needed after Items changes, because the
            // collection's events do not notify CanAddRows.
            set
            {
                RaisePropertyChanged(() => CanAddRows);
            }
        }

        /// <summary>
        /// Starts true for every new LegendVm, whichever constructor is used.
        /// </summary>
        private bool _UseLegendColors = true;
        public bool UseLegendColors
        {
            get
            {
                return _UseLegendColors;
            }

            set
            {
                if (value != _UseLegendColors)
                {
                    _UseLegendColors = value;
                    RaisePropertyChanged(() => UseLegendColors);
                }
            }
        }
    }
}
