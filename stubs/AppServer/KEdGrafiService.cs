// Stand-in for the application server's operations. Login and company belong to the session (one
// instance per connection); the data is one in-memory SQLite database for the whole process, whose
// tables are the providers. SQL values are bound as parameters ?1, ?2, ...
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using KEdGrafiBD.ServiceReference;
using Microsoft.Data.Sqlite;

namespace AppServer
{
    public class KEdGrafiService : IKEdGrafiWCF
    {
        static readonly SqliteConnection Db = Abrir();
        bool logueado;
        object empresa;

        static SqliteConnection Abrir()
        {
            var db = new SqliteConnection("Data Source=:memory:");
            db.Open();
            return db;
        }

        void ExigeLogin()
        {
            if (!logueado) throw new FaultException("La sesión no ha ingresado: ejecute ProgramLogin");
        }

        static object[] Consultar(string sql, object[] valores, int maximo = -1)
        {
            lock (Db)
            {
                using SqliteCommand cmd = Db.CreateCommand();
                cmd.CommandText = sql;
                for (int i = 0; i < valores.Length; i++) cmd.Parameters.AddWithValue("?" + (i + 1), valores[i] ?? DBNull.Value);
                var filas = new List<object>();
                using SqliteDataReader reader = cmd.ExecuteReader();
                while ((maximo < 0 || filas.Count < maximo) && reader.Read())
                {
                    var fila = new object[reader.FieldCount];
                    for (int i = 0; i < fila.Length; i++) fila[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    filas.Add(fila);
                }
                return filas.ToArray();
            }
        }

        static string Identificador(string nombre) => "\"" + nombre.Replace("\"", "\"\"") + "\"";

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            string usuario = Convert.ToString(pDataIN[0]);
            if (string.IsNullOrEmpty(usuario))
            {
                pDataOUT = null;
                pStError = "El usuario no puede estar vacío";
                return 1;
            }
            logueado = true;
            pDataOUT = new object[] { usuario };
            pStError = "";
            return 0;
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            ExigeLogin();
            pStError = "";
            try
            {
                pDataOUT = Consultar((string)pDataIN[0], pDataIN.Skip(1).ToArray());
                return 0;
            }
            catch (SqliteException ex)
            {
                pDataOUT = null;
                pStError = ex.Message;
                return 1;
            }
        }

        public object AS_GetProviderNames()
        {
            ExigeLogin();
            return string.Join(",", Consultar("select name from sqlite_master where type = 'table' order by name", new object[0]).Select(f => ((object[])f)[0]));
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            ExigeLogin();
            object[] filas = CommandText == ""
                ? Consultar("select * from " + Identificador(ProviderName), new object[0], Count)
                : Consultar(CommandText, Params, Count);
            RecsOut = filas.Length;
            return filas;
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            ExigeLogin();
            var rechazadas = new List<object>();
            foreach (object[] fila in (object[])Delta)
            {
                try { Consultar("insert into " + Identificador(ProviderName) + " values (" + string.Join(", ", fila.Select((v, i) => "?" + (i + 1))) + ")", fila); }
                catch (SqliteException) { rechazadas.Add(fila); }
            }
            ErrorCount = rechazadas.Count;
            return rechazadas.Count == 0 ? null : rechazadas.ToArray();
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            ExigeLogin();
            Consultar(CommandText, Params as object[] ?? new object[0]);
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            ExigeLogin();
            return Consultar("select name from pragma_table_info(?1)", new object[] { ProviderName }).Select(f => ((object[])f)[0]).ToArray();
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            ExigeLogin();
            object columna = ((object[])Consultar("select name from pragma_table_info(?1) where cid = 0", new object[] { ProviderName })[0])[0];
            return Consultar("select * from " + Identificador(ProviderName) + " where " + Identificador((string)columna) + " = ?1", new[] { Row }).FirstOrDefault();
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            ExigeLogin();
            return Data;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            ExigeLogin();
            empresa = pDataIN[0];
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            ExigeLogin();
            pDataOUT = new[] { empresa }.Concat(pDataIN).ToArray();
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            ExigeLogin();
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            ExigeLogin();
            if (string.IsNullOrEmpty(pStCodProg)) throw new FaultException("El código del programa está vacío");
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            ExigeLogin();
            pDataOUT = pArrPrograma.Select(codigo => (object)(pStParams + "/" + codigo)).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            ExigeLogin();
            return pDataIN.Length;
        }
    }
}
