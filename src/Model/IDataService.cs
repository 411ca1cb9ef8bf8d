using System;
using System.Windows;
using System.Windows.Threading;

namespace AldeVio.Model
{
    // The DataService is responsible for creating or refreshing data from a data source.
    public interface IDataService
    {
        /// <summary>
        /// Callback receives either the data item or the error reported while loading.
        /// </summary>
        void GetData(Action<DataItem, Exception> callback);
    }
}
