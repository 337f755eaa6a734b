/*
 * Checks the tool's behavior through its main window. xUnit makes a new JobTests instance for each
 * test, so each test gets its own Session from the field initializer and disposes it through
 * Dispose. A test sets the form's boxes, calls _session.Update with an entity name and then
 * asserts on the returned log text, the counter label, the message box text and the records read
 * back with Record and Records. Test parallelization is switched off for the assembly, so the
 * tests run one after another.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Xrm.Sdk;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BingMapsUpdateTool.Tests
{
    // What the tool does, one test each, run through the main window against the stand-ins.
    public class JobTests : IDisposable
    {
        private readonly Session _session = new Session();

        public void Dispose()
        {
            _session.Dispose();
        }

        /// <summary>
        /// Main ends in Application.Run, which blocks until its window closes, so it runs on its
        /// own thread. Any exception is kept in error, because an exception thrown on that thread
        /// would not fail the test.
        /// </summary>
        [Fact]
        public void StartOpensTheMainWindow()
        {
            Exception error = null;
            Thread start = new Thread(() =>
            {
                try { typeof(frmUpdate).Assembly.EntryPoint.Invoke(null, null); }
                catch (Exception e) { error = e; }
            });
            start.Start();
            frmUpdate form = null;
            // Polls at most 1000 times, 10 ms apart (about 10 seconds), and stops early once the
            // window is found or Main has failed.
            for (int i = 0; i < 1000 && form == null && error == null; i++)
            {
                Thread.Sleep(10);
                // The session's own frmUpdate is open in the same process, so it is skipped to
                // find the window Main opened.
                form = Application.OpenForms.OfType<frmUpdate>().FirstOrDefault(f => f != _session.Form);
            }

            Assert.Null(error);
            Assert.NotNull(form);
            // The controls belong to the thread that created them, so they are read and the form
            // is closed on that thread through Invoke.
            form.Invoke(new MethodInvoker(() =>
            {
                Assert.True(form.Visible);
                Assert.True(form.btnUpdate.Enabled);
                Assert.False(form.btnCancel.Enabled);
                Assert.True(form.txtLog.Multiline && form.txtLog.ReadOnly);
                Assert.All(new Control[] { form.txtEntityName, form.txtAttr, form.txtValue, form.chkTestKey, form.chkEmptyLatLon, form.lblUpdated }, c => Assert.Same(form, c.Parent));
                form.Close();
            }));
            // Closing the form ends Application.Run, so Main returns and the thread ends within
            // the 10 seconds given here.
            Assert.True(start.Join(10000));
        }

        [Fact]
        public void UpdateGeocodesEveryAccountWithStreetOrCity()
        {
            string log = _session.Update("account");

            // The message box text ends with "\n", while the log ends with the same words after
            // "\r\n".
            Assert.Equal("Update beendet\n", _session.MessageBoxText);
            Assert.EndsWith("\r\nUpdate beendet", log);
            // Six accounts have a street or a city, so the counter shows 6 of 6.
            Assert.Equal("6 / 6", _session.Form.lblUpdated.Text);
            Entity regensburg = _session.Record("account", "a0000000-0000-0000-0000-000000000001");
            Assert.Equal(49.0134, regensburg["address1_latitude"]);
            Assert.Equal(12.1016, regensburg["address1_longitude"]);
            Assert.Equal(48.1374, _session.Record("account", "a0000000-0000-0000-0000-000000000002")["address1_latitude"]);
            Assert.Equal(8.6821, _session.Record("account", "a0000000-0000-0000-0000-000000000006")["address1_longitude"]);
            Assert.Equal(50.9384, _session.Record("account", "a0000000-0000-0000-0000-000000000007")["address1_latitude"]);
            Assert.Contains("account (Donau Schifffahrt GmbH) erfolgreich geupdatet", log);
            // A record without a name is saved and logged as updated
            Assert.Contains("account () erfolgreich geupdatet", log);
            Assert.DoesNotContain("fehlgeschlagen", log);
            // A record without street and city is not read
            Assert.False(_session.Record("account", "a0000000-0000-0000-0000-000000000004").Contains("address1_latitude"));
            // The old step is removed, the run's step and image are gone
            Assert.Empty(_session.Records("sdkmessageprocessingstep"));
            Assert.Empty(_session.Records("sdkmessageprocessingstepimage"));
        }

        [Fact]
        public void TestKeyModeGeocodesOneRecordAtATimeWithAPause()
        {
            // With test key mode on, lblUpdated's last change marks when the last record was
            // counted, and the log's final line marks the end of the run.
            _session.Form.chkTestKey.Checked = true;
            Stopwatch watch = Stopwatch.StartNew();
            long counted = 0, ended = 0;
            _session.Form.lblUpdated.TextChanged += (sender, e) => counted = watch.ElapsedMilliseconds;
            _session.Form.txtLog.TextChanged += (sender, e) => { if (_session.Form.txtLog.Text.EndsWith("Update beendet")) ended = watch.ElapsedMilliseconds; };
            string log = _session.Update("account");

            // The pause follows each record, the last one too
            Assert.True(ended - counted >= 200, (ended - counted) + " ms");
            Assert.Equal("6 / 6", _session.Form.lblUpdated.Text);
            // Records follow the query's order, city descending
            string[] names = Regex.Matches(log, @"account \((.*?)\) erfolgreich").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
            // The empty name belongs to the record without a name, which comes last in this order.
            Assert.Equal(new[] { "Donau Schifffahrt GmbH", "Passau Logistik", "Weißbräu AG", "Rheinufer eG", "" }, names);
            Assert.Equal(48.5665, _session.Record("account", "a0000000-0000-0000-0000-000000000005")["address1_latitude"]);
        }

        [Fact]
        public void FiltersLimitTheRunToMatchingRecords()
        {
            _session.Form.txtAttr.Text = "address1_city";
            _session.Form.txtValue.Text = "Regensburg";
            _session.Update("account");

            // Only the record whose address1_city equals Regensburg is read.
            Assert.Equal("1 / 1", _session.Form.lblUpdated.Text);
            Assert.Equal(49.0134, _session.Record("account", "a0000000-0000-0000-0000-000000000001")["address1_latitude"]);
            Assert.False(_session.Record("account", "a0000000-0000-0000-0000-000000000002").Contains("address1_latitude"));

            // The attribute filter needs both boxes; empty coordinates leave out Passau and Regensburg
            _session.Form.txtValue.Text = "";
            _session.Form.chkEmptyLatLon.Checked = true;
            _session.Update("account");

            // txtAttr still holds address1_city, but txtValue is empty, so no attribute filter
            // applies. Record 1 has coordinates from the first run and record 5 has its seeded
            // latitude 48.5, which leaves four of the six.
            Assert.Equal("4 / 4", _session.Form.lblUpdated.Text);
            // Record 5 keeps its seeded 48.5 rather than the 48.5665 a geocode gives it, which
            // shows that it was skipped.
            Assert.Equal(48.5, _session.Record("account", "a0000000-0000-0000-0000-000000000005")["address1_latitude"]);
            Assert.Equal(48.1374, _session.Record("account", "a0000000-0000-0000-0000-000000000002")["address1_latitude"]);
        }

        [Fact]
        public void FieldMappingComesFromTheConfigurationElseTheDefaults()
        {
            string log = _session.Update("contact");

            // Postal code, then a lookup's name as city; a picklist's label as country
            Assert.Equal(48.2085, _session.Record("contact", "c0000000-0000-0000-0000-000000000001")["address1_latitude"]);
            Assert.Equal(53.5503, _session.Record("contact", "c0000000-0000-0000-0000-000000000002")["address1_latitude"]);
            // This contact's address is not found, so the run logs it and goes on to the next
            // record.
            Assert.Contains("Adresse Erpelweg 1  Entenhausen Schweiz konnte nicht gefunden werden.", log);
            Assert.Contains("contact (Anna Huber) erfolgreich geupdatet", log);

            // Own coordinates, keyed by activityid
            log = _session.Update("appointment");
            Entity appointment = _session.Record("appointment", "ab000000-0000-0000-0000-000000000001");
            Assert.Equal(51.0504, appointment["donau_latitude"]);
            Assert.Equal(13.7373, appointment["donau_longitude"]);
            Assert.Contains("appointment (Termin Dresden) erfolgreich geupdatet", log);

            // No entry for lead: address1 fields and fullname
            log = _session.Update("lead");
            Assert.Equal(51.2254, _session.Record("lead", "1ead0000-0000-0000-0000-000000000001")["address1_latitude"]);
            Assert.Contains("lead (Dieter Lang) erfolgreich geupdatet", log);
        }

        [Fact]
        public void BingKeyComesFromTheOrganizationElseTheConfigurationRecord()
        {
            // Setting the organization's bingmapsapikey to null removes it, so the lead's
            // coordinates can only come from the key in the configuration record.
            _session.Service.Update(new Entity("organization", new Guid("0f000000-0000-0000-0000-000000000001")) { ["bingmapsapikey"] = null });
            _session.Update("lead");

            Assert.Equal(51.2254, _session.Record("lead", "1ead0000-0000-0000-0000-000000000001")["address1_latitude"]);

            // With neither key no record is written
            _session.Service.Delete("donau_configuration", new Guid("cf000000-0000-0000-0000-000000000002"));
            string log = _session.Update("account");

            Assert.Contains("Vorgang abgebrochen:\r\nEs konnte keine Bing Id gefunden werden.", log);
            Assert.EndsWith("\r\nUpdate beendet", log);
            Assert.False(_session.Record("account", "a0000000-0000-0000-0000-000000000001").Contains("address1_latitude"));
        }

        [Fact]
        public void CancelStopsTheRunAndRemovesTheStep()
        {
            string log = _session.Update("account", cancel: true);

            Assert.Equal("Vorgang abgebrochen\n", _session.MessageBoxText);
            int written = Regex.Matches(log, "erfolgreich geupdatet").Count;
            // At least one record is written before the cancel takes effect, and fewer than all
            // six.
            Assert.InRange(written, 1, 5);
            // Accounts whose latitude differs from the seeded 48.5 are the ones written in this
            // run. Their number must match the successes in the log, so each logged success is a
            // stored write.
            Assert.Equal(written, _session.Records("account").Count(a => a.Contains("address1_latitude") && (double)a["address1_latitude"] != 48.5));
            Assert.Empty(_session.Records("sdkmessageprocessingstep"));
            Assert.True(_session.Form.btnUpdate.Enabled);
            Assert.False(_session.Form.btnCancel.Enabled);
        }

        [Fact]
        public void FailedUpdateIsLoggedAndTheRunGoesOn()
        {
            // The lead's metadata does not list donau_latitude or donau_longitude, so every update
            // through this mapping is refused by the service.
            _session.SetFieldDefinition("<lead><Name>fullname</Name><Street>address1_line1</Street><City>address1_city</City><PostalCode>address1_postalcode</PostalCode><Country>address1_country</Country>"
                + "<Latitude>donau_latitude</Latitude><Longitude>donau_longitude</Longitude></lead>");
            string log = _session.Update("lead");

            // One failure is expected for each of the two leads, and the run still reaches its
            // end.
            Assert.Equal(2, Regex.Matches(log, "Update bei lead fehlgeschlagen:\r\n'lead' entity doesn't contain attribute with Name = 'donau_").Count);
            Assert.EndsWith("\r\nUpdate beendet", log);
            // Failed records still count toward the counter, which shows 2 of 2.
            Assert.Equal("2 / 2", _session.Form.lblUpdated.Text);
            Assert.False(_session.Record("lead", "1ead0000-0000-0000-0000-000000000001").Contains("donau_latitude"));
        }
    }
}
