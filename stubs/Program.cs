// Stand-in program: starts the CRM server stand-in and the Bing Maps REST stand-in on this machine
// for BingMapsUpdateTool. Arguments: [seed data file] [gazetteer file]
using System;
using System.IO;
using System.ServiceModel;
using System.Threading;

namespace ServerStandIns
{
    static class Program
    {
        static void Main(string[] args)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            using (ServiceHost crm = OrganizationService.Open(args.Length > 0 ? args[0] : Path.Combine(dir, "seed.xml")))
            using (BingMapsRestService maps = new BingMapsRestService(args.Length > 1 ? args[1] : Path.Combine(dir, "gazetteer.csv")))
            {
                Console.WriteLine("CRM stand-in: " + OrganizationService.Url);
                Console.WriteLine("Bing Maps stand-in: " + BingMapsRestService.Url);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
