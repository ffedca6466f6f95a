/*
 * Plain data classes that mirror the JSON shapes of the ConnectWise REST API and are filled by
 * Newtonsoft.Json deserialization. The request code parses a failed request's body into
 * ApiErrorResponse to surface its message. The contact classes describe contact data with nested
 * communication items.
 */
using System;
using System.Web;

namespace BravaLor.Datasources.ConnectWise.RUS2015.API
{
    public class ContactCompany
    {
        
    }
    /* Misc Info Model*/
    public class Info
    {
        public int id { get; set; }
        public string name { get; set; }
        public object _info { get; set; }
    }

    /* Exception Models */
    public class ApiErrorResponse
    {
        public string code { get; set; }
        public string message { get; set; }
        /// <summary>
        /// Per-field details of a failure; the request code reads only the top-level message.
        /// </summary>
        public Error[] errors { get; set; }
    }

    public class Error
    {
        public string code { get; set; }
        public string message { get; set; }
        public string resource { get; set; }
        public string field { get; set; }
    }

    /* Connectwise Model */
    public class Contact
    {
        public int id { get; set; }
        public String firstName { get; set; }
        public String lastName { get; set; }
        public ContactCompany company { get; set; }
        public ContactCommunicationItem[] communicationItems { get; set; }
    }

    public class ContactCommunicationItem
    {
        public int id { get; set; }
        public Info type { get; set; }
        public string value { get; set; }
        public string extension { get; set; }
        public bool defaultFlag { get; set; }
        public string communicationType { get; set; }
    }
}
