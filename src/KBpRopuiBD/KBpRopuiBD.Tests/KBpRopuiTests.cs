/*
 * xUnit tests that drive KBpRopui against a server process shared by all tests of the class
 * through the Servidor fixture. Each test opens its own session with Sesion, which logs in and can
 * seed a table with three rows. All sessions of one server process share one in-memory database,
 * so each test seeds a table of its own name. RespuestaTardia swaps the client's channel for a
 * proxy that lets the server run a call but makes the client time out, so a test can check the
 * call still took effect and surfaced as a COMException. Only ConexionCaida starts its own server,
 * because it stops and restarts it.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using KBpRopuiBD.ServiceReference;
using Xunit;

namespace KBpRopuiBD.Tests
{
    // Each job of KBpRopui as the Delphi client joins it: Set_Appserver, ProgramLogin, then the call.
    public class KBpRopuiTests : IClassFixture<Servidor>
    {
        /// <summary>
        /// xUnit builds one Servidor for the whole class and disposes it after the last test, so
        /// every test talks to the same server process and database.
        /// </summary>
        readonly Servidor servidor;

        public KBpRopuiTests(Servidor servidor)
        {
            this.servidor = servidor;
        }

        /// <summary>
        /// Logs in as "ana"; with a table name it also creates that table and inserts rows 1 'uno',
        /// 2 'dos', 3 'tres'. The columns have no declared type, so integers read back as long,
        /// which is why the asserts use 2L and 3L.
        /// </summary>
        KBpRopui Sesion(string tabla = null)
        {
            KBpRopui kactus = servidor.Conectar();
            Assert.Equal(0, kactus.ProgramLogin(new object[] { "ana", "clave" }, out object datos, out string error));
            if (tabla != null)
                Assert.Equal(0, kactus.EjecutarSQL(new object[] { "create table " + tabla + " (codigo, nombre); insert into " + tabla + " values (1, 'uno'), (2, 'dos'), (3, 'tres')" }, out datos, out error));
            return kactus;
        }

        // A channel whose answers come too late: the server runs each call, then the client times out.
        public class CanalLento : DispatchProxy
        {
            /// <summary>
            /// The client's real channel; every call goes on to it first.
            /// </summary>
            public IKBpRopuiWCF Canal;

            /// <summary>
            /// The call is forwarded before the throw, so the server runs it and its changes stay.
            /// The client then sees a TimeoutException, and the return and out values are lost.
            /// </summary>
            protected override object Invoke(MethodInfo metodo, object[] argumentos)
            {
                metodo.Invoke(Canal, argumentos);
                throw new TimeoutException();
            }
        }

        /// <summary>
        /// Relies on KBpRopui keeping its channel in a private instance field named "com" of type
        /// IKBpRopuiWCF. If that field is renamed, GetField returns null and the next line fails
        /// with a NullReferenceException.
        /// </summary>
        static void RespuestaTardia(KBpRopui kactus)
        {
            FieldInfo com = typeof(KBpRopui).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance);
            IKBpRopuiWCF lento = DispatchProxy.Create<IKBpRopuiWCF, CanalLento>();
            ((CanalLento)lento).Canal = (IKBpRopuiWCF)com.GetValue(kactus);
            com.SetValue(kactus, lento);
        }

        [Fact]
        public void ProgramLogin_DevuelveLosDatosDelUsuarioOElError()
        {
            using KBpRopui kactus = servidor.Conectar();
            // An empty password gives 1 with the server's message rather than an exception.
            Assert.Equal(1, kactus.ProgramLogin(new object[] { "ana", "" }, out object datos, out string error));
            Assert.Equal("Usuario y clave son obligatorios", error);
            Assert.Equal(0, kactus.ProgramLogin(new object[] { "ana", "clave" }, out datos, out error));
            Assert.Equal(new object[] { "ana" }, datos);
        }

        [Fact]
        public void LlamadaSinLogin_EsCOMExceptionConElMensajeDelServidor()
        {
            using KBpRopui kactus = servidor.Conectar();
            // The server rejects every operation but ProgramLogin and BuscarFechaServidor before a
            // login, and the fault is expected to reach the caller as a COMException carrying the
            // server's text.
            COMException e = Assert.Throws<COMException>(() => kactus.GenerarRMT(new object[] { 1 }));
            Assert.Contains("ProgramLogin", e.Message);
        }

        [Fact]
        public void EjecutarSQL_DevuelveFilasOElError()
        {
            using KBpRopui kactus = Sesion("sql");
            // Values after the SQL bind to the ? marks in order: codigo >= 2 and nombre <> 'tres'
            // leave only the row (2, 'dos').
            Assert.Equal(0, kactus.EjecutarSQL(new object[] { "select codigo, nombre from sql where codigo >= ? and nombre <> ?", 2, "tres" }, out object filas, out string error));
            Assert.Equal(new object[] { new object[] { 2L, "dos" } }, filas);
            // A SQL error is reported through the return value 1 and the error text, not as an
            // exception.
            Assert.Equal(1, kactus.EjecutarSQL(new object[] { "selec 1" }, out filas, out error));
            Assert.Contains("syntax error", error);
            // From here the insert times out on the client but runs on the server. The later count
            // of 1 shows the row was written, and that the next call is expected to reach the
            // server again.
            RespuestaTardia(kactus);
            Assert.Throws<COMException>(() => kactus.EjecutarSQL(new object[] { "insert into sql values (4, 'cuatro')" }, out filas, out error));
            kactus.EjecutarSQL(new object[] { "select count(*) from sql where codigo = 4" }, out filas, out error);
            Assert.Equal(new object[] { new object[] { 1L } }, filas);
        }

        [Fact]
        public void AS_GetRecords_DeProveedorYDeComando()
        {
            using KBpRopui kactus = Sesion("registros");
            // Count -1 asks for all rows, so 3 come back. filas[2] is (3, 'tres') because a plain
            // select returns the rows in insertion order.
            object parametros = DBNull.Value, dueno = null;
            object[] filas = (object[])kactus.AS_GetRecords("registros", -1, out int cuantos, 0, null, ref parametros, ref dueno);
            Assert.Equal(3, cuantos);
            Assert.Equal(new object[] { 3L, "tres" }, filas[2]);
            // A single value rather than an array is bound as one parameter. codigo > 1 matches
            // 'dos' and 'tres', and Count 1 keeps only the first, so cuantos is 1.
            parametros = 1;
            filas = (object[])kactus.AS_GetRecords("registros", 1, out cuantos, 0, "select nombre from registros where codigo > ?", ref parametros, ref dueno);
            Assert.Equal(new object[] { new object[] { "dos" } }, filas);
            Assert.Equal(1, cuantos);
            // Each element of an array binds to its own ?, so codigo in (1, 3) gives 2 rows.
            parametros = new object[] { 1, 3 };
            filas = (object[])kactus.AS_GetRecords("registros", -1, out cuantos, 0, "select nombre from registros where codigo in (?, ?)", ref parametros, ref dueno);
            Assert.Equal(2, cuantos);
        }

        [Fact]
        public void AS_ApplyUpdates_SinErroresDevuelveDBNull()
        {
            using KBpRopui kactus = Sesion("cambios");
            object dueno = null;
            // Each inner array is inserted as one row. With no failures the server's null result
            // is expected as DBNull.Value and the error count as 0.
            object resultado = kactus.AS_ApplyUpdates("cambios", new object[] { new object[] { 4, "cuatro" }, new object[] { 5, "cinco" } }, -1, out int errores, ref dueno);
            Assert.Equal(DBNull.Value, resultado);
            Assert.Equal(0, errores);
            kactus.EjecutarSQL(new object[] { "select nombre from cambios where codigo > 3" }, out object filas, out string error);
            Assert.Equal(new object[] { new object[] { "cuatro" }, new object[] { "cinco" } }, filas);
            // As in EjecutarSQL, the timed-out apply still inserts row 9 on the server, and the
            // next query must see it.
            RespuestaTardia(kactus);
            Assert.Throws<COMException>(() => kactus.AS_ApplyUpdates("cambios", new object[] { new object[] { 9, "nueve" } }, -1, out errores, ref dueno));
            kactus.EjecutarSQL(new object[] { "select count(*) from cambios where codigo = 9" }, out filas, out error);
            Assert.Equal(new object[] { new object[] { 1L } }, filas);
        }

        [Fact]
        public void AS_Execute_EjecutaYUnErrorDelServidorEsCOMException()
        {
            using KBpRopui kactus = Sesion("ejecutar");
            // The array binds 2 to the ? in the delete, leaving rows 1 and 3.
            object parametros = new object[] { 2 }, dueno = null;
            kactus.AS_Execute("ejecutar", "delete from ejecutar where codigo = ?", ref parametros, ref dueno);
            kactus.EjecutarSQL(new object[] { "select codigo from ejecutar" }, out object filas, out string error);
            Assert.Equal(new object[] { new object[] { 1L }, new object[] { 3L } }, filas);
            // A server-side error in AS_Execute has no status return, so it is expected as a
            // COMException whose message names the missing table.
            COMException e = Assert.Throws<COMException>(() => kactus.AS_Execute("ejecutar", "delete from no_existe", ref parametros, ref dueno));
            Assert.Contains("no_existe", e.Message);
        }

        [Fact]
        public void AS_DataRequest_EnviaLosDatosOUnVacioPorDBNull()
        {
            using KBpRopui kactus = Sesion();
            // The data is echoed back. DBNull.Value is expected to be sent as an array holding one
            // empty string.
            Assert.Equal(new object[] { "a", 2 }, kactus.AS_DataRequest("p", new object[] { "a", 2 }));
            Assert.Equal(new object[] { "" }, kactus.AS_DataRequest("p", DBNull.Value));
        }

        [Fact]
        public void AS_GetProviderNames_AS_GetParams_AS_RowRequest()
        {
            using KBpRopui kactus = Sesion("proveedor");
            object dueno = null;
            // Provider names are table names. Contains is used because the shared database also
            // holds salidas and other tests' tables.
            Assert.Contains("proveedor", (object[])kactus.AS_GetProviderNames());
            // Params are the provider's column names, in table order.
            Assert.Equal(new object[] { "codigo", "nombre" }, kactus.AS_GetParams("proveedor", ref dueno));
            // Row 2 is matched by rowid, which follows insertion order, so it is (2, 'dos').
            Assert.Equal(new object[] { 2L, "dos" }, kactus.AS_RowRequest("proveedor", 2, 0, ref dueno));
        }

        [Fact]
        public void Generic_EnviaLosDatosYDBNullComoUnVacio()
        {
            using KBpRopui kactus = Sesion();
            // Generic returns the number of elements and echoes them. DBNull.Value becomes { "" },
            // so its count is 1.
            Assert.Equal(2, kactus.Generic(new object[] { "x", 7 }, out object salida));
            Assert.Equal(new object[] { "x", 7 }, salida);
            Assert.Equal(1, kactus.Generic(DBNull.Value, out salida));
            Assert.Equal(new object[] { "" }, salida);
        }

        [Fact]
        public void BuscarFechaServidor_GenerarRMT_BuscarPathProgramaArreglo()
        {
            using KBpRopui kactus = Sesion();
            // Client and server run on the same machine, so a one-minute window around the local
            // clock must hold the server time.
            Assert.InRange(kactus.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
            // GenerarRMT returns the element count, 3 here.
            Assert.Equal(3, kactus.GenerarRMT(new object[] { "a", "b", "c" }));
            // Each path is the code plus ".exe " plus the parameter string.
            kactus.BuscarPathProgramaArreglo(new object[] { "NOM", "PER" }, "/s", "A", "ana", out object rutas);
            Assert.Equal(new object[] { "NOM.exe /s", "PER.exe /s" }, rutas);
        }

        [Fact]
        public void ActualizarSalidas_RegistraUsuarioYEmpresa()
        {
            using KBpRopui kactus = Sesion();
            // The company is kept in the session, so it must be set before ActualizarSalidas
            // writes the row with user "ana" and company "EMP1".
            kactus.AsignaEmpresa(new object[] { "EMP1" });
            kactus.ActualizarSalidas("NOMINA");
            kactus.EjecutarSQL(new object[] { "select usuario, empresa from salidas where programa = ?", "NOMINA" }, out object filas, out string error);
            Assert.Equal(new object[] { new object[] { "ana", "EMP1" } }, filas);
        }

        [Fact]
        public void Dispose_CierraElCanal()
        {
            // No using here, because Dispose is the subject: any call after it is expected to fail
            // with a COMException.
            KBpRopui kactus = Sesion();
            kactus.Dispose();
            Assert.Throws<COMException>(() => kactus.GenerarRMT(new object[] { 1 }));
        }

        [Fact]
        public void ConexionCaida_SeReabreYSeIngresaDeNuevo()
        {
            // A private server, so stopping it cannot break the shared fixture the other tests
            // use.
            using (Servidor propio = new Servidor())
            {
                KBpRopui kactus = propio.Conectar();
                kactus.ProgramLogin(new object[] { "ana", "clave" }, out object datos, out string error);
                // The restarted process has no session, and the old channel points at the dead
                // one.
                propio.Detener();
                propio.Iniciar();
                // The first call after the restart is expected to fail with the inactivity
                // message. BuscarFechaServidor needs no login, so the failure comes from the
                // broken channel.
                COMException e = Assert.Throws<COMException>(() => kactus.BuscarFechaServidor());
                Assert.Contains("El tiempo de inactividad ha sido superado", e.Message);
                // The next call is expected to succeed after the client reopens the channel and
                // logs in again; "select 5" yields 5L.
                Assert.Equal(0, kactus.EjecutarSQL(new object[] { "select 5" }, out object filas, out error));
                Assert.Equal(new object[] { new object[] { 5L } }, filas);
                // With the server down for good, the first two calls are expected to fail like the
                // one after the restart. The third is expected to fail with a message naming the
                // port, as an attempt to reconnect does.
                propio.Detener();
                Assert.Throws<COMException>(() => kactus.BuscarFechaServidor());
                e = Assert.Throws<COMException>(() => kactus.Generic(new object[] { 1 }, out datos));
                Assert.Contains("El tiempo de inactividad ha sido superado", e.Message);
                e = Assert.Throws<COMException>(() => kactus.EjecutarSQL(new object[] { "select 5" }, out filas, out error));
                Assert.Contains(propio.Puerto, e.Message);
                kactus.Dispose();
            }
        }
    }
}
