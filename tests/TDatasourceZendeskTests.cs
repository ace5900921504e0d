/*
 * Checks what TDatasourceZendesk.Initialize does with a settings JSON string: the fields it
 * declares, and the exception and parameter name it gives when a required setting is missing.
 */
using System;
using System.Linq;
using BravaLor.Datasource2;
using Xunit;

namespace ZentaRen.Tests {
    public class TDatasourceZendeskTests {
        [Fact]
        public void FieldsAreTheEightRowCellsInOrder() {
            var datasource = new TDatasourceZendesk();
            datasource.Initialize("{\"Url\":\"acme\",\"UserName\":\"agent\",\"ApiKey\":\"key\"}", true);
            // Both sequences are compared position by position, so this pins the cell order of
            // every row: cell 0 Identifier, cell 1 PhoneNumber, up to cell 7 Type.
            Assert.Equal(new[] { "Identifier", "PhoneNumber", "DisplayName", "Organization", "Email", "PopUpUri", "PhoneLabel", "Type" },
                datasource.Fields.Select(f => f.Identifier));
            Assert.Equal(new[] {
                TDatasourceFieldTypeEnum.dsFtString, TDatasourceFieldTypeEnum.dsFtTelNum, TDatasourceFieldTypeEnum.dsFtDisplayName,
                TDatasourceFieldTypeEnum.dsFtOrganization, TDatasourceFieldTypeEnum.dsFtEmail, TDatasourceFieldTypeEnum.dsFtUri,
                TDatasourceFieldTypeEnum.dsFtString, TDatasourceFieldTypeEnum.dsFtString }, datasource.Fields.Select(f => f.FieldType));
        }

        [Fact]
        public void IncompleteSettingsAreRefused() {
            Assert.Equal("Url", Assert.Throws<ArgumentNullException>(() => new TDatasourceZendesk().Initialize("{\"UserName\":\"agent\",\"Password\":\"pw\"}", true)).ParamName);
            Assert.Equal("UserName", Assert.Throws<ArgumentNullException>(() => new TDatasourceZendesk().Initialize("{\"Url\":\"acme\",\"Password\":\"pw\"}", true)).ParamName);
            // Password and ApiKey share one parameter name, so either one satisfies this setting.
            Assert.Equal("Password/ApiKey", Assert.Throws<ArgumentNullException>(() => new TDatasourceZendesk().Initialize("{\"Url\":\"acme\",\"UserName\":\"agent\"}", true)).ParamName);
            // Assert.Throws matches the exact type, so JSON null must give ArgumentException
            // itself, not its subclass ArgumentNullException.
            Assert.Throws<ArgumentException>(() => new TDatasourceZendesk().Initialize("null", true));
        }
    }
}
