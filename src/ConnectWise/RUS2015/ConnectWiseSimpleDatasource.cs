/*
 * Turns ConnectWise companies and contacts into flat phone-book records, each with an identifier,
 * display name, phone number and label, record type, and a link that opens the record in
 * ConnectWise. DatasourceInitialize validates the settings, and DatasourcePrepareForRead resets
 * the buffers and starts the first endpoint. DatasourceReadNextData then pulls raw entities
 * through the base class, maps them to records, moves to the next endpoint when one is exhausted
 * and hands records out in portions. Companies yield at most one record each and contacts at most
 * one per phone communication item; records without a number are dropped. Progress events from the
 * current endpoint are added onto the progress of finished endpoints.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using BravaLor.Datasources.RUS2015;
using BravaLor.Datasources.RUS2015.Events;
using BravaLor.Datasources.RUS2015.Interface;
using BravaLor.Datasources.RUS2015.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BravaLor.Datasources.ConnectWise.RUS2015.API;

#endregion

namespace BravaLor.Datasources.ConnectWise.RUS2015
{
    internal class ConnectWiseSimpleDatasource : ConnectWiseDatasourceBase, IDatasource
    {
        #region Constructors

        public ConnectWiseSimpleDatasource()
        {

        }

        #endregion

        #region Constants

        /// <summary>
        /// Each constant serves as both identifier and label of one of the six fields declared in
        /// createDatasourceFields.
        /// </summary>
        private const string constIdentifier = "Identifier";
        private const string constDisplayName = "DisplayName";
        private const string constPhoneNumber = "PhoneNumber";
        private const string constPhoneLabel = "PhoneLabel";
        private const string constType = "Type";
        private const string constPopUpUri = "PopUpUri";
        #endregion

        #region Public Members

        private ConnectWiseSimpleSettings _settings;
        /// <summary>
        /// Walks Endpoints in order; its Current is the endpoint being read and supplies the name
        /// used in progress messages.
        /// </summary>
        private IEnumerator<ConnectWiseEndpoint> _endpointEnumerator;
        private List<ConnectWiseSimplePhoneRecord> _data;
        private bool _endpointsDone;

        /// <summary>
        /// _endpointProgress and _endpointTotalRecords hold the latest event values for the current
        /// endpoint; _progress and _totalRecords sum the endpoints already finished.
        /// </summary>
        private int _endpointProgress;
        private int? _endpointTotalRecords;
        private int _progress;
        private int? _totalRecords;

        /// <summary>
        /// Reports the endpoint names in read order, Companies then Contacts.
        /// </summary>
        protected override object DatasourceGetInfo(string JsonDatasourceGetInfoRequest)
        {
            return Endpoints.Select(e => e.Name).ToArray();
        }

        /// <summary>
        /// Each of the four connection values must be present; a null one throws with the name of
        /// the missing setting. The returned settings are re-serialized from the parsed object.
        /// </summary>
        protected override string DatasourceInitialize(string JsonDatasourceSettings, bool FullImport)
        {
            _settings = JsonConvert.DeserializeObject<ConnectWiseSimpleSettings>(JsonDatasourceSettings);

            if (_settings == null)
            {
                throw new ArgumentException("Invalid Connectwise settings.");
            }

            if (_settings.Site == null)
            {
                throw new ArgumentNullException("Site");
            }

            if (_settings.CompanyId == null)
            {
                throw new ArgumentNullException("CompanyId");
            }

            if (_settings.ApiPublicKey == null)
            {
                throw new ArgumentNullException("ApiPublicKey");
            }

            if (_settings.ApiPrivateKey == null)
            {
                throw new ArgumentNullException("ApiPrivateKey");
            }

            // Signup for Endpoint progress information
            OnEndpointProgressInfo += ConnectWiseSimpleDatasource_OnEndpointProgressInfo;

            return JsonConvert.SerializeObject(_settings);
        }

        protected override IEnumerable<DatasourceField> DatasourceAutoCreateFields()
        {
            return createDatasourceFields();
        }

        /// <summary>
        /// The preview size is not used; a preview starts exactly like a full read.
        /// </summary>
        protected override void DatasourcePrepareForPreview(int PreviewSize)
        {
            DatasourcePrepareForRead();
        }

        /// <summary>
        /// Must precede the first DatasourceReadNextData. The first MoveNext positions the
        /// enumerator on Companies, and the base class is initialized for it. Counters start at
        /// zero, so this first initializeEndpoint adds nothing to the totals.
        /// </summary>
        protected override void DatasourcePrepareForRead()
        {
            _data = new List<ConnectWiseSimplePhoneRecord>();
            _endpointProgress = 0;
            _endpointTotalRecords = 0;
            _progress = 0;
            _totalRecords = 0;
            _endpointsDone = false;

            _endpointEnumerator = Endpoints.GetEnumerator();
            _endpointEnumerator.MoveNext();

            initializeEndpoint(_endpointEnumerator.Current);
        }

        #endregion

        #region Private Members

        /// <summary>
        /// Reported progress is the finished endpoints' sum plus the current endpoint's value; with
        /// 320 already summed and an event reporting 500, 820 is passed on.
        /// </summary>
        private void ConnectWiseSimpleDatasource_OnEndpointProgressInfo(object sender, DatasourceEndpointProgressInfoEventArgs e)
        {
            _endpointProgress = e.Progress;
            _endpointTotalRecords = e.TotalRecords;
            fireProgressInfo(
                "Reading Data from " + _endpointEnumerator.Current.Name,
                _progress + _endpointProgress,
                _totalRecords + _endpointTotalRecords);
        }

        private IEnumerable<DatasourceField> createDatasourceFields()
        {
            var returnValue = new List<DatasourceField>
                                      {
                                          new DatasourceField { Identifier = constIdentifier, FieldLabel = constIdentifier, FieldType = DatasourceFieldType.String },
                                          new DatasourceField { Identifier = constDisplayName, FieldLabel = constDisplayName, FieldType = DatasourceFieldType.Text },
                                          new DatasourceField { Identifier = constPhoneNumber, FieldLabel = constPhoneNumber, FieldType = DatasourceFieldType.Phone },
                                          new DatasourceField { Identifier = constPhoneLabel, FieldLabel = constPhoneLabel, FieldType = DatasourceFieldType.String },
                                          new DatasourceField { Identifier = constType, FieldLabel = constType, FieldType = DatasourceFieldType.String },
                                          new DatasourceField { Identifier = constPopUpUri, FieldLabel = constPopUpUri, FieldType = DatasourceFieldType.Uri }
                                      };
            return returnValue;
        }

        /// <summary>
        /// Called when an endpoint becomes current. It folds the last event values of the previous
        /// endpoint into the running totals before any event from the new endpoint overwrites them.
        /// </summary>
        private void initializeEndpoint(ConnectWiseEndpoint ConnectWiseEndpoint)
        {
            fireLog(DatasourceLogLevel.Info, string.Format("Read data from Endpoint \"{0}\"", ConnectWiseEndpoint.Name));

            // Read Data
            InitializeConnectWise(_settings, ConnectWiseEndpoint.ApiRequest);

            // Add progress
            _progress += _endpointProgress;
            _totalRecords += _endpointTotalRecords;
        }

        #endregion

        #region Classes

        private class ConnectWiseCompanySimplePhoneRecord : ConnectWiseSimplePhoneRecord
        {
            /// <summary>
            /// The phone comes from the property named PhoneKey, which also becomes the label. A
            /// company without that property keeps a null number and is dropped by
            /// addIfValidRecord.
            /// </summary>
            public ConnectWiseCompanySimplePhoneRecord(JToken Entity, string PhoneKey, string Site, string CompanyId)
                : base(Entity)
            {
                var phoneJToken = Entity[PhoneKey];
                if (phoneJToken != null)
                {
                    PhoneLabel = PhoneKey;
                    PhoneNumber = phoneJToken.ToString();
                }
                var nameJToken = Entity["name"];
                if (nameJToken != null)
                    DisplayName = nameJToken.ToString();
                Type = "Company";

                // The link uses Site as configured, without the https and host changes that
                // apiRequest applies, and carries CompanyId plus the id read by the base
                // constructor.
                var uriBuilder = new UriBuilder(Site);
                uriBuilder.Path = string.Format("/v4_6_release/services/system_io/router/openrecord.rails");
                uriBuilder.Query = string.Format("locale=en_US&recordType=CompanyFV&companyName={0}&recid={1}", CompanyId, Identifier);

                PopUpUri = uriBuilder.Uri.ToString();
            }
        }

        private class ConnectWiseContactSimplePhoneRecord : ConnectWiseSimplePhoneRecord
        {
            /// <summary>
            /// One instance is built per phone item of a contact; the label is the item's type
            /// name.
            /// </summary>
            public ConnectWiseContactSimplePhoneRecord(JToken Contact, string PhoneKey, string PhoneValue, string Site, string CompanyId)
                : base(Contact)
            {
                PhoneLabel = PhoneKey;
                PhoneNumber = PhoneValue;

                var firstNameJToken = Contact["firstName"];
                var lastNameJToken = Contact["lastName"];

                // DisplayName starts null, and C# concatenation treats null as empty. First and
                // last names give "First Last", a last name alone gives " Last" with a leading
                // space, and neither leaves it null.
                if (firstNameJToken != null)
                    DisplayName += string.Format("{0}", firstNameJToken.ToString());
                if (lastNameJToken != null)
                    DisplayName += string.Format(" {0}", lastNameJToken.ToString());

                Type = "Contact";

                var uriBuilder = new UriBuilder(Site);
                uriBuilder.Path = string.Format("/v4_6_release/services/system_io/router/openrecord.rails");
                uriBuilder.Query = string.Format("locale=en_US&recordType=ContactFV&companyName={0}&recid={1}", CompanyId, Identifier);

                PopUpUri = uriBuilder.Uri.ToString();
            }
        }

        /// <summary>
        /// Common part of both record kinds. Identifier is null when the entity has no id; it is
        /// set before the subclass constructors use it in their links.
        /// </summary>
        private class ConnectWiseSimplePhoneRecord
        {
            private readonly string identifier;

            public ConnectWiseSimplePhoneRecord(JToken Entity)
            {
                var idToken = Entity["id"];
                if (idToken != null)
                {
                    identifier = idToken.ToString();
                }
            }

            public string Identifier
            {
                get { return identifier; }
            }

            public string PhoneLabel { get; set; }

            public string PhoneNumber { get; set; }

            public string DisplayName { get; set; }


            public string Type { get; set; }

            public string PopUpUri { get; set; }

        }

        #endregion

        /// <summary>
        /// Only records with a non-empty phone number reach the output buffer.
        /// </summary>
        private void addIfValidRecord(ConnectWiseSimplePhoneRecord Record)
        {
            if (!String.IsNullOrEmpty(Record.PhoneNumber))
            {
                _data.Add(Record);
            }
        }
        /// <summary>
        /// No total is computed; the value is always -1.
        /// </summary>
        protected override int DatasourceGetTotalRecords()
        {
            return -1;
        }

        /// <summary>
        /// Fills the buffer until it holds Portion records or every endpoint is done, asking the
        /// base for Portion raw entities per round. Contacts can expand to several records and
        /// entities can be dropped, so a round may add more or fewer than Portion. Records leave in
        /// the order built, companies first. FinishedReading is set only when all endpoints are
        /// done and the rest fits in this portion.
        /// </summary>
        protected override IEnumerable<object> DatasourceReadNextData(int Portion)
        {
            while (_data.Count < Portion & !_endpointsDone)
            {
                var endpointName = _endpointEnumerator.Current.Name;

                var endpointData = ReadNextDataFromConnectWise(Portion);
                if (endpointData != null)
                {
                    // The mapping is chosen by endpoint name; an unlisted name is still read to
                    // its end but produces no records.
                    switch (endpointName)
                    {
                        case "Companies":
                            foreach (var company in endpointData)
                            {
                                addIfValidRecord(new ConnectWiseCompanySimplePhoneRecord(company, "phoneNumber", _settings.Site, _settings.CompanyId));
                            }
                            break;
                        case "Contacts":
                            foreach (var contact in endpointData)
                            {
                                // Add all phone numbers
                                var communicationJToken = contact["communicationItems"];
                                // An item counts only when its communicationType is Phone and it
                                // has both a named type and a value. A contact with mobile, direct
                                // and email items yields two records that share its id and name
                                // but differ in label and number.
                                if (communicationJToken != null && communicationJToken.Type == JTokenType.Array)
                                {
                                    // Read Phonenumbers
                                    foreach (var communicationRecord in communicationJToken)
                                    {
                                        var typeJToken = communicationRecord["type"];
                                        var numberJToken = communicationRecord["value"];
                                        var typeOfCommunication = communicationRecord["communicationType"].ToString();

                                        if (typeJToken != null && numberJToken != null && typeOfCommunication == "Phone")
                                        {
                                            var nameJtoken = typeJToken["name"];
                                            if (nameJtoken != null)
                                            {
                                                string phoneTypeName = nameJtoken.ToString();
                                                string number = numberJToken.ToString();
                                                addIfValidRecord(new ConnectWiseContactSimplePhoneRecord(contact, phoneTypeName, number, _settings.Site, _settings.CompanyId));
                                            }
                                        }
                                    }
                                }
                            }
                            break;
                        default:
                            // No processing
                            break;
                    }
                }

                // The base sets this only after its buffer is fully handed out, so the switch to
                // the next endpoint loses no entities; after the last endpoint the loop ends.
                if (FinishedReadingEndpoint)
                {
                    if (_endpointEnumerator.MoveNext())
                    {
                        initializeEndpoint(_endpointEnumerator.Current);
                    }
                    else
                    {
                        _endpointsDone = true;
                    }
                }
            }

            // Return portion of data
            int returnCount = _data.Count;
            if (returnCount > Portion)
            {
                returnCount = Portion;
            }
            else
            {
                if (_endpointsDone) FinishedReading = true;
            }

            var resultData = _data.GetRange(0, returnCount);
            _data.RemoveRange(0, returnCount);

            // Return
            return resultData;
        }

        /// <summary>
        /// Only the record buffer is released; the settings and enumerator are left as they are.
        /// </summary>
        protected override void DatasourceFinalize()
        {
            _data = null;
        }
    }

    /// <summary>
    /// Adds nothing to the base settings; DatasourceInitialize deserializes into it.
    /// </summary>
    public class ConnectWiseSimpleSettings : ConnectWiseSettingsBase
    {

    }

}
