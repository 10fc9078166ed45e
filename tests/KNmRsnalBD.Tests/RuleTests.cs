using System;
using System.Runtime.InteropServices;
using Xunit;

namespace KNmRsnalBD.Tests
{
    public class RuleTests : ServerTest
    {
        public RuleTests() : base(8612)
        {
        }

        [Fact]
        public void GetRecordsMapsParamsAndCommandText()
        {
            Login("ana", out dataOut, out error);
            object prms = DBNull.Value;
            // DBNull.Value becomes one empty-string parameter, which quote shows as ''.
            Assert.Equal("''", Text(Lib.AS_GetRecords("", -1, out recs, 0, "select quote(?)", ref prms, ref owner)));
            prms = 5;
            Assert.Equal("5", Text(Lib.AS_GetRecords("", -1, out recs, 0, "select quote(?)", ref prms, ref owner)));
            // A lone value goes through as one parameter, and Params comes back as an empty
            // string.
            Assert.Equal("", prms);
            prms = new object[] { "a", 2 };
            Assert.Equal("'a'\t2", Text(Lib.AS_GetRecords("", -1, out recs, 0, "select quote(?), quote(?)", ref prms, ref owner)));

            Sql("insert into programas values ('P9', '/p9')");
            // A null CommandText reads the whole provider table, as an empty one does.
            Assert.Contains("P9\t/p9", Text(Lib.AS_GetRecords("programas", -1, out recs, 0, null, ref prms, ref owner)));
        }

        [Fact]
        public void DataRequestMapsData()
        {
            Login("ana", out dataOut, out error);
            Sql("create table claves(id, nombre)");
            Sql("insert into claves values ('', 'vacia'), ('1', 'uno')");
            // DBNull.Value becomes one empty key, which matches the row whose id is ''.
            Assert.Equal("\tvacia", Text(Lib.AS_DataRequest("claves", DBNull.Value)));
            // A lone string, not wrapped in an array, is refused.
            Assert.Throws<COMException>(() => Lib.AS_DataRequest("claves", "1"));
        }

        [Fact]
        public void ServerFaultBecomesCOMException()
        {
            COMException e = Assert.Throws<COMException>(() => Lib.BuscarFechaServidor());
            Assert.Equal("La sesión no ha ingresado: llame primero a ProgramLogin", e.Message);
        }
    }
}
