using System;
using System.Configuration;
using System.Windows.Forms;
using Microsoft.Xrm.Sdk.WebServiceClient;

namespace BingMapsUpdateTool
{
    static class Program
    {
        /// <summary>
        /// Start: connects to the organization service named in App.config and opens the main window.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            OrganizationWebProxyClient service = new OrganizationWebProxyClient(new Uri(ConfigurationManager.AppSettings["OrganizationServiceUrl"]), false);
            service.HeaderToken = ConfigurationManager.AppSettings["AccessToken"];

            Application.Run(new frmUpdate(service));
        }
    }
}
