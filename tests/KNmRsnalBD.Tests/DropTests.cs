using System;
using System.Runtime.InteropServices;
using Xunit;

namespace KNmRsnalBD.Tests
{
    public class DropTests : ServerTest
    {
        public DropTests() : base(8613)
        {
        }

        [Fact]
        public void RetryingCallsReconnectAndLogInAgain()
        {
            Login("ana", out dataOut, out error);
            Sql("create table reconectar(id)");
            object prms = DBNull.Value;

            Drop();
            Assert.Equal("", Text(Lib.AS_GetRecords("reconectar", -1, out recs, 0, "", ref prms, ref owner)));
            Drop();
            Assert.Equal(DBNull.Value, Lib.AS_ApplyUpdates("reconectar", new byte[] { (byte)'7' }, 0, out recs, ref owner));
            Drop();
            Assert.Equal(0, Lib.EjecutarSQL(new object[] { "select id from reconectar" }, out dataOut, out error));
            Assert.Equal(new object[] { "7" }, dataOut);
        }

        [Fact]
        public void CallsThatDoNotRetryReportTheDrop()
        {
            object prms = null;
            Action[] calls =
            {
                () => Lib.AS_GetProviderNames(),
                () => Lib.AS_Execute("", "select 1", ref prms, ref owner),
                () => Lib.Generic(DBNull.Value, out dataOut),
                () => Lib.BuscarFechaServidor(),
            };
            foreach (Action call in calls)
            {
                Login("ana", out dataOut, out error);
                Drop();
                COMException e = Assert.Throws<COMException>(call);
                Assert.StartsWith("System.TimeoutException", e.Message);
                Assert.EndsWith("El tiempo de inactividad ha sido superado, por favor ingrese nuevamente", e.Message);
                Lib.Set_Appserver("localhost", "8613");
            }

            Login("ana", out dataOut, out error);
            Drop();
            Assert.Equal(0, Login("ana", out dataOut, out error));
            Assert.Equal(0, dataOut);
            Assert.NotEmpty(error);
        }

        [Fact]
        public void RefusedStoredLoginReachesTheCaller()
        {
            Login("", out dataOut, out error);
            Drop();
            COMException e = Assert.Throws<COMException>(() => Lib.EjecutarSQL(new object[] { "select 1" }, out dataOut, out error));
            Assert.Equal("Debe indicar el usuario", e.Message);
        }
    }
}
