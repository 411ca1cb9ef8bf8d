using System;
using AldeVio.Model;

namespace AldeVio.Design
{
    public class DesignDataService : IDataService
    {
        public void GetData(Action<DataItem, Exception> callback)
        {
            // Use this to create design time data
            var item = new DataItem("AldeVio [design]");
            callback(item, null);
        }
    }
}
