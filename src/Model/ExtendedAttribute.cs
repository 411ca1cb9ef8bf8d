namespace AldeVio.Model
{
    /// <summary>
    /// One ExtendedAttribute of a plan, as read from the plan XML.
    /// </summary>
    public class ExtendedAttribute
    {
        public string FieldID { get; set; }
        public string Alias { get; set; }
        public string Ltuid { get; set; }
        public string Value { get; set; }
    }
}
