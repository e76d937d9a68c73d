using System;
using System.Configuration;
using System.ServiceModel.Web;
using System.Threading;

namespace AllaZa
{
    /// <summary>
    /// Starts the storage service at appSettings "ServiceUrl" and runs until the process is stopped.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            using (WebServiceHost host = new WebServiceHost(typeof(Storage), new Uri(ConfigurationManager.AppSettings["ServiceUrl"])))
            {
                host.Open();
                Console.WriteLine("Storage service listening on " + ConfigurationManager.AppSettings["ServiceUrl"]);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
