// Stand-in for the application server, not part of the library: it hosts the IKNmRsnalWCF
// service on this machine so that the library's calls have a server to reach.
using KNmRsnalBD.ServiceReference;
using System;
using System.ServiceModel;
using System.Threading;

namespace AppServer
{
    public static class Program
    {
        /// <summary>Opens the service at net.tcp://localhost:PORT/IKNmRsnalWCF, the address ServiceWrapper builds.</summary>
        public static ServiceHost Open(int port)
        {
            ServiceHost host = new ServiceHost(typeof(KNmRsnalService), new Uri("net.tcp://localhost:" + port + "/"));
            host.AddServiceEndpoint(typeof(IKNmRsnalWCF), new NetTcpBinding(SecurityMode.None), "IKNmRsnalWCF");
            host.Open();
            return host;
        }

        public static void Main(string[] args)
        {
            ServiceHost host = Open(args.Length > 0 ? int.Parse(args[0]) : 8523);
            Console.WriteLine("Serving at " + host.Description.Endpoints[0].Address);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
