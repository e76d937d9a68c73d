using System;
using System.Configuration;
using System.Linq;
using System.ServiceModel.Web;
using System.Threading;

namespace AllaZa
{
    /// <summary>
    /// Starts the storage service at each address of appSettings "ServiceUrl" (separated by ';')
    /// and runs until the process is stopped.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            string[] addresses = ConfigurationManager.AppSettings["ServiceUrl"].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            WebServiceHost[] hosts = addresses.Select(address => new WebServiceHost(typeof(Storage), new Uri(address.Trim()))).ToArray();
            foreach (WebServiceHost host in hosts)
            {
                host.Open();
                Console.WriteLine("Storage service listening on " + host.BaseAddresses[0]);
            }
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
