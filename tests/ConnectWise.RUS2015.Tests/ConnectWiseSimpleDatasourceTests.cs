using System;
using System.Collections.Generic;
using System.Linq;
using BravaLor.Datasources.RUS2015.Interface;
using Xunit;

namespace BravaLor.Datasources.ConnectWise.RUS2015.Tests
{
    public class ConnectWiseSimpleDatasourceTests
    {
        private const string validSettings = "{\"Site\":\"http://localhost\",\"CompanyId\":\"CO\",\"ApiPublicKey\":\"PUB\",\"ApiPrivateKey\":\"PRIV\"}";

        private readonly IDatasource _datasource = new ConnectWiseSimpleDatasource();

        [Fact]
        public void GetInfoNamesTheEndpoints()
        {
            Assert.Equal(new[] { "Companies", "Contacts" }, (IEnumerable<string>)_datasource.GetInfo(null));
        }

        [Fact]
        public void InitializeReturnsTheSettingsAsJson()
        {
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
            var exception = Assert.ThrowsAny<ArgumentException>(() => _datasource.Initialize(Settings, true));
            Assert.Contains(Named, exception.Message);
        }

        [Fact]
        public void AutoCreateFieldsGivesTheSixFields()
        {
            var fields = _datasource.AutoCreateFields().Select(f => f.Identifier + ":" + f.FieldLabel + ":" + f.FieldType);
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
    }
}
