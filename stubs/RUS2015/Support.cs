// Stand-in for the datasource SDK of BravaLor's RUS2015 host program, which can't be had here:
// the fields a datasource offers and the levels of its log.

namespace BravaLor.Datasources.RUS2015.Support
{
    public class DatasourceField
    {
        public string Identifier { get; set; }
        public string FieldLabel { get; set; }
        public DatasourceFieldType FieldType { get; set; }
    }

    public enum DatasourceFieldType
    {
        String,
        Text,
        Phone,
        Uri
    }

    public enum DatasourceLogLevel
    {
        Debug,
        Info,
        Error
    }
}
