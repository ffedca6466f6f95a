// Stand-in for the datasource SDK of BravaLor's RUS2015 host program, which can't be had here:
// the arguments of the datasource's events.

using System;
using BravaLor.Datasources.RUS2015.Support;

namespace BravaLor.Datasources.RUS2015.Events
{
    public class DatasourceLogEventArgs : EventArgs
    {
        public DatasourceLogLevel Level { get; set; }
        public string Message { get; set; }
    }

    public class DatasourceProgressInfoEventArgs : EventArgs
    {
        public string Message { get; set; }
        public int Progress { get; set; }
        public int? TotalRecords { get; set; }
    }

    public class DatasourceEndpointProgressInfoEventArgs : EventArgs
    {
        public int Progress { get; set; }
        public int? TotalRecords { get; set; }
    }
}
