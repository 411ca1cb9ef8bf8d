using System;
using System.Xml;

using AldeVio.Util;
using AldeVio.ViewModel;

namespace AldeVio.Model
{
    /// <summary>
    /// One PredecessorLink element of a plan task. Type is the plan's link type: 0 FF, 1 FS,
    /// 2 SF, 3 SS.
    /// </summary>
    public class PredecessorLink
    {
        /// <summary>
        /// The link type as the task ends it joins, in the same order as Type.
        /// </summary>
        public enum Part
        {
            RIGHT_TO_RIGHT = 0,
            RIGHT_TO_LEFT = 1,
            LEFT_TO_RIGHT = 2,
            LEFT_TO_LEFT = 3
        }

        public TaskVm Predecessor { get; set; }
        public TaskVm Successor { get; set; }
        public int PredecessorUID { get; set; }
        public int Type { get; set; }
        public int CrossProject { get; set; }
        public long LinkLag { get; set; }
        public int LagFormat { get; set; }

        /// <summary>
        /// Stores one child element of the link. The reader is the subtree of the PredecessorLink
        /// element, so its children are at depth 1.
        /// </summary>
        public void AddReaderValue(XmlReader reader, string name)
        {
            try
            {
                if (reader.Name.Equals(name) && reader.IsStartElement() && reader.Depth == 1)
                {
                    switch (name)
                    {
                        case "PredecessorUID":
                            PredecessorUID = reader.ReadElementContentAsInt();
                            break;
                        case "Type":
                            Type = reader.ReadElementContentAsInt();
                            break;
                        case "CrossProject":
                            CrossProject = reader.ReadElementContentAsInt();
                            break;
                        case "LinkLag":
                            LinkLag = reader.ReadElementContentAsLong();
                            break;
                        case "LagFormat":
                            LagFormat = reader.ReadElementContentAsInt();
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                new ExceptionHandler().HandleException(e, "PredecessorLink.AddReaderValue", true);
            }
        }
    }
}
