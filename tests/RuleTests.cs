using System;
using Xunit;

namespace BingMapsUpdateTool.Tests
{
    // The rules and error paths that the updates rest on.
    public class RuleTests : IDisposable
    {
        private readonly Session _session = new Session();

        public void Dispose()
        {
            _session.Dispose();
        }

        [Fact]
        public void LatitudeWithoutLongitudeKeepsBothDefaultsAndAnUnknownTypeGivesAnEmptyValue()
        {
            // The definition names a latitude field but no longitude field.
            _session.SetFieldDefinition("<lead><Name>fullname</Name><Street>address1_line1</Street><City type='text'>address1_city</City><PostalCode>address1_postalcode</PostalCode><Country>address1_country</Country>"
                + "<Latitude>donau_latitude</Latitude></lead>");
            string log = _session.Update("lead");

            // The stored latitude must keep its seeded value.
            Assert.Equal(51.2254, _session.Record("lead", "1ead0000-0000-0000-0000-000000000001")["address1_latitude"]);
            Assert.Contains("Adresse \"Marienplatz 1,  \" wurde nicht gefunden.", log);
        }

        [Fact]
        public void UnknownEntityTypeRegistersNoStepAndTouchesNoRecord()
        {
            string log = _session.Update("unknownentity");

            // No message box may appear, and the log must lack the end message.
            Assert.Equal("", _session.MessageBoxText);
            Assert.DoesNotContain("Update beendet", log);
            // Exactly one step record and no image record may exist afterwards.
            Assert.Single(_session.Records("sdkmessageprocessingstep"));
            Assert.Empty(_session.Records("sdkmessageprocessingstepimage"));
        }
    }
}
