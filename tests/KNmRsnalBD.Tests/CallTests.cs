using System;
using System.Runtime.InteropServices;
using Xunit;

namespace KNmRsnalBD.Tests
{
    public class CallTests : ServerTest
    {
        public CallTests() : base(8611)
        {
        }

        [Fact]
        public void ConnectAndLogIn()
        {
            Assert.Equal(0, Login("ana", out dataOut, out error));
            Assert.Equal(new object[] { "ana" }, dataOut);

            // A blank user is refused: it trims to empty, so the result is 1 and error holds the
            // message.
            Assert.Equal(1, Login(" ", out dataOut, out error));
            Assert.Equal("Debe indicar el usuario", error);
        }

        [Fact]
        public void ReadsThroughDataProvider()
        {
            Login("ana", out dataOut, out error);
            Sql("create table leer(id, nombre)");
            Sql("insert into leer values (1, 'uno'), (2, 'dos'), (3, 'tres')");
            // An empty CommandText reads the whole table named by the provider, so no parameters
            // are needed here.
            object prms = DBNull.Value;

            Assert.Contains("leer", ((string)Lib.AS_GetProviderNames()).Split(','));
            Assert.Equal("id,nombre", Lib.AS_GetParams("leer", ref owner));
            // A Count of -1 takes every row and 2 takes the first two, which recs reports. The
            // packet is tab-separated text with one line a row.
            Assert.Equal("1\tuno\n2\tdos\n3\ttres", Text(Lib.AS_GetRecords("leer", -1, out recs, 0, "", ref prms, ref owner)));
            Assert.Equal("1\tuno\n2\tdos", Text(Lib.AS_GetRecords("leer", 2, out recs, 0, "", ref prms, ref owner)));
            Assert.Equal(2, recs);
            // Row and Data keys are compared as text with each row's first column, so 2 finds id
            // 2, and keys 1 and 3 find those two rows.
            Assert.Equal("2\tdos", Text(Lib.AS_RowRequest("leer", 2, 0, ref owner)));
            Assert.Equal("1\tuno\n3\ttres", Text(Lib.AS_DataRequest("leer", new object[] { 1, 3 })));
        }

        [Fact]
        public void WritesThroughDataProvider()
        {
            Login("ana", out dataOut, out error);
            Sql("create table escribir(id, nombre)");
            // The delta's fields arrive as strings, so "1" passed alone as the parameter matches
            // the first stored row.
            object prms = "1";
            int errors;

            // No failed rows gives DBNull.Value rather than null.
            Assert.Equal(DBNull.Value, Lib.AS_ApplyUpdates("escribir", System.Text.Encoding.UTF8.GetBytes("1\tuno\n2\tdos"), 0, out errors, ref owner));
            Assert.Equal(0, errors);
            Lib.AS_Execute("escribir", "delete from escribir where id = ?", ref prms, ref owner);
            Assert.Equal(new object[] { "2", "dos" }, Sql("select * from escribir"));
        }

        [Fact]
        public void AsignaEmpresaIsSeenThroughGeneric()
        {
            Login("ana", out dataOut, out error);
            // The answer puts the user and the company ahead of the input, and the result is the
            // input's length: 2 here. The company is null before AsignaEmpresa.
            Assert.Equal(2, Lib.Generic(new object[] { "x", 5 }, out dataOut));
            Assert.Equal(new object[] { "ana", null, "x", 5 }, dataOut);

            Lib.AsignaEmpresa(new object[] { "emp1" });
            // DBNull.Value goes out as one empty string, so the count is 1 and the last item is
            // "".
            Assert.Equal(1, Lib.Generic(DBNull.Value, out dataOut));
            Assert.Equal(new object[] { "ana", "emp1", "" }, dataOut);
        }

        [Fact]
        public void BuscarFechaServidor()
        {
            Login("ana", out dataOut, out error);
            // The server runs on the same machine, so its clock is within a minute of the test's.
            Assert.InRange(Lib.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void ActualizarSalidas()
        {
            Login("ana", out dataOut, out error);
            Lib.ActualizarSalidas("PRG7");
            Assert.Equal(new object[] { "ana" }, Sql("select usuario from salidas where programa = ?", "PRG7"));
        }

        [Fact]
        public void BuscarPathProgramaArreglo()
        {
            Login("ana", out dataOut, out error);
            Sql("insert into programas values ('P1', '/bin/p1')");
            Lib.BuscarPathProgramaArreglo(new object[] { "P1", "NOPE" }, "", "", "", out dataOut);
            // A code with no row in programas gives an empty path, so the output keeps the input's
            // length.
            Assert.Equal(new object[] { "/bin/p1", "" }, dataOut);
        }

        [Fact]
        public void GenerarRMT()
        {
            Login("ana", out dataOut, out error);
            int id = Lib.GenerarRMT(new object[] { "a", 2 });
            // The result is the new rmt row's id, and the stored value is the inputs joined by a
            // tab.
            Assert.Equal(new object[] { "a\t2" }, Sql("select valores from rmt where id = ?", id));
        }

        [Fact]
        public void EjecutarSQL()
        {
            Login("ana", out dataOut, out error);
            // The first item is the SQL and the rest are its parameters. SQLite returns 2 + 3 as
            // the long 5L, and the rows come back flattened into one array.
            Assert.Equal(new object[] { 5L, "x" }, Sql("select ? + ?, ?", 2, 3, "x"));

            // A bad statement does not throw: the result is 1 and error holds SQLite's message.
            Assert.Equal(1, Lib.EjecutarSQL(new object[] { "selec 1" }, out dataOut, out error));
            Assert.Contains("syntax error", error);
        }

        [Fact]
        public void DisposeClosesTheChannel()
        {
            // Disposing an object that never connected must not throw.
            new KNmRsnal().Dispose();

            Login("ana", out dataOut, out error);
            Lib.Dispose();
            Assert.Throws<COMException>(() => Lib.Generic(DBNull.Value, out dataOut));
        }
    }
}
