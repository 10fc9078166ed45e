using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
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
            Sql("insert into reconectar values (7)");
            object prms = DBNull.Value;

            // The table and its row outlive the drop, so the read returns 7 once it has logged in
            // again on the new session.
            Drop();
            Assert.Equal("7", Text(Lib.AS_GetRecords("reconectar", -1, out recs, 0, "", ref prms, ref owner)));
        }

        [Fact]
        public void CallsThatDoNotRetryReportTheDrop()
        {
            object prms = null;
            // Each of these calls is expected to fail once after a drop instead of retrying.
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
                // Each round sets the server again and logs in before its own drop.
                Lib.Set_Appserver("localhost", "8613");
            }

            Login("ana", out dataOut, out error);
            Drop();
            // A login after a drop does not retry either: it returns 1, with 0 in dataOut and a
            // message in error.
            Assert.Equal(1, Login("ana", out dataOut, out error));
            Assert.Equal(0, dataOut);
            Assert.NotEmpty(error);
        }

        [Fact]
        public void TimedOutWritesAreReportedAndNotRepeated()
        {
            Login("ana", out dataOut, out error);
            Sql("create table lenta(id)");
            Sql("create table cuenta(n)");
            // cuenta gets 5000 rows, so the trigger's self-join visits 5000 × 5000 = 25,000,000
            // pairs for each insert into lenta, which makes every write slow.
            Sql("insert into cuenta with recursive c(x) as (select 1 union all select x + 1 from c where x < 5000) select x from c");
            Sql("create trigger lento after insert on lenta begin select max(a.n + b.n) from cuenta a, cuenta b; end");
            Action[] writes =
            {
                () => Lib.EjecutarSQL(new object[] { "insert into lenta values (1)" }, out dataOut, out error),
                () => Lib.AS_ApplyUpdates("lenta", new byte[] { (byte)'2' }, 0, out recs, ref owner),
            };
            foreach (Action write in writes)
            {
                // The channel is in the private field com. It is read again each round, after the
                // previous round's Set_Appserver, and given a 200 ms timeout.
                IContextChannel channel = (IContextChannel)typeof(KNmRsnal).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Lib);
                channel.OperationTimeout = TimeSpan.FromMilliseconds(200);
                COMException e = Assert.Throws<COMException>(write);
                Assert.StartsWith("System.TimeoutException", e.Message);
                Lib.Set_Appserver("localhost", "8613");
                Login("ana", out dataOut, out error);
            }
            // Each write lands exactly once. The 1 from EjecutarSQL stays an integer, and the '2'
            // byte of the delta is stored as text.
            Assert.Equal(new object[] { 1L, "2" }, Sql("select id from lenta"));
        }

        [Fact]
        public void RefusedStoredLoginReachesTheCaller()
        {
            // The empty user is refused here. After the drop, the read's repeated login with that
            // user must fail with the same message.
            Login("", out dataOut, out error);
            Drop();
            object prms = DBNull.Value;
            COMException e = Assert.Throws<COMException>(() => Lib.AS_GetRecords("", -1, out recs, 0, "select 1", ref prms, ref owner));
            Assert.Equal("Debe indicar el usuario", e.Message);
        }
    }
}
