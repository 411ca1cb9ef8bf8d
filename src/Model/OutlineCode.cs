using System.Collections.ObjectModel;

namespace AldeVio.Model
{
    /// <summary>
    /// One OutlineCode definition of a plan, with its values.
    /// </summary>
    public class OutlineCode
    {
        public string Guid { get; set; }
        public string Alias { get; set; }
        public ObservableCollection<OutlineCodeValue> OutlineCodeValues { get; set; } = new ObservableCollection<OutlineCodeValue>();
    }
}
