using System;

namespace AldeVio.Model
{
    /// <summary>
    /// The layout cursor passed from one row/column pass to the next: the current row and column
    /// and the finish of the last placed item.
    /// </summary>
    public class RowColDate
    {
        public int Row { get; set; }
        public int Column { get; set; }
        public DateTime LastEnd { get; set; }
    }
}
