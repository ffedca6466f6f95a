/*
 * Pages records out of a ConnectWise REST endpoint and hands them to a subclass in portions of
 * whatever size it asks for. For each endpoint, a subclass calls InitializeConnectWise with
 * settings and an endpoint path, which resets the buffer, the page counter and both done flags. It
 * then calls ReadNextDataFromConnectWise until FinishedReadingEndpoint turns true. Each page comes
 * from ApiGetRequest, which builds an HTTPS request through apiRequest, parses the JSON reply and
 * turns HTTP errors into exceptions carrying the server's message.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using BravaLor.Datasources.RUS2015;
using BravaLor.Datasources.RUS2015.Interface;
using BravaLor.Datasources.RUS2015.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BravaLor.Datasources.ConnectWise.RUS2015.API;

#endregion

namespace BravaLor.Datasources.ConnectWise.RUS2015
{
    public abstract class ConnectWiseDatasourceBase : DatasourceBase
    {
        #region Constants

        /// <summary>
        /// Prepended in apiRequest to the host of the listed ConnectWise cloud hosts.
        /// </summary>
        private const string defaultBaseUrlApiPrefix = "api-";
        /// <summary>
        /// Page size sent with every request; a page returning fewer records than this is taken as
        /// the last one.
        /// </summary>
        private const int constApiLimit = 500;

        #endregion

        #region Private Fields

        private ConnectWiseSettingsBase _settings;
        private string _endpointApiRequest;
        private List<ConnectWiseEndpoint> _endpoints;
        /// <summary>
        /// Downloaded records not yet handed out; filled a page at a time and drained from the
        /// front.
        /// </summary>
        private List<JToken> _unprocessedData;
        private int _page;
        /// <summary>
        /// _finishedDownloading means no further pages will be requested; _finishedReadingEndpoint
        /// also requires the buffer to be fully handed out, and it is the flag subclasses poll.
        /// </summary>
        private bool _finishedDownloading;
        private bool _finishedReadingEndpoint;

        #endregion

        #region Constructors

        /// <summary>
        /// Endpoints are read in list order, companies before contacts; the simple datasource's
        /// switch matches these Name values.
        /// </summary>
        public ConnectWiseDatasourceBase()
        {
            _endpoints = new List<ConnectWiseEndpoint>();
            _endpoints.Add(new ConnectWiseEndpoint() { Name = "Companies", ApiRequest = "/v4_6_release/apis/3.0/company/companies" });
            _endpoints.Add(new ConnectWiseEndpoint() { Name = "Contacts", ApiRequest = "/v4_6_release/apis/3.0/company/contacts" });
        }

        #endregion

        #region Public Members

        public IEnumerable<ConnectWiseEndpoint> Endpoints
        {
            get { return _endpoints; }
        }

        protected bool FinishedReadingEndpoint
        {
            get { return _finishedReadingEndpoint; }
        }

        /// <summary>
        /// Must run before the first read of each endpoint; it discards leftovers from the previous
        /// endpoint and restarts at page 1.
        /// </summary>
        protected void InitializeConnectWise(ConnectWiseSettingsBase Settings, string EndpointApiRequest)
        {
            _unprocessedData = new List<JToken>();
            _finishedReadingEndpoint = false;
            _finishedDownloading = false;
            _settings = Settings;
            _endpointApiRequest = EndpointApiRequest;
            _page = 1;
        }

        /// <summary>
        /// Downloads whole pages until the buffer holds at least Portion records or the endpoint is
        /// exhausted, then returns up to Portion from the front. Take Portion 100 and an endpoint
        /// of 320 records. The first call gets 320 (fewer than 500), so downloading ends, and it
        /// returns 100. The next two calls return 100 each. The fourth finds 20 left, which does
        /// not exceed 100, so it sets FinishedReadingEndpoint and returns those 20.
        /// </summary>
        protected IEnumerable<JToken> ReadNextDataFromConnectWise(int Portion)
        {
            while (_unprocessedData.Count < Portion && !_finishedDownloading)
            {
                // Download one block of Data
                var blockData = new List<JToken>();

                var results = ApiGetRequest(
                    _settings.Site,
                    _endpointApiRequest,
                    _settings.CompanyId,
                    _settings.ApiPublicKey,
                    _settings.ApiPrivateKey,
                    _page,
                    constApiLimit);

                // A null result adds nothing, so the count check below treats it as the end of the
                // endpoint.
                if (results != null)
                {
                    // Anything other than an array, such as a JSON object, is logged and stops
                    // downloading for this endpoint.
                    if (results.Type != JTokenType.Array)
                    {
                        fireLog(DatasourceLogLevel.Error, "Unexpected results from API");
                        _finishedDownloading = true;
                    }
                    else
                    {
                        // Collect blockdata
                        blockData.AddRange(results);

                        // Inform about progress
                        fireDatasourceEndpointProgressInfo(results.Count());
                    }
                }

                // Determine if we have to read another block or end of the stream reached
                if (blockData.Count() < constApiLimit)
                {
                    // An endpoint whose size is an exact multiple of 500 needs one more request
                    // that comes back empty before this is reached.
                    _finishedDownloading = true;
                }
                else
                {
                    // Next Page
                    _page++;
                }

                // Add blockdata
                _unprocessedData.AddRange(blockData);
            }

            // Return portion of data
            int returnCount = _unprocessedData.Count;
            // The flag is set only once the remaining buffer fits in one portion, so the caller
            // receives every buffered record before moving on.
            if (returnCount > Portion)
            {
                returnCount = Portion;
            }
            else
            {
                if (_finishedDownloading) _finishedReadingEndpoint = true;
            }

            var resultData = _unprocessedData.GetRange(0, returnCount);
            _unprocessedData.RemoveRange(0, returnCount);

            // Return
            return resultData;
        }

        #endregion

        #region Private Members

        /// <summary>
        /// Performs one GET for the given page and returns the parsed body. A WebException without
        /// a response, such as a connection failure, is rethrown as is. One with a response has its
        /// body logged and parsed as an ApiErrorResponse, and that message is thrown inside an
        /// InvalidOperationException.
        /// </summary>
        private JToken ApiGetRequest(
            string Site,
            string ApiRequest,
            string CompanyId,
            string ApiPublicKey,
            string ApiPrivateKey,
            int Page,
            int PageSize)
        {
            try
            {
                var request = apiRequest(
                    Site,
                    ApiRequest,
                    CompanyId,
                    ApiPublicKey,
                    ApiPrivateKey,
                    Page,
                    PageSize);

                request.Method = "GET";
                fireLog(DatasourceLogLevel.Debug, string.Format("Request data from API endpoint: {0}", request.RequestUri.AbsoluteUri));

                // Read Response
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                {
                    string responseString = sr.ReadToEnd();
                    fireLog(DatasourceLogLevel.Debug, string.Format("Response from json API: {0}", responseString));
                    return JToken.Parse(responseString);
                }
            }
            catch (WebException ex)
            {
                fireLog(DatasourceLogLevel.Error, "API request failed with message:" + ex.Message);

                /* Try to read a Connectwise error message */
                HttpWebResponse response = (HttpWebResponse)ex.Response;
                if (response == null) throw;
                using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                {
                    string responseString = sr.ReadToEnd();
                    fireLog(DatasourceLogLevel.Error, string.Format("Response from json API: {0}", responseString));

                    var error = JsonConvert.DeserializeObject<ApiErrorResponse>(responseString);
                    throw new InvalidOperationException(string.Format("API request failed with error message: {0}", error.message));
                }
            }
        }

        /// <summary>
        /// Builds the URL from Site. The scheme is forced to https on port 443 and the host is
        /// lowercased. A host beginning with one of the four listed cloud hosts gets the api-
        /// prefix, so na.myconnectwise.net becomes api-na.myconnectwise.net. The path is replaced
        /// by the endpoint path. Page and pageSize are set while any other query values from Site
        /// are kept.
        /// </summary>
        private HttpWebRequest apiRequest(
            string Site,
            string ApiRequest,
            string CompanyId,
            string ApiPublicKey,
            string ApiPrivateKey,
            int Page,
            int PageSize)
        {
            #region Create API Request URL

            var uriBuilder = new UriBuilder(Site);

            /* CW.2019.1 requires ssl connection */
            uriBuilder.Scheme = "https";
            uriBuilder.Port = 443;

            /* CW.2017.3 */
            /* For the new connectwise v4_6 release the host needs to be extended with "api-" if connecting the the main cloud structure */
            uriBuilder.Host = uriBuilder.Host.ToLower();
            if (uriBuilder.Host.IndexOf("au.myconnectwise.net") == 0
                || uriBuilder.Host.IndexOf("eu.myconnectwise.net") == 0
                || uriBuilder.Host.IndexOf("na.myconnectwise.net") == 0
                || uriBuilder.Host.IndexOf("staging.connectwisedev.com") == 0)
            {
                uriBuilder.Host = string.Format("{0}{1}", defaultBaseUrlApiPrefix, uriBuilder.Host);
            }

            // Set URI path
            uriBuilder.Path = ApiRequest;

            // Set Page + PageSize to existing query
            var query = HttpUtility.ParseQueryString(uriBuilder.Query);
            query["page"] = Page.ToString();
            query["pageSize"] = PageSize.ToString();
            uriBuilder.Query = query.ToString();

            #endregion

            // Use Uri
            var request = (HttpWebRequest)HttpWebRequest.Create(uriBuilder.Uri);

            // Basic credentials take the form CompanyId+PublicKey:PrivateKey, ASCII-encoded and
            // then Base64-encoded.
            var authBytes = ASCIIEncoding.ASCII.GetBytes(String.Format("{0}+{1}:{2}", CompanyId, ApiPublicKey, ApiPrivateKey));
            var authBase64 = Convert.ToBase64String(authBytes);

            request.Headers["Authorization"] = "Basic " + authBase64;
            request.ContentType = "application/json ";

            return request;
        }

        #endregion
    }

    public class ConnectWiseEndpoint
    {
        public string Name { get; set; }
        public string ApiRequest { get; set; }
    }

    public class ConnectWiseSettingsBase
    {
        public string Site { get; set; }
        public string CompanyId { get; set; }
        public string ApiPublicKey { get; set; }
        public string ApiPrivateKey { get; set; }
    }
}
