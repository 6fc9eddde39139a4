// Stand-in for the application server behind IKNmPapleWCF, not the server: it answers each
// operation from what it was sent, with no database behind it, and prints what it receives.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;
using KactusDiscovery;
using KNmPapleBD.ServiceReference;

namespace KNmPapleWCF
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Abrir(args.Length > 0 ? int.Parse(args[0]) : 8523);
            Thread.Sleep(Timeout.Infinite);
        }

        public static ServiceHost Abrir(int puerto)
        {
            var direccion = "net.tcp://localhost:" + puerto + "/KNmPapleWCF";
            var host = new ServiceHost(typeof(Servicio));
            // Mono admits only 10 open sessions by default; an application server serves many callers.
            host.Description.Behaviors.Add(new ServiceThrottlingBehavior
                {MaxConcurrentSessions = 100, MaxConcurrentCalls = 100});
            KnownTypesBehavior.Apply(host.AddServiceEndpoint(typeof(IKNmPapleWCF),
                new NetTcpBinding(SecurityMode.None), direccion));
            host.Open();
            Console.WriteLine("Escuchando en " + direccion);
            return host;
        }
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class Servicio : IKNmPapleWCF
    {
        private static int logins;
        private static int referencias;
        private static readonly List<string> proveedores = new List<string>();

        private static void Recibido(string operacion, params object[] argumentos)
        {
            Console.WriteLine(operacion + "(" + string.Join(", ", argumentos.Select(Texto)) + ")");
        }

        private static string Texto(object valor)
        {
            var arreglo = valor as object[];
            return arreglo == null ? Convert.ToString(valor) : "[" + string.Join(", ", arreglo.Select(Texto)) + "]";
        }

        private static void Proveedor(string operacion, string nombre, params object[] argumentos)
        {
            Recibido(operacion, new object[] {nombre}.Concat(argumentos).ToArray());
            lock (proveedores)
                if (!proveedores.Contains(nombre)) proveedores.Add(nombre);
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount,
            ref object OwnerData)
        {
            Proveedor("AS_ApplyUpdates", ProviderName, Delta, MaxErrors, OwnerData);
            ErrorCount = 0;
            return null;
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText,
            ref object[] Params, ref object OwnerData)
        {
            Proveedor("AS_GetRecords", ProviderName, Count, Options, CommandText, Params, OwnerData);
            RecsOut = Params.Length;
            return new object[] {ProviderName, CommandText, Params};
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            Proveedor("AS_DataRequest", ProviderName, (object) Data);
            return Data;
        }

        public object AS_GetProviderNames()
        {
            Recibido("AS_GetProviderNames");
            lock (proveedores)
                return proveedores.Cast<object>().ToArray();
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            Proveedor("AS_GetParams", ProviderName, OwnerData);
            return new[] {ProviderName, OwnerData};
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            Proveedor("AS_RowRequest", ProviderName, Row, RequestType, OwnerData);
            return new[] {ProviderName, Row, RequestType};
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Proveedor("AS_Execute", ProviderName, CommandText, Params, OwnerData);
            OwnerData = CommandText;
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Recibido("ProgramLogin", (object) pDataIN);
            if (pDataIN.Length < 2 || Convert.ToString(pDataIN[0]) == "" || Convert.ToString(pDataIN[1]) == "")
            {
                pDataOUT = null;
                pStError = "Usuario o clave vacíos";
                return 1;
            }
            pDataOUT = new[] {pDataIN[0], Interlocked.Increment(ref logins)};
            pStError = "";
            return 2;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            Recibido("Generic", (object) pDataIN);
            pDataOUT = pDataIN;
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            Recibido("BuscarFechaServidor");
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            Recibido("ActualizarSalidas", pStCodProg);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua,
            string pStCodUsua, out object[] pDataOUT)
        {
            Recibido("BuscarPathProgramaArreglo", pArrPrograma, pStParams, pStTipUsua, pStCodUsua);
            pDataOUT = pArrPrograma.Concat(new object[] {pStParams, pStTipUsua, pStCodUsua}).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            Recibido("GenerarRMT", (object) pDataIN);
            return Interlocked.Increment(ref referencias);
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            Recibido("AsignaEmpresa", (object) pDataIN);
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Recibido("EjecutarSQL", (object) pDataIN);
            pDataOUT = pDataIN;
            pStError = "";
            return pDataIN.Length;
        }
    }
}
