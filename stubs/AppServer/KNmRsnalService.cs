// Stand-in for the application server, not part of the library: one instance a session, every
// answer computed from the call's input and one in-memory SQLite database shared by all sessions.
// A data packet is UTF-8 text: one line a row, fields separated by tabs.
using KNmRsnalBD.ServiceReference;
using Mono.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Text;

namespace AppServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class KNmRsnalService : IKNmRsnalWCF
    {
        static readonly SqliteConnection Db = OpenDb();

        string user;
        object company;

        static SqliteConnection OpenDb()
        {
            SqliteConnection db = new SqliteConnection("Data Source=:memory:");
            db.Open();
            using (SqliteCommand c = new SqliteCommand("create table salidas(usuario, programa, fecha);" +
                " create table programas(codigo, ruta); create table rmt(id integer primary key, valores)", db))
                c.ExecuteNonQuery();
            return db;
        }

        /// <summary>Runs sql with args as its parameters in order; SQLite NULL comes back as null.</summary>
        static List<object[]> Rows(string sql, IEnumerable<object> args)
        {
            lock (Db)
            using (SqliteCommand c = new SqliteCommand(sql, Db))
            {
                foreach (object a in args ?? new object[0]) c.Parameters.Add(new SqliteParameter { Value = a });
                List<object[]> rows = new List<object[]>();
                using (SqliteDataReader r = c.ExecuteReader())
                    while (r.Read())
                    {
                        object[] row = new object[r.FieldCount];
                        r.GetValues(row);
                        rows.Add(row.Select(v => v is DBNull ? null : v).ToArray());
                    }
                return rows;
            }
        }

        static string Table(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        static byte[] Packet(IEnumerable<object[]> rows)
        {
            return Encoding.UTF8.GetBytes(string.Join("\n", rows.Select(r => string.Join("\t", r.Select(Convert.ToString)))));
        }

        static byte[] RowsWithKey(string provider, object[] keys)
        {
            return Packet(Rows("select * from " + Table(provider), null)
                .Where(r => keys.Any(k => Convert.ToString(k) == Convert.ToString(r[0]))));
        }

        void LoggedIn()
        {
            if (user == null) throw new FaultException("La sesión no ha ingresado: llame primero a ProgramLogin");
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            string u = pDataIN != null && pDataIN.Length > 0 ? Convert.ToString(pDataIN[0]) : "";
            pDataOUT = null;
            pStError = "";
            if (u.Trim() == "")
            {
                pStError = "Debe indicar el usuario";
                return 1;
            }
            user = u;
            pDataOUT = new object[] { u };
            return 0;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            LoggedIn();
            company = pDataIN[0];
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            LoggedIn();
            pDataOUT = new object[] { user, company }.Concat(pDataIN).ToArray();
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            LoggedIn();
            return DateTime.Now;
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            LoggedIn();
            pDataOUT = new object[0];
            pStError = "";
            try
            {
                pDataOUT = Rows((string)pDataIN[0], pDataIN.Skip(1)).SelectMany(r => r).ToArray();
                return 0;
            }
            catch (SqliteException e)
            {
                pStError = e.Message;
                return 1;
            }
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            LoggedIn();
            Rows("insert into salidas values (?, ?, ?)", new object[] { user, pStCodProg, DateTime.Now });
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            LoggedIn();
            pDataOUT = pArrPrograma.Select(p => Rows("select ruta from programas where codigo = ?", new[] { p })
                .Select(r => r[0]).FirstOrDefault() ?? "").ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            LoggedIn();
            lock (Db)
            {
                Rows("insert into rmt(valores) values (?)", new object[] { string.Join("\t", pDataIN) });
                return Convert.ToInt32(Rows("select last_insert_rowid()", null)[0][0]);
            }
        }

        public object AS_GetProviderNames()
        {
            LoggedIn();
            return string.Join(",", Rows("select name from sqlite_master where type = 'table' order by name", null).Select(r => r[0]));
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            LoggedIn();
            return string.Join(",", Rows("pragma table_info(" + Table(ProviderName) + ")", null).Select(r => r[1]));
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            LoggedIn();
            List<object[]> rows = CommandText.Trim() == "" ? Rows("select * from " + Table(ProviderName), null) : Rows(CommandText, Params);
            if (Count >= 0) rows = rows.Take(Count).ToList();
            RecsOut = rows.Count;
            return Packet(rows);
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            LoggedIn();
            List<string> errors = new List<string>();
            foreach (string line in Encoding.UTF8.GetString((byte[])Delta).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] fields = line.Split('\t');
                try
                {
                    Rows("insert into " + Table(ProviderName) + " values (" + string.Join(", ", fields.Select(f => "?")) + ")", fields);
                }
                catch (SqliteException e)
                {
                    errors.Add(e.Message);
                }
            }
            ErrorCount = errors.Count;
            return errors.Count == 0 ? null : string.Join("\n", errors);
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            LoggedIn();
            return RowsWithKey(ProviderName, new[] { Row });
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            LoggedIn();
            return RowsWithKey(ProviderName, Data);
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            LoggedIn();
            Rows(CommandText, Params as object[] ?? new[] { Params });
        }
    }
}
