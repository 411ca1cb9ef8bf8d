namespace AldeVio.Model
{
    /// <summary>
    /// A calendar of a plan. Calendars are collected but not read yet.
    /// </summary>
    public class Calendar
    {
    }
}
