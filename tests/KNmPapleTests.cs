/*
 * Runs KNmPaple against the KNmPapleWCF test server, which the Servidor fixture starts once for
 * the test class on a free loopback port, with Console output captured so that tests can read the
 * calls the server printed. Each test gets its own KNmPaple, usually through Conectar, which sets
 * the address and logs in, and then checks results, ref and out values, and the printed calls.
 * Marca and Desde cut the printed text from a point, so a test sees only calls made after it.
 * Reiniciar and CortarTrasRecibir break sessions or replies, which is how the tests check what
 * KNmPaple does on a lost connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.ServiceModel;
using KNmPapleBD;
using Xunit;

namespace KNmPapleBD.Tests
{
    /// <summary>The stand-in server on a free port of localhost, with what it prints.</summary>
    public class Servidor : IDisposable
    {
        /// <summary>
        /// Found by starting a listener on port 0 and reading back the port the system gave it; the
        /// listener is stopped before the host opens on that port.
        /// </summary>
        public readonly int Puerto;
        /// <summary>Held to the end: under Mono, a session that the collector drops can stall the stand-in.</summary>
        private readonly List<KNmPaple> conectados = new List<KNmPaple>();
        /// <summary>
        /// Replaced by Reiniciar, so code that keeps this value must read it again after a restart.
        /// </summary>
        public ServiceHost Host;
        /// <summary>
        /// Passed to Console.SetOut, so every line any code in the process prints through Console
        /// lands here, including the server's record of each call.
        /// </summary>
        private readonly Salida salida = new Salida();

        /// <summary>What the stand-in prints; AlRecibir runs on each line, inside the call.</summary>
        private class Salida : StringWriter
        {
            /// <summary>
            /// Runs on the thread of the service call that printed, so OperationContext.Current
            /// inside it belongs to that call; CortarTrasRecibir relies on this.
            /// </summary>
            public Action<string> AlRecibir = linea => { };

            public override void WriteLine(string linea)
            {
                // The line is stored before the callback runs, so it already shows in Desde even
                // when the callback aborts the channel.
                base.WriteLine(linea);
                AlRecibir(linea);
            }
        }

        public Servidor()
        {
            // Redirected before the host opens, so the line Abrir prints and every later call is
            // captured.
            Console.SetOut(salida);
            var libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            Puerto = ((IPEndPoint) libre.LocalEndpoint).Port;
            libre.Stop();
            Host = KNmPapleWCF.Program.Abrir(Puerto);
        }

        /// <summary>Restarts the stand-in on the same port; the open sessions are lost.</summary>
        public void Reiniciar()
        {
            // Abort drops the open sessions at once. Because the host reopens on the same port,
            // clients keep a valid address but hold dead sessions, which the lost-connection tests
            // need.
            Host.Abort();
            Host = KNmPapleWCF.Program.Abrir(Puerto);
        }

        /// <summary>Drops the session once the stand-in has run the operation, before it replies.</summary>
        public void CortarTrasRecibir(string operacion)
        {
            // A one-shot handler: lines from other operations pass through, and the first line of
            // the named operation triggers the cut.
            salida.AlRecibir = linea =>
            {
                if (!linea.StartsWith(operacion + "(")) return;
                // Reset before aborting, so a later call to the same operation, such as one sent
                // again, is not cut.
                salida.AlRecibir = otra => { };
                // The line is printed at the start of the operation, so the operation body still
                // runs, but its reply cannot go out on the aborted channel; the client sees a
                // failure after the server has already acted.
                OperationContext.Current.Channel.Abort();
            };
        }

        /// <summary>What the stand-in printed since the mark, which Marca returns.</summary>
        public string Desde(int marca)
        {
            return salida.ToString().Substring(marca);
        }

        public int Marca()
        {
            // The captured text is never cleared and only grows, so a mark stays a valid start for
            // Desde.
            return salida.ToString().Length;
        }

        /// <summary>
        /// The object is added to conectados before connecting, so it is held even if a later step
        /// throws. The login result is ignored, so a refused login, as with an empty password,
        /// still returns the object.
        /// </summary>
        public KNmPaple Conectar(string usuario = "usuario", string clave = "clave")
        {
            var paple = new KNmPaple();
            conectados.Add(paple);
            paple.Set_Appserver("localhost:" + Puerto, "KNmPapleWCF");
            object datos;
            string error;
            paple.ProgramLogin(new object[] {usuario, clave}, out datos, out error);
            return paple;
        }

        public void Dispose()
        {
            // Only the host is aborted; the clients held in conectados are not disposed.
            Host.Abort();
        }
    }

    /// <summary>
    /// With IClassFixture, xUnit builds one Servidor for all tests in this class and disposes it
    /// after the last one, so the server's static counters and provider list carry over between
    /// tests.
    /// </summary>
    public class KNmPapleTests : IClassFixture<Servidor>
    {
        private readonly Servidor servidor;

        public KNmPapleTests(Servidor servidor)
        {
            this.servidor = servidor;
        }

        /// <summary>
        /// Uses a new KNmPaple instead of Conectar, so the first login on it is the one checked. It
        /// also checks that a second login on the same object reaches the server and is refused
        /// with code 1.
        /// </summary>
        [Fact]
        public void ProgramLogin_AcceptsUserAndReportsRefusal()
        {
            var paple = new KNmPaple();
            paple.Set_Appserver("localhost:" + servidor.Puerto, "KNmPapleWCF");
            object datos;
            string error;

            Assert.Equal(2, paple.ProgramLogin(new object[] {"usuario", "clave"}, out datos, out error));
            Assert.Equal("usuario", ((object[]) datos)[0]);
            Assert.Equal("", error);

            Assert.Equal(1, paple.ProgramLogin(new object[] {"usuario", ""}, out datos, out error));
            Assert.Equal("Usuario o clave vacíos", error);
            paple.Dispose();
        }

        [Fact]
        public void AS_GetRecords_ReturnsServerValueAndClearsParams()
        {
            var paple = servidor.Conectar();
            object parametros = new object[] {1, "x"};
            object duenio = null;
            int registros;

            var valor = (object[]) paple.AS_GetRecords("clientes", -1, out registros, 0, "select", ref parametros,
                ref duenio);

            // The test server answers with ProviderName, CommandText and Params, and sets RecsOut
            // to the number of Params, 2 here.
            Assert.Equal(new object[] {"clientes", "select", new object[] {1, "x"}}, valor);
            Assert.Equal(2, registros);
            // The ref Params is expected back as an empty string, not the array the server
            // received.
            Assert.Equal("", parametros);
        }

        [Fact]
        public void AS_GetRecords_NormalisesItsArguments()
        {
            var paple = servidor.Conectar();
            object duenio = null;
            int registros;

            object nulo = DBNull.Value;
            var valor = (object[]) paple.AS_GetRecords("p", 0, out registros, 0, null, ref nulo, ref duenio);
            // DBNull.Value as Params is expected to reach the server as a one-element array
            // holding an empty string, and a null CommandText as an empty string.
            Assert.Equal("", valor[1]);
            Assert.Equal(new object[] {""}, valor[2]);

            object uno = 5;
            valor = (object[]) paple.AS_GetRecords("p", 0, out registros, 0, "c", ref uno, ref duenio);
            // A single non-array value such as 5 is expected to arrive wrapped in a one-element
            // array.
            Assert.Equal(new object[] {5}, valor[2]);
        }

        [Fact]
        public void AS_ApplyUpdates_NullResultIsDBNull()
        {
            var paple = servidor.Conectar();
            object duenio = null;
            int errores;

            // The test server returns null here, so DBNull.Value can only come from KNmPaple
            // turning that null into DBNull.Value.
            Assert.Same(DBNull.Value, paple.AS_ApplyUpdates("clientes", new object[] {1, 2}, 0, out errores, ref duenio));
            Assert.Equal(0, errores);
        }

        [Fact]
        public void AS_Execute_SendsTheCommand()
        {
            var paple = servidor.Conectar();
            object parametros = null, duenio = null;

            paple.AS_Execute("clientes", "delete", ref parametros, ref duenio);

            // The test server sets OwnerData to CommandText, so "delete" coming back shows both
            // that the command arrived and that the ref value was copied back.
            Assert.Equal("delete", duenio);
        }

        [Fact]
        public void ProviderCalls()
        {
            var paple = servidor.Conectar();
            object duenio = "d";

            Assert.Equal(new object[] {"prov1", "d"}, paple.AS_GetParams("prov1", ref duenio));
            Assert.Equal(new object[] {1, "a"}, paple.AS_DataRequest("prov2", new object[] {1, "a"}));
            Assert.Equal(new object[] {"prov1", "fila", 3}, paple.AS_RowRequest("prov1", "fila", 3, ref duenio));

            var nombres = Array.ConvertAll((object[]) paple.AS_GetProviderNames(), n => (string) n);
            // The server's provider list is static and records names in order of first use, so
            // prov1, used first, must come before prov2.
            Assert.True(Array.IndexOf(nombres, "prov1") < Array.IndexOf(nombres, "prov2"));
            // prov1 was used twice but must be listed once, because names are added only if
            // missing.
            Assert.Single(nombres, "prov1");
        }

        [Fact]
        public void DBNullIsSentAsOneEmptyString_AndDataRequestCastsUnwrapped()
        {
            var paple = servidor.Conectar();
            object datos;

            Assert.Equal(new object[] {""}, paple.AS_DataRequest("p", DBNull.Value));
            Assert.Equal(1, paple.Generic(DBNull.Value, out datos));
            Assert.Equal(new object[] {""}, datos);
            // A string as Data is expected to fail with the cast error itself, not with a
            // COMException.
            Assert.Throws<InvalidCastException>(() => paple.AS_DataRequest("p", "no arreglo"));
        }

        [Fact]
        public void Generic_AndEjecutarSQL_ReturnData()
        {
            var paple = servidor.Conectar();
            object datos;
            string error;

            // The test server echoes the input and returns its length, so 2 and then 1 are the
            // lengths of the arrays sent.
            Assert.Equal(2, paple.Generic(new object[] {"a", 1}, out datos));
            Assert.Equal(new object[] {"a", 1}, datos);

            Assert.Equal(1, paple.EjecutarSQL(new object[] {"update"}, out datos, out error));
            Assert.Equal(new object[] {"update"}, datos);
            Assert.Equal("", error);
        }

        [Fact]
        public void BuscarFechaServidor_ReturnsServerDate()
        {
            var fecha = servidor.Conectar().BuscarFechaServidor();

            // Server and test share the machine's clock, so the minute on each side only allows
            // for the time the call takes.
            Assert.InRange(fecha, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void ActualizarSalidas_AndAsignaEmpresa_ReachTheServer()
        {
            var paple = servidor.Conectar();
            // The mark is taken after Conectar, so the login line is not part of the text checked.
            var marca = servidor.Marca();

            paple.ActualizarSalidas("P01");
            paple.AsignaEmpresa(new object[] {7, "empresa"});

            // These calls return nothing, so the printed line is the only evidence that they
            // arrived. Nested arrays print in brackets, as Texto formats them.
            Assert.Contains("ActualizarSalidas(P01)", servidor.Desde(marca));
            Assert.Contains("AsignaEmpresa([7, empresa])", servidor.Desde(marca));
        }

        [Fact]
        public void BuscarPathProgramaArreglo_ReturnsData()
        {
            object datos;

            servidor.Conectar().BuscarPathProgramaArreglo(new object[] {"a", "b"}, "params", "tipo", "cod", out datos);

            // The test server appends the three strings to the array it receives.
            Assert.Equal(new object[] {"a", "b", "params", "tipo", "cod"}, datos);
        }

        [Fact]
        public void GenerarRMT_GivesSuccessiveNumbers()
        {
            var paple = servidor.Conectar();

            var primero = paple.GenerarRMT(new object[] {"rmt"});

            // The counter is static and shared by every session of the server, so only the step of
            // one between consecutive calls is checked, not its value.
            Assert.Equal(primero + 1, paple.GenerarRMT(new object[] {"rmt"}));
        }

        [Fact]
        public void ServerFailure_IsCOMExceptionWithFaultText()
        {
            object datos;
            string error;

            // A null pDataIN makes the test server throw on pDataIN.Length.
            // IncludeExceptionDetailInFaults puts that exception's message in the fault, which the
            // test expects as the start of the COMException message.
            var ex = Assert.Throws<COMException>(() => servidor.Conectar().EjecutarSQL(null, out datos, out error));

            Assert.StartsWith("Object reference not set to an instance of an object", ex.Message);
        }

        [Fact]
        public void CallBeforeSetAppserverOrAfterDispose_IsCOMException()
        {
            // Both a KNmPaple with no server set and one that has been disposed are expected to
            // raise a COMException.
            Assert.Throws<COMException>(() => new KNmPaple().BuscarFechaServidor());

            var paple = servidor.Conectar();
            paple.Dispose();
            Assert.Throws<COMException>(() => paple.BuscarFechaServidor());
        }

        [Fact]
        public void LostConnection_LogsInAgainAndRetries()
        {
            var aceptado = servidor.Conectar();
            var rechazado = servidor.Conectar("usuario", "");
            // Both objects log in before the restart, so each holds a session the restart
            // destroys; rechazado's login was refused.
            servidor.Reiniciar();
            var marca = servidor.Marca();
            object parametros = "", duenio = null;
            int registros;

            var valor = (object[]) aceptado.AS_GetRecords("p", 0, out registros, 0, "c", ref parametros, ref duenio);
            Assert.Equal("c", valor[1]);
            // The data returned shows that the call was retried, and the printed ProgramLogin
            // shows that the stored user and password were sent again.
            Assert.Contains("ProgramLogin([usuario, clave])", servidor.Desde(marca));

            var ex = Assert.Throws<COMException>(() =>
                rechazado.AS_GetRecords("p", 0, out registros, 0, "c", ref parametros, ref duenio));
            // The repeated login for rechazado is refused, and the server's refusal text becomes
            // the exception message.
            Assert.Equal("Usuario o clave vacíos", ex.Message);
        }

        [Fact]
        public void LostConnection_IsNotRetriedByLoginExecuteAndGeneric()
        {
            var login = servidor.Conectar();
            var execute = servidor.Conectar();
            var generic = servidor.Conectar();
            servidor.Reiniciar();
            var marca = servidor.Marca();
            object datos, parametros = null, duenio = null;
            string error;

            Assert.Equal(0, login.ProgramLogin(new object[] {"usuario", "clave"}, out datos, out error));
            // After the restart, ProgramLogin is expected to report the failure by returning 0,
            // with datos set to 0 and an error text, instead of throwing.
            Assert.Equal(0, datos);
            Assert.NotEmpty(error);
            var ex = Assert.Throws<COMException>(() => execute.AS_Execute("p", "c", ref parametros, ref duenio));
            Assert.EndsWith("El tiempo de inactividad ha sido superado, por favor ingrese nuevamente", ex.Message);
            ex = Assert.Throws<COMException>(() => generic.Generic(new object[] {1}, out datos));
            Assert.EndsWith("El tiempo de inactividad ha sido superado, por favor ingrese nuevamente", ex.Message);
            // Nothing printed since the mark shows that none of the three calls, nor any new
            // login, reached the server.
            Assert.Equal("", servidor.Desde(marca));
        }

        [Fact]
        public void LostReply_ApplyUpdatesAndEjecutarSQL_AreNotSentAgain()
        {
            var paple = servidor.Conectar();
            object datos, duenio = null;
            string error;
            int errores;

            servidor.CortarTrasRecibir("AS_ApplyUpdates");
            var marca = servidor.Marca();
            Assert.Throws<COMException>(() =>
                paple.AS_ApplyUpdates("clientes", new object[] {1}, 0, out errores, ref duenio));
            // Exactly one AS_ApplyUpdates line since the mark means the call was not sent again
            // after its reply was lost.
            Assert.Single(servidor.Desde(marca).Split('\n'), linea => linea.StartsWith("AS_ApplyUpdates("));

            servidor.CortarTrasRecibir("EjecutarSQL");
            marca = servidor.Marca();
            Assert.Throws<COMException>(() => paple.EjecutarSQL(new object[] {"update"}, out datos, out error));
            // The same check for EjecutarSQL. Lines are split on the newline alone, and StartsWith
            // still matches when a line ends in a carriage return.
            Assert.Single(servidor.Desde(marca).Split('\n'), linea => linea.StartsWith("EjecutarSQL("));
        }
    }
}
