/*
 * Holds one title, set by the constructor and read-only outside.
 */
namespace AldeVio.Model
{
    public class DataItem
    {
        public DataItem(string title)
        {
            Title = title;
        }

        public string Title { get; private set; }
    }
}
