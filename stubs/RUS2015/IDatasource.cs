// Stand-in for the datasource SDK of BravaLor's RUS2015 host program, which can't be had here:
// the interface by which the host finds and runs a datasource plug-in.

using System;
using System.Collections.Generic;
using BravaLor.Datasources.RUS2015.Events;
using BravaLor.Datasources.RUS2015.Support;

namespace BravaLor.Datasources.RUS2015.Interface
{
    public interface IDatasource
    {
        event EventHandler<DatasourceLogEventArgs> OnLog;
        event EventHandler<DatasourceProgressInfoEventArgs> OnProgressInfo;

        bool FinishedReading { get; }

        object GetInfo(string JsonDatasourceGetInfoRequest);
        string Initialize(string JsonDatasourceSettings, bool FullImport);
        IEnumerable<DatasourceField> AutoCreateFields();
        void PrepareForPreview(int PreviewSize);
        void PrepareForRead();
        int GetTotalRecords();
        IEnumerable<object> ReadNextData(int Portion);
        void FinalizeDatasource();
    }
}
