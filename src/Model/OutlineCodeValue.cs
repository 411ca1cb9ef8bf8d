namespace AldeVio.Model
{
    /// <summary>
    /// One value of an outline code, as read from the plan XML.
    /// </summary>
    public class OutlineCodeValue
    {
        public string Guid { get; set; }
        public string ValueID { get; set; }
        public string ParentValueID { get; set; }
        public string Type { get; set; }
        public string Value { get; set; }
        public string Description { get; set; }
    }
}
