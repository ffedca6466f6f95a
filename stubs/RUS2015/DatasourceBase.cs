// Stand-in for the datasource SDK of BravaLor's RUS2015 host program, which can't be had here:
// the base class a datasource plug-in derives from.

using System;
using System.Collections.Generic;
using BravaLor.Datasources.RUS2015.Events;
using BravaLor.Datasources.RUS2015.Support;

namespace BravaLor.Datasources.RUS2015
{
    public abstract class DatasourceBase
    {
        public event EventHandler<DatasourceLogEventArgs> OnLog;
        public event EventHandler<DatasourceProgressInfoEventArgs> OnProgressInfo;
        protected event EventHandler<DatasourceEndpointProgressInfoEventArgs> OnEndpointProgressInfo;

        public bool FinishedReading { get; protected set; }

        public object GetInfo(string JsonDatasourceGetInfoRequest)
        {
            return DatasourceGetInfo(JsonDatasourceGetInfoRequest);
        }

        public string Initialize(string JsonDatasourceSettings, bool FullImport)
        {
            return DatasourceInitialize(JsonDatasourceSettings, FullImport);
        }

        public IEnumerable<DatasourceField> AutoCreateFields()
        {
            return DatasourceAutoCreateFields();
        }

        public void PrepareForPreview(int PreviewSize)
        {
            FinishedReading = false;
            DatasourcePrepareForPreview(PreviewSize);
        }

        public void PrepareForRead()
        {
            FinishedReading = false;
            DatasourcePrepareForRead();
        }

        public int GetTotalRecords()
        {
            return DatasourceGetTotalRecords();
        }

        public IEnumerable<object> ReadNextData(int Portion)
        {
            return DatasourceReadNextData(Portion);
        }

        public void FinalizeDatasource()
        {
            DatasourceFinalize();
        }

        protected void fireLog(DatasourceLogLevel Level, string Message)
        {
            OnLog?.Invoke(this, new DatasourceLogEventArgs { Level = Level, Message = Message });
        }

        protected void fireProgressInfo(string Message, int Progress, int? TotalRecords)
        {
            OnProgressInfo?.Invoke(this, new DatasourceProgressInfoEventArgs { Message = Message, Progress = Progress, TotalRecords = TotalRecords });
        }

        protected void fireDatasourceEndpointProgressInfo(int Progress)
        {
            // The API gives no total
            OnEndpointProgressInfo?.Invoke(this, new DatasourceEndpointProgressInfoEventArgs { Progress = Progress, TotalRecords = null });
        }

        protected abstract object DatasourceGetInfo(string JsonDatasourceGetInfoRequest);
        protected abstract string DatasourceInitialize(string JsonDatasourceSettings, bool FullImport);
        protected abstract IEnumerable<DatasourceField> DatasourceAutoCreateFields();
        protected abstract void DatasourcePrepareForPreview(int PreviewSize);
        protected abstract void DatasourcePrepareForRead();
        protected abstract int DatasourceGetTotalRecords();
        protected abstract IEnumerable<object> DatasourceReadNextData(int Portion);
        protected abstract void DatasourceFinalize();
    }
}
