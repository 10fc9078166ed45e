using KNmRsnalBD;
using System;
using System.ServiceModel;
using System.Text;
using Xunit;

// Mono's configuration reader, used by every ServiceHost being built, is not safe across threads.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KNmRsnalBD.Tests
{
    /// <summary>A KNmRsnal joined to the stand-in's host, opened in this process on a localhost port.</summary>
    public abstract class ServerTest : IDisposable
    {
        readonly int port;
        ServiceHost host;
        protected readonly KNmRsnal Lib = new KNmRsnal();
        protected object dataOut, owner;
        protected string error;
        protected int recs;

        protected ServerTest(int port)
        {
            this.port = port;
            host = AppServer.Program.Open(port);
            Lib.Set_Appserver("localhost", port.ToString());
        }

        protected int Login(string user, out object dataOut, out string error)
        {
            return Lib.ProgramLogin(new object[] { user }, out dataOut, out error);
        }

        protected object[] Sql(params object[] sqlAndArgs)
        {
            object dataOut;
            string error;
            Assert.Equal(0, Lib.EjecutarSQL(sqlAndArgs, out dataOut, out error));
            return (object[])dataOut;
        }

        protected static string Text(object packet)
        {
            return Encoding.UTF8.GetString((byte[])packet);
        }

        /// <summary>The server goes away and a new one opens on the same port.</summary>
        protected void Drop()
        {
            host.Abort();
            host = AppServer.Program.Open(port);
        }

        public void Dispose()
        {
            host.Abort();
        }
    }
}
