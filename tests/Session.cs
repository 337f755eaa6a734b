using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.WebServiceClient;
using ServerStandIns;
using Xunit;

namespace BingMapsUpdateTool.Tests
{
    // The stand-ins freshly seeded, and the main window as the start makes it, shown so that the
    // worker's Invoke calls reach it.
    public sealed class Session : IDisposable
    {
        private readonly ServiceHost _crm;
        private readonly BingMapsRestService _maps;
        public readonly OrganizationWebProxyClient Service;
        public readonly frmUpdate Form;
        private readonly List<Form> _boxes = new List<Form>();
        public string MessageBoxText = "";

        public Session()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            _crm = OrganizationService.Open(Path.Combine(dir, "seed.xml"));
            _maps = new BingMapsRestService(Path.Combine(dir, "gazetteer.csv"));
            Service = new OrganizationWebProxyClient(new Uri(ConfigurationManager.AppSettings["OrganizationServiceUrl"]), false);
            Service.HeaderToken = ConfigurationManager.AppSettings["AccessToken"];
            // The test thread calls the service itself, which the start's UI thread never does; a
            // service call waiting on the form's synchronization context here would not return.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            Form = new frmUpdate(Service);
            Form.Show();
        }

        // Clicks Update (and Cancel right after it when asked), pumps the window's messages until the
        // run has reset the window, closes each message box on the way and returns the log.
        public string Update(string entityName, bool cancel = false)
        {
            Form.txtEntityName.Text = entityName;
            Form.btnUpdate.PerformClick();
            if (cancel)
                Form.btnCancel.PerformClick();
            DateTime end = DateTime.Now.AddSeconds(60);
            while (!(Form.btnUpdate.Enabled && Form.prgUpdate.Style == ProgressBarStyle.Blocks) && DateTime.Now < end)
            {
                Application.DoEvents();
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm" && !_boxes.Contains(f)).ToList())
                {
                    // Mono's message box form keeps its text in this field
                    _boxes.Add(box);
                    MessageBoxText += box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box) + "\n";
                    box.BeginInvoke(new MethodInvoker(box.Close));
                }
                Thread.Sleep(10);
            }
            Assert.True(Form.btnUpdate.Enabled && Form.prgUpdate.Style == ProgressBarStyle.Blocks, "the run did not end: " + Form.txtLog.Text);
            return Form.txtLog.Text;
        }

        public Entity[] Records(string entityName)
        {
            return Service.RetrieveMultiple(new FetchExpression("<fetch><entity name='" + entityName + "'><all-attributes /></entity></fetch>")).Entities.ToArray();
        }

        public Entity Record(string entityName, string id)
        {
            return Records(entityName).Single(r => r.Id == new Guid(id));
        }

        // Sets the FieldDefinition of the "Bing Maps Config" record to the given entries.
        public void SetFieldDefinition(string entries)
        {
            Service.Update(new Entity("donau_configuration", new Guid("cf000000-0000-0000-0000-000000000001")) { ["donau_value_str"] = "<FieldDefinition>" + entries + "</FieldDefinition>" });
        }

        public void Dispose()
        {
            Form.Dispose();
            Service.Dispose();
            _maps.Dispose();
            _crm.Close();
        }
    }
}
