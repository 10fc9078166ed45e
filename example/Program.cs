// Does the desktop caller's part: creates the library as CreateObject("KNmRsnalBD.KNmRsnal") would
// and uses it through its COM interfaces.
// Usage: Example.exe HOST PORT USER [SQL ...]
using KNmRsnalBD;
using Midas;
using System;
using System.Runtime.InteropServices;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // The one created object is used through both interfaces, the way a COM caller would
            // cast one instance.
            KNmRsnal obj = new KNmRsnal();
            IKNmRsnal rsnal = obj;
            IAppServer appServer = obj;

            // The host and port come from the first two arguments, and they are set before any
            // other call.
            rsnal.Set_Appserver(args[0], args[1]);
            try
            {
                Run(rsnal, appServer, args);
            }
            catch (COMException e)
            {
                Console.WriteLine("COMException: " + e.Message);
            }
            obj.Dispose();
        }

        static void Run(IKNmRsnal rsnal, IAppServer appServer, string[] args)
        {
            object dataOut;
            string error;
            // Login comes first, using the third argument as the user, because the later calls
            // need a logged-in session.
            int result = rsnal.ProgramLogin(new object[] { args[2] }, out dataOut, out error);
            Console.WriteLine("ProgramLogin: " + result + " " + error);

            for (int i = 3; i < args.Length; i++)
            {
                result = rsnal.EjecutarSQL(new object[] { args[i] }, out dataOut, out error);
                // dataOut need not be an array, so anything else prints as empty brackets.
                object[] values = dataOut as object[] ?? new object[0];
                Console.WriteLine("EjecutarSQL: " + result + " [" + string.Join(", ", values) + "] " + error);
            }

            Console.WriteLine("AS_GetProviderNames: " + appServer.AS_GetProviderNames());
        }
    }
}
