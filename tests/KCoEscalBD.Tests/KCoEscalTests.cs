/*
 * Tests each KCoEscal client call against the KCoEscalWCF server built under stubs.
 * ServidorFixture picks a free loopback port, trusts the server's certificate, starts the server
 * under mono and waits for its first output line. IClassFixture makes every test in KCoEscalTests
 * share that one process, and so its one in-memory database, whose tables outlive each test. Most
 * tests sign in through Ingresar, check the answers, and dispose their client. The fixture kills
 * the process at the end.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Xunit;

namespace KCoEscalBD.Tests
{
    // Arranca stubs/KCoEscalWCF con mono en un puerto libre y una inactividad corta, confiando en su certificado
    public class ServidorFixture : IDisposable
    {
        /// <summary>
        /// Idle seconds given to the server; the inactivity test sleeps two seconds past this.
        /// </summary>
        public const int g_segundosInactivo = 4;
        public readonly string g_puerto;
        private readonly Process g_proceso;

        public ServidorFixture()
        {
            // Port 0 lets the OS choose a free port, and stopping the listener at once leaves that
            // port for the server.
            TcpListener pLibre = new TcpListener(IPAddress.Loopback, 0);
            pLibre.Start();
            g_puerto = ((IPEndPoint)pLibre.LocalEndpoint).Port.ToString();
            pLibre.Stop();
            // The folder is found by climbing five levels from the test build output, so moving
            // either folder breaks the fixture.
            string pStStubs = Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/KCoEscalWCF/");
            // El cliente solo acepta un servidor de certificado confiable: el usuario confia en el del stand-in
            using (X509Store pAlmacen = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                pAlmacen.Open(OpenFlags.ReadWrite);
                pAlmacen.Add(X509CertificateLoader.LoadCertificateFromFile(pStStubs + "localhost.crt"));
            }
            string pStExe = pStStubs + "bin/KCoEscalWCF.exe";
            // The server reads the port and the idle seconds as its two arguments; standard output
            // is redirected so the next line can wait on it.
            g_proceso = Process.Start(new ProcessStartInfo("mono", pStExe + " " + g_puerto + " " + g_segundosInactivo) { RedirectStandardOutput = true });
            // The server prints this line only after its service host is open and its public
            // listener has started, so no test connects before it is ready.
            g_proceso.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            // Ending the process also ends its in-memory database and every open session.
            g_proceso.Kill();
        }
    }

    public class KCoEscalTests : IClassFixture<ServidorFixture>
    {
        private readonly ServidorFixture g_servidor;
        /// <summary>
        /// Passed by ref to the AS_ calls; xUnit builds a new instance for each test, so it starts
        /// null in each.
        /// </summary>
        private object g_ownerData = null;

        public KCoEscalTests(ServidorFixture pServidor)
        {
            g_servidor = pServidor;
        }

        private KCoEscal Ingresar()
        {
            KCoEscal pKCoEscal = new KCoEscal();
            pKCoEscal.Set_Appserver("localhost", g_servidor.g_puerto);
            Assert.Equal(0, pKCoEscal.ProgramLogin(new object[] { "ana", "clave" }, out object pDataOut, out string pStError));
            return pKCoEscal;
        }

        private static object[] Sql(KCoEscal pKCoEscal, params object[] pDataIN)
        {
            // pDataIN holds the SQL first and then the values for its ? marks, in order; rows come
            // back as object arrays.
            Assert.Equal(0, pKCoEscal.EjecutarSQL(pDataIN, out object pDataOut, out string pStError));
            return (object[])pDataOut;
        }

        // Un proveedor nuevo (una tabla) con dos filas
        private static string Proveedor(KCoEscal pKCoEscal, string pStNombre)
        {
            // The database lasts for the whole class, so each test that calls this passes its own
            // table name; a name used twice makes create table fail and the assert with it.
            Sql(pKCoEscal, "create table " + pStNombre + "(ID, NOMBRE)");
            // The columns have no type, so SQLite keeps 1, 2 and 3 as integers, which come back as
            // long: hence 2L and 3L in the asserts.
            Sql(pKCoEscal, "insert into " + pStNombre + " values (1, 'Ana'), (2, 'Luis')");
            return pStNombre;
        }

        [Fact]
        public void ProgramLogin_entra_con_usuario_y_clave_o_da_la_razon()
        {
            KCoEscal pKCoEscal = new KCoEscal();
            pKCoEscal.Set_Appserver("localhost", g_servidor.g_puerto);
            // The server refuses an empty user with code 1 and this reason; the same client then
            // signs in, and pDataOut carries the user name.
            Assert.Equal(1, pKCoEscal.ProgramLogin(new object[] { "", "clave" }, out object pDataOut, out string pStError));
            Assert.Equal("Usuario o clave vacios", pStError);
            Assert.Equal(0, pKCoEscal.ProgramLogin(new object[] { "ana", "clave" }, out pDataOut, out pStError));
            Assert.Equal(new object[] { "ana" }, pDataOut);
            pKCoEscal.Dispose();
        }

        [Fact]
        public void AsignaEmpresa_y_ActualizarSalidas_registran_la_salida()
        {
            KCoEscal pKCoEscal = Ingresar();
            pKCoEscal.AsignaEmpresa(new object[] { "EMP01" });
            pKCoEscal.ActualizarSalidas("NOMINA");
            // SALIDAS is shared, but only this test writes NOMINA, so exactly one row matches.
            Assert.Equal(new object[] { new object[] { "ana", "EMP01" } }, Sql(pKCoEscal, "select USUARIO, EMPRESA from SALIDAS where PROGRAMA = ?", "NOMINA"));
            pKCoEscal.Dispose();
        }

        [Fact]
        public void BuscarFechaServidor_da_la_hora_del_servidor()
        {
            KCoEscal pKCoEscal = Ingresar();
            // The server runs on the same machine, so its DateTime.Now should fall within a minute
            // of the test's.
            Assert.InRange(pKCoEscal.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
            pKCoEscal.Dispose();
        }

        [Fact]
        public void EjecutarSQL_devuelve_las_filas_o_1_y_el_error()
        {
            KCoEscal pKCoEscal = Ingresar();
            Proveedor(pKCoEscal, "SQL1");
            Assert.Equal(new object[] { new object[] { "Luis" } }, Sql(pKCoEscal, "select NOMBRE from SQL1 where ID = ?", 2));
            // A SQLite error gives code 1 and the SQLite message rather than an exception.
            Assert.Equal(1, pKCoEscal.EjecutarSQL(new object[] { "select * from NOEXISTE" }, out object pDataOut, out string pStError));
            Assert.Contains("no such table: NOEXISTE", pStError);
            pKCoEscal.Dispose();
        }

        [Fact]
        public void Generic_envia_los_datos_y_DBNull_como_vacio()
        {
            KCoEscal pKCoEscal = Ingresar();
            Assert.Equal(0, pKCoEscal.Generic(new object[] { "CALCULO", 7 }, out object pDataOut));
            Assert.Equal(new object[] { "CALCULO", 7 }, pDataOut);
            pKCoEscal.Generic(DBNull.Value, out pDataOut);
            // The server returns whatever arrives; the test expects DBNull.Value to come back as
            // an array holding one empty string.
            Assert.Equal(new object[] { "" }, pDataOut);
            pKCoEscal.Dispose();
        }

        [Fact]
        public void BuscarPathProgramaArreglo_da_la_ruta_de_cada_programa()
        {
            KCoEscal pKCoEscal = Ingresar();
            Sql(pKCoEscal, "insert into PROGRAMAS values ('NMNOMINA', '/kactus/nomina')");
            pKCoEscal.BuscarPathProgramaArreglo(new object[] { "NMNOMINA", "SINRUTA" }, "", "U", "ana", out object pDataOut);
            // SINRUTA has no row in PROGRAMAS, so its place in the result gets an empty string.
            Assert.Equal(new object[] { "/kactus/nomina", "" }, pDataOut);
            pKCoEscal.Dispose();
        }

        [Fact]
        public void GenerarRMT_da_el_numero_del_RMT_generado()
        {
            KCoEscal pKCoEscal = Ingresar();
            int pNumero = pKCoEscal.GenerarRMT(new object[] { "R1", 5 });
            // RMT's integer primary key takes the next rowid, so two inserts in a row get n and
            // n+1; the values are joined with |, so R1 and 5 are stored as R1|5.
            Assert.Equal(pNumero + 1, pKCoEscal.GenerarRMT(new object[] { "R2" }));
            Assert.Equal(new object[] { new object[] { "R1|5" } }, Sql(pKCoEscal, "select DATOS from RMT where ID = ?", pNumero));
            pKCoEscal.Dispose();
        }

        [Fact]
        public void AS_ApplyUpdates_y_AS_GetRecords_con_DBNull_y_sin_CommandText()
        {
            KCoEscal pKCoEscal = Ingresar();
            string pStProveedor = Proveedor(pKCoEscal, "CLIENTES");
            // The row {3, Eva} becomes insert into CLIENTES values (?, ?); with no errors the
            // server returns null, and the test expects the client to give DBNull.Value.
            Assert.Equal(DBNull.Value, pKCoEscal.AS_ApplyUpdates(pStProveedor, new object[] { new object[] { 3, "Eva" } }, -1, out int pErrores, ref g_ownerData));
            Assert.Equal(0, pErrores);
            object pParams = DBNull.Value;
            // A null CommandText makes the server run select * from the table, and Count -1 sets
            // no limit, so the two seeded rows plus Eva give 3.
            object pFilas = pKCoEscal.AS_GetRecords(pStProveedor, -1, out int pRecsOut, 0, null, ref pParams, ref g_ownerData);
            Assert.Equal(3, pRecsOut);
            Assert.Equal(new object[] { 3L, "Eva" }, ((object[])pFilas)[2]);
            pKCoEscal.Dispose();
        }

        [Fact]
        public void AS_Execute_corre_el_comando_con_sus_parametros()
        {
            KCoEscal pKCoEscal = Ingresar();
            string pStProveedor = Proveedor(pKCoEscal, "EMPLEADOS");
            object pParams = new object[] { "Ana Maria", 1 };
            pKCoEscal.AS_Execute(pStProveedor, "update EMPLEADOS set NOMBRE = ? where ID = ?", ref pParams, ref g_ownerData);
            pParams = new object[] { 1 };
            // Count 1 caps the result at one row.
            object pFilas = pKCoEscal.AS_GetRecords(pStProveedor, 1, out int pRecsOut, 0, "select NOMBRE from EMPLEADOS where ID = ?", ref pParams, ref g_ownerData);
            Assert.Equal(new object[] { new object[] { "Ana Maria" } }, pFilas);
            pKCoEscal.Dispose();
        }

        [Fact]
        public void AS_GetProviderNames_y_AS_GetParams()
        {
            KCoEscal pKCoEscal = Ingresar();
            string pStProveedor = Proveedor(pKCoEscal, "CARGOS");
            // The list also holds PROGRAMAS, SALIDAS, RMT and any table made by tests that ran
            // earlier, so the test checks only that CARGOS is in it.
            Assert.Contains("CARGOS", ((string)pKCoEscal.AS_GetProviderNames()).Split(','));
            // The server reads the column names, in table order, from a select that returns no
            // rows.
            Assert.Equal(new object[] { "ID", "NOMBRE" }, pKCoEscal.AS_GetParams(pStProveedor, ref g_ownerData));
            pKCoEscal.Dispose();
        }

        [Fact]
        public void AS_RowRequest_y_AS_DataRequest_con_DBNull()
        {
            KCoEscal pKCoEscal = Ingresar();
            string pStProveedor = Proveedor(pKCoEscal, "AREAS");
            // The server matches the table's first column, ID, against Row[0] = 2 and returns the
            // first row it finds.
            Assert.Equal(new object[] { 2L, "Luis" }, pKCoEscal.AS_RowRequest(pStProveedor, new object[] { 2 }, 0, ref g_ownerData));
            Assert.Equal(new object[] { "" }, pKCoEscal.AS_DataRequest(pStProveedor, DBNull.Value));
            Assert.Equal(new object[] { "CONSULTA" }, pKCoEscal.AS_DataRequest(pStProveedor, new object[] { "CONSULTA" }));
            pKCoEscal.Dispose();
        }

        [Fact]
        public void Una_falta_del_servidor_llega_como_COMException_con_su_mensaje()
        {
            KCoEscal pKCoEscal = Ingresar();
            object pParams = DBNull.Value;
            // The query fails on the server, whose fault handler puts the exception message in the
            // fault reason; the test expects it as a COMException.
            COMException pError = Assert.Throws<COMException>(() => pKCoEscal.AS_GetRecords("NOEXISTE", -1, out int pRecsOut, 0, null, ref pParams, ref g_ownerData));
            Assert.Contains("no such table: NOEXISTE", pError.Message);
            pKCoEscal.Dispose();
        }

        [Fact]
        public void Tras_la_inactividad_reingresa_y_reintenta_o_avisa()
        {
            KCoEscal pReintenta = Ingresar();
            KCoEscal pAvisa = Ingresar();
            // Sleeping 6 seconds passes the 4-second idle limit, so the server's per-channel
            // timers abort both sessions.
            Thread.Sleep((ServidorFixture.g_segundosInactivo + 2) * 1000);
            object pParams = DBNull.Value;
            // PROGRAMAS exists from the server's start; this read is expected to succeed even
            // though its session was aborted.
            pReintenta.AS_GetRecords("PROGRAMAS", -1, out int pRecsOut, 0, null, ref pParams, ref g_ownerData);
            // The other client is expected to report the timeout as a COMException on each call,
            // here Generic and then BuscarFechaServidor.
            COMException pError = Assert.Throws<COMException>(() => pAvisa.Generic(new object[] { 1 }, out object pDataOut));
            Assert.Contains("El tiempo de inactividad ha sido superado", pError.Message);
            pError = Assert.Throws<COMException>(() => pAvisa.BuscarFechaServidor());
            Assert.Contains("El tiempo de inactividad ha sido superado", pError.Message);
            pAvisa.Dispose();
            pReintenta.Dispose();
        }

        [Fact]
        public void Dispose_cierra_la_conexion()
        {
            KCoEscal pKCoEscal = Ingresar();
            pKCoEscal.Dispose();
            // Once the client is disposed, a call is expected to fail with a COMException.
            Assert.Throws<COMException>(() => pKCoEscal.BuscarFechaServidor());
        }
    }
}
