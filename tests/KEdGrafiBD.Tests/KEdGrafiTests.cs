using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using AppServer;
using Xunit;

namespace KEdGrafiBD.Tests
{
    /// <summary>
    /// Calls KEdGrafi as its COM client does (Set_Appserver, ProgramLogin, then the call) against the
    /// stand-in application server, started on a free loopback port for each test.
    /// </summary>
    public class KEdGrafiTests : IDisposable
    {
        /// <summary>
        /// Not readonly, because DropConnection replaces it with a new host on the same port.
        /// </summary>
        AppServerHost server = new AppServerHost(0);
        readonly KEdGrafi kedgrafi = new KEdGrafi();

        public KEdGrafiTests()
        {
            server.Start();
            // Port is read after Start, because port 0 only becomes a real port once the listener
            // has started.
            kedgrafi.Set_Appserver("127.0.0.1", server.Port.ToString());
        }

        public void Dispose()
        {
            server.Stop();
        }

        void Login()
        {
            Assert.Equal(0, kedgrafi.ProgramLogin(new object[] { "ana", "clave" }, out _, out _));
        }

        void Sql(string sql, params object[] values)
        {
            // Builds { sql, value1, value2, ... }: the statement first, then the values that bind
            // to ?1, ?2 in order.
            object[] dataIn = new object[values.Length + 1];
            dataIn[0] = sql;
            values.CopyTo(dataIn, 1);
            Assert.Equal(0, kedgrafi.EjecutarSQL(dataIn, out _, out string error));
            Assert.Equal("", error);
        }

        /// <summary>
        /// Shortens the session's operation timeout to half a second and returns a query that outlasts it.
        /// </summary>
        string TimeoutAndSlowQuery()
        {
            // Reads KEdGrafi's private com field and treats it as the WCF channel, so that its
            // OperationTimeout can be changed.
            object com = typeof(KEdGrafi).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(kedgrafi);
            ((IContextChannel)com).OperationTimeout = TimeSpan.FromSeconds(0.5);
            // The recursive CTE counts to 20,000,000 and yields one row, so inserting from it adds
            // exactly one row.
            return "with recursive c(x) as (select 1 union all select x + 1 from c where x < 20000000) select count(*) from c";
        }

        #region Jobs
        [Fact]
        public void ProgramLogin_ReturnsTheServersResult()
        {
            Assert.Equal(0, kedgrafi.ProgramLogin(new object[] { "ana", "clave" }, out object dataOut, out _));
            Assert.Equal(new object[] { "ana" }, (object[])dataOut);

            Assert.Equal(1, kedgrafi.ProgramLogin(new object[] { "", "clave" }, out _, out string error));
            Assert.Contains("usuario", error);
        }

        [Fact]
        public void EjecutarSQL_RunsTheStatementsWithTheirValues()
        {
            Login();
            Sql("create table sql_t (id integer, nombre text)");
            Sql("insert into sql_t values (?1, ?2), (?3, ?4)", 1, "uno", 2, null);

            Assert.Equal(0, kedgrafi.EjecutarSQL(new object[] { "select * from sql_t where id >= ?1 order by id", 1 }, out object rows, out _));
            // SQLite integers come back as long, hence 1L and 2L for the ints that were sent.
            Assert.Equal(new object[] { new object[] { 1L, "uno" }, new object[] { 2L, null } }, (object[])rows);

            Assert.Equal(1, kedgrafi.EjecutarSQL(new object[] { "selec nada" }, out _, out string error));
            Assert.Contains("syntax error", error);

            // A statement whose reply times out has run on the server, so it is not sent again.
            COMException timeout = Assert.Throws<COMException>(() => kedgrafi.EjecutarSQL(new object[] { "insert into sql_t (id) " + TimeoutAndSlowQuery() }, out _, out _));
            Assert.Contains("El tiempo de inactividad", timeout.Message);
            Assert.Equal(0, kedgrafi.EjecutarSQL(new object[] { "select count(*) from sql_t" }, out rows, out _));
            // The count is 3: ids 1 and 2, plus the one row of the timed-out insert, which the
            // server finished. Sending it a second time would give 4.
            Assert.Equal(new object[] { new object[] { 3L } }, (object[])rows);
        }

        [Fact]
        public void AS_ApplyUpdates_ThenAS_GetRecords_ReturnsTheRows()
        {
            Login();
            Sql("create table upd_t (id integer primary key, nombre text)");
            object owner = null;
            object delta = new object[] { new object[] { 1, "uno" }, new object[] { 2, "dos" }, new object[] { 3, "tres" } };

            Assert.Equal(DBNull.Value, kedgrafi.AS_ApplyUpdates("upd_t", delta, -1, out int errors, ref owner));
            Assert.Equal(0, errors);

            object parameters = DBNull.Value;
            object records = kedgrafi.AS_GetRecords("upd_t", 2, out int recsOut, 0, null, ref parameters, ref owner);
            Assert.Equal(new object[] { new object[] { 1L, "uno" }, new object[] { 2L, "dos" } }, (object[])records);
            Assert.Equal(2, recsOut);

            // Updates whose reply times out were applied on the server, so they are not sent again.
            Sql("create view upd_lento as " + TimeoutAndSlowQuery());
            // Every insert into upd_t now runs the slow view, so the single-row update below
            // outlasts the timeout.
            Sql("create trigger upd_tr after insert on upd_t begin select * from upd_lento; end");
            COMException timeout = Assert.Throws<COMException>(() => kedgrafi.AS_ApplyUpdates("upd_t", new object[] { new object[] { 4, "cuatro" } }, -1, out _, ref owner));
            Assert.Contains("El tiempo de inactividad", timeout.Message);
            // Count -1 means no limit. The 4 rows are the three above plus the one applied despite
            // the timeout and sent only once.
            Assert.Equal(4, ((object[])kedgrafi.AS_GetRecords("upd_t", -1, out _, 0, null, ref parameters, ref owner)).Length);
        }

        [Fact]
        public void AS_GetRecords_SendsASingleParamAsAnArrayAndClearsIt()
        {
            Login();
            Sql("create table rec_t (id integer, nombre text)");
            Sql("insert into rec_t values (1, 'uno'), (2, 'dos')");
            object parameters = "dos";
            object owner = null;

            // A single value that is not an array reaches the server as { "dos" } and binds to ?1.
            object records = kedgrafi.AS_GetRecords("rec_t", -1, out int recsOut, 0, "select id from rec_t where nombre = ?1", ref parameters, ref owner);

            Assert.Equal(new object[] { new object[] { 2L } }, (object[])records);
            Assert.Equal(1, recsOut);
            Assert.Equal("", parameters);
        }

        [Fact]
        public void AS_ProviderCalls_ReachTheServer()
        {
            Login();
            Sql("create table prov_t (codigo text, valor integer)");
            object owner = null;
            object parameters = new object[] { "A", 10 };

            kedgrafi.AS_Execute("prov_t", "insert into prov_t values (?1, ?2)", ref parameters, ref owner);

            Assert.Contains("prov_t", ((string)kedgrafi.AS_GetProviderNames()).Split(','));
            Assert.Equal(new object[] { "codigo", "valor" }, (object[])kedgrafi.AS_GetParams("prov_t", ref owner));
            // The row is looked up by the table's first column, codigo; the integer comes back as
            // long.
            Assert.Equal(new object[] { "A", 10L }, (object[])kedgrafi.AS_RowRequest("prov_t", "A", 0, ref owner));
            Assert.Equal(new object[] { "x", 1 }, (object[])kedgrafi.AS_DataRequest("prov_t", new object[] { "x", 1 }));
            // DBNull.Value sent as Data comes back as a one-element array holding an empty string.
            Assert.Equal(new object[] { "" }, (object[])kedgrafi.AS_DataRequest("prov_t", DBNull.Value));
        }

        [Fact]
        public void ServerOperations_ReturnTheServersResults()
        {
            Login();
            kedgrafi.AsignaEmpresa(new object[] { "EMP1" });
            // Generic returns the count of its inputs, 2, and puts the company set by
            // AsignaEmpresa in front of them: { EMP1, a, 5 }.
            Assert.Equal(2, kedgrafi.Generic(new object[] { "a", 5 }, out object dataOut));
            Assert.Equal(new object[] { "EMP1", "a", 5 }, (object[])dataOut);

            Assert.InRange(kedgrafi.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
            kedgrafi.ActualizarSalidas("P01");

            kedgrafi.BuscarPathProgramaArreglo(new object[] { "P01", "P02" }, "/programas", "A", "ana", out object paths);
            Assert.Equal(new object[] { "/programas/P01", "/programas/P02" }, (object[])paths);
            Assert.Equal(3, kedgrafi.GenerarRMT(new object[] { 1, 2, 3 }));
        }

        [Fact]
        public void Dispose_ClosesTheLiveSession()
        {
            Login();

            kedgrafi.Dispose();

            Assert.Throws<COMException>(() => kedgrafi.BuscarFechaServidor());
        }
        #endregion

        #region Error paths
        [Fact]
        public void ServerFault_ReachesTheCallerAsCOMException()
        {
            COMException beforeLogin = Assert.Throws<COMException>(() => kedgrafi.GenerarRMT(new object[] { 1 }));
            Assert.Contains("ProgramLogin", beforeLogin.Message);

            Login();
            COMException emptyCode = Assert.Throws<COMException>(() => kedgrafi.ActualizarSalidas(""));
            Assert.Contains("código", emptyCode.Message);
        }

        [Fact]
        public void ProgramLogin_WithNoServer_ReturnsZeroAndTheError_AndDisposeDoesNotThrow()
        {
            server.Stop();

            // With no server, ProgramLogin still returns 0; the failure shows only as dataOut 0
            // and the connection error text in error.
            Assert.Equal(0, kedgrafi.ProgramLogin(new object[] { "ana", "clave" }, out object dataOut, out string error));
            Assert.Equal(0, dataOut);
            Assert.Contains("Connection refused", error);

            // The failed connection left the channel faulted, so Dispose aborts it.
            kedgrafi.Dispose();
        }

        void DropConnection()
        {
            // The session logs in and is used first, so the drop hits a live session. "if not
            // exists" lets the three calls in one test share the table.
            Login();
            Sql("create table if not exists drop_t (id integer)");
            server.Stop();
            // The new host starts on the old port with fresh sessions, none of them logged in,
            // while the static SQLite database and drop_t remain.
            server = new AppServerHost(server.Port);
            server.Start();
        }

        [Fact]
        public void AfterADroppedConnection_CallsReconnectAndReplayTheLogin()
        {
            DropConnection();
            object parameters = DBNull.Value;
            object owner = null;
            // This succeeds only if KEdGrafi reconnects and logs in again, because the new session
            // rejects calls without a login.
            Assert.NotNull(kedgrafi.AS_GetRecords("drop_t", -1, out _, 0, "", ref parameters, ref owner));

            DropConnection();
            Assert.Equal(0, kedgrafi.EjecutarSQL(new object[] { "select 1" }, out object rows, out _));
            Assert.Equal(new object[] { new object[] { 1L } }, (object[])rows);

            DropConnection();
            // Unlike the two calls above, Generic after a drop is expected to fail with the
            // timeout text.
            COMException ex = Assert.Throws<COMException>(() => kedgrafi.Generic(new object[] { "a" }, out _));
            Assert.Contains("El tiempo de inactividad", ex.Message);
        }
        #endregion
    }
}
