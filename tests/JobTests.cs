using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Xrm.Sdk;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BingMapsUpdateTool.Tests
{
    public class JobTests : IDisposable
    {
        private readonly Session _session = new Session();

        public void Dispose()
        {
            _session.Dispose();
        }

        [Fact]
        public void UpdateGeocodesEveryAccountWithStreetOrCity()
        {
            string log = _session.Update("account");

            Assert.Contains("Update beendet", _session.MessageBoxText);
            Assert.EndsWith("\r\nUpdate beendet", log);
            Assert.Equal("6 / 6", _session.Form.lblUpdated.Text);
            Entity regensburg = _session.Record("account", "a0000000-0000-0000-0000-000000000001");
            Assert.Equal(49.0134, regensburg["address1_latitude"]);
            Assert.Equal(12.1016, regensburg["address1_longitude"]);
            Assert.Equal(8.6821, _session.Record("account", "a0000000-0000-0000-0000-000000000006")["address1_longitude"]);
            Assert.Equal(50.9384, _session.Record("account", "a0000000-0000-0000-0000-000000000007")["address1_latitude"]);
            Assert.Contains("account (Donau Schifffahrt GmbH) erfolgreich geupdatet", log);
            Assert.Empty(_session.Records("sdkmessageprocessingstep"));
            Assert.Empty(_session.Records("sdkmessageprocessingstepimage"));
        }
    }
}
