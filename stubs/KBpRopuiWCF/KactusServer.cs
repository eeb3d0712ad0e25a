// Stand-in for the Kactus application server: answers IKBpRopuiWCF from its input and one
// SQLite in-memory database for the whole process; the user and company belong to the session.
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Data.Sqlite;
using KBpRopuiBD.ServiceReference;

namespace KBpRopuiWCF
{
    public class KactusServer : IKBpRopuiWCF
    {
        static readonly SqliteConnection Db = OpenDb();

        public string Usuario;
        string empresa;

        static SqliteConnection OpenDb()
        {
            SqliteConnection db = new SqliteConnection("Data Source=:memory:");
            db.Open();
            new SqliteCommand("create table salidas (programa, usuario, empresa, fecha)", db).ExecuteNonQuery();
            return db;
        }

        static List<object[]> Rows(string sql, object parameters)
        {
            lock (Db)
                using (SqliteCommand command = new SqliteCommand(sql, Db))
                {
                    foreach (object value in parameters as object[] ?? new[] { parameters })
                        command.Parameters.Add(new SqliteParameter { Value = value });
                    List<object[]> rows = new List<object[]>();
                    using (SqliteDataReader reader = command.ExecuteReader())
                        while (reader.Read())
                        {
                            object[] row = new object[reader.FieldCount];
                            reader.GetValues(row);
                            rows.Add(row.Select(v => v is DBNull ? null : v).ToArray());
                        }
                    return rows;
                }
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            pDataOUT = null;
            if (pDataIN.Length < 2 || string.IsNullOrEmpty(pDataIN[0] as string) || string.IsNullOrEmpty(pDataIN[1] as string))
            {
                pStError = "Usuario y clave son obligatorios";
                return 1;
            }
            Usuario = (string)pDataIN[0];
            pDataOUT = new object[] { Usuario };
            pStError = "";
            return 0;
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            pDataOUT = null;
            pStError = "";
            try
            {
                pDataOUT = Rows((string)pDataIN[0], pDataIN.Skip(1).ToArray()).ToArray<object>();
                return 0;
            }
            catch (SqliteException e)
            {
                pStError = e.Message;
                return 1;
            }
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            List<object[]> rows = Rows(CommandText != "" ? CommandText : "select * from " + ProviderName, Params);
            object[] records = (Count < 0 ? rows : rows.Take(Count)).ToArray<object>();
            RecsOut = records.Length;
            return records;
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            List<object> errors = new List<object>();
            foreach (object[] row in (object[])Delta)
            {
                try
                {
                    Rows("insert into " + ProviderName + " values (" + string.Join(", ", row.Select(v => "?")) + ")", row);
                }
                catch (SqliteException e)
                {
                    errors.Add(e.Message);
                }
            }
            ErrorCount = errors.Count;
            return errors.Count == 0 ? null : errors.ToArray();
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Rows(CommandText, Params);
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            return Data;
        }

        public object AS_GetProviderNames()
        {
            return Rows("select name from sqlite_master where type = 'table'", null).Select(r => r[0]).ToArray();
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            return Rows("pragma table_info(" + ProviderName + ")", null).Select(r => r[1]).ToArray();
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            return Rows("select * from " + ProviderName + " where rowid = ?", Row).FirstOrDefault();
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            pDataOUT = pDataIN;
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            return DateTime.Now;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            empresa = (string)pDataIN[0];
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            Rows("insert into salidas values (?, ?, ?, ?)", new object[] { pStCodProg, Usuario, empresa, DateTime.Now });
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            pDataOUT = pArrPrograma.Select(codigo => codigo + ".exe " + pStParams).ToArray<object>();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            return pDataIN.Length;
        }
    }
}
