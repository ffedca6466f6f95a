using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BravaLor.Datasources.RUS2015.Interface;
using ConnectWiseApi;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BravaLor.Datasources.ConnectWise.RUS2015.Tests
{
    // The ConnectWise API stand-in listens on https port 443 once for all tests of this class
    public class ConnectWiseSimpleDatasourceTests : IClassFixture<ConnectWiseApiServer>
    {
        // An http Site: the stand-in, like ConnectWise, answers https on port 443 only
        private const string validSettings = "{\"Site\":\"http://localhost\",\"CompanyId\":\"CO\",\"ApiPublicKey\":\"PUB\",\"ApiPrivateKey\":\"PRIV\"}";

        /// <summary>
        /// Expected prefix of every PopUpUri; the tests append the record type, the CompanyId CO
        /// and the record id.
        /// </summary>
        private const string popUpUri = "http://localhost/v4_6_release/services/system_io/router/openrecord.rails?locale=en_US&recordType=";

        private readonly IDatasource _datasource = new ConnectWiseSimpleDatasource();
        private readonly ConnectWiseApiServer _server;

        public ConnectWiseSimpleDatasourceTests(ConnectWiseApiServer Server)
        {
            _server = Server;
            // Reloading here undoes any change an earlier test made to the shared server's paths.
            _server.Data = JObject.Parse(File.ReadAllText("data.json"));
        }

        // The record's values as the host reads them: each from the property named by the field's Identifier
        private string values(object Record)
        {
            // For example, the first company becomes "1|Acme Inc.|5551000|phoneNumber|Company|"
            // followed by its PopUpUri, in the order AutoCreateFields gives. AutoCreateFields is
            // called again for each record.
            return string.Join("|", _datasource.AutoCreateFields().Select(f => Record.GetType().GetProperty(f.Identifier).GetValue(Record)));
        }

        private List<string> readAll(int Portion)
        {
            _datasource.Initialize(validSettings, true);
            _datasource.PrepareForRead();
            var records = new List<string>();
            // If the datasource never sets FinishedReading, this loop does not end and the test
            // hangs.
            while (!_datasource.FinishedReading)
            {
                records.AddRange(_datasource.ReadNextData(Portion).Select(values));
            }
            return records;
        }

        [Fact]
        public void GetInfoNamesTheEndpoints()
        {
            Assert.Equal(new[] { "Companies", "Contacts" }, (IEnumerable<string>)_datasource.GetInfo(null));
        }

        [Fact]
        public void InitializeReturnsTheSettingsAsJson()
        {
            // The settings must come back exactly as given, including the order of their
            // properties.
            Assert.Equal(validSettings, _datasource.Initialize(validSettings, true));
        }

        [Theory]
        [InlineData("null", "Invalid Connectwise settings.")]
        [InlineData("{\"CompanyId\":\"CO\",\"ApiPublicKey\":\"PUB\",\"ApiPrivateKey\":\"PRIV\"}", "Site")]
        [InlineData("{\"Site\":\"http://localhost\",\"ApiPublicKey\":\"PUB\",\"ApiPrivateKey\":\"PRIV\"}", "CompanyId")]
        [InlineData("{\"Site\":\"http://localhost\",\"CompanyId\":\"CO\",\"ApiPrivateKey\":\"PRIV\"}", "ApiPublicKey")]
        [InlineData("{\"Site\":\"http://localhost\",\"CompanyId\":\"CO\",\"ApiPublicKey\":\"PUB\"}", "ApiPrivateKey")]
        public void InitializeRejectsIncompleteSettings(string Settings, string Named)
        {
            // ThrowsAny also accepts types derived from ArgumentException. The message must name
            // the missing setting, or state the general error when the settings are the JSON
            // literal null.
            var exception = Assert.ThrowsAny<ArgumentException>(() => _datasource.Initialize(Settings, true));
            Assert.Contains(Named, exception.Message);
        }

        [Fact]
        public void AutoCreateFieldsGivesTheSixFields()
        {
            var fields = _datasource.AutoCreateFields().Select(f => f.Identifier + ":" + f.FieldLabel + ":" + f.FieldType);
            // Assert.Equal compares the sequences in order, so the order of the fields is part of
            // what is tested.
            Assert.Equal(new[]
            {
                "Identifier:Identifier:String",
                "DisplayName:DisplayName:Text",
                "PhoneNumber:PhoneNumber:Phone",
                "PhoneLabel:PhoneLabel:String",
                "Type:Type:String",
                "PopUpUri:PopUpUri:Uri"
            }, fields);
        }

        [Fact]
        public void ReadGivesThePhoneRecordsOfCompaniesAndContacts()
        {
            int progressInfos = 0;
            _datasource.OnProgressInfo += (sender, e) => progressInfos++;

            // All companies must come before all contacts, each group in the order of its records.
            Assert.Equal(new[]
            {
                "1|Acme Inc.|5551000|phoneNumber|Company|" + popUpUri + "CompanyFV&companyName=CO&recid=1",
                "2|Globex Corp.|5552000|phoneNumber|Company|" + popUpUri + "CompanyFV&companyName=CO&recid=2",
                "10|Ann Smith|5551001|Direct|Contact|" + popUpUri + "ContactFV&companyName=CO&recid=10",
                "11|Bob Jones|5552001|Mobile|Contact|" + popUpUri + "ContactFV&companyName=CO&recid=11"
            }, readAll(100));
            // At least one progress event must be raised while reading.
            Assert.NotEqual(0, progressInfos);
        }

        [Fact]
        public void ReadPagesThroughAnEndpointInSmallerPortions()
        {
            var ids = Enumerable.Range(1, 1100).Select(i => i.ToString()).ToList();
            _server.Data["paths"]["/v4_6_release/apis/3.0/company/companies"] = new JArray(ids.Select(id => new JObject { ["id"] = id, ["name"] = "Company " + id, ["phoneNumber"] = "555" + id }));

            // Keeps only company records and takes their first value, the Identifier. Every id
            // must appear once, in order, with none lost or repeated at a boundary.
            Assert.Equal(ids, readAll(70).Where(r => r.Contains("|Company|")).Select(r => r.Split('|')[0]));
        }

        [Fact]
        public void ReadWithAWrongKeyFailsWithTheApiMessage()
        {
            _datasource.Initialize(validSettings.Replace("PRIV", "WRONG"), true);
            _datasource.PrepareForRead();

            // Initialize and PrepareForRead must not fail; the error must come from the first
            // read. Assert.Throws requires exactly InvalidOperationException, not a derived type.
            var exception = Assert.Throws<InvalidOperationException>(() => _datasource.ReadNextData(10));
            Assert.Contains("The credentials are not valid.", exception.Message);
        }

        [Fact]
        public void PreviewGivesTheFirstRecords()
        {
            _datasource.Initialize(validSettings, true);
            _datasource.PrepareForPreview(2);

            // A single read of the preview size gives the first two companies, ids 1 and 2.
            Assert.Equal(new[] { "1", "2" }, _datasource.ReadNextData(2).Select(values).Select(r => r.Split('|')[0]));
        }
    }
}
