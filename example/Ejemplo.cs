// Does what the COM caller does: Ejemplo servidor:puerto servicio usuario clave [datos...]
using System;
using System.Linq;
using KNmPapleBD;

namespace Ejemplo
{
    public static class Program
    {
        /// <summary>
        /// Reads args by position with no check: fewer than four arguments throw
        /// IndexOutOfRangeException before anything is sent, and with exactly four arguments
        /// Generic receives an empty array.
        /// </summary>
        public static void Main(string[] args)
        {
            var paple = new KNmPaple();
            paple.Set_Appserver(args[0], args[1]);
            object datosLogin;
            string error;
            var resultado = paple.ProgramLogin(new object[] {args[2], args[3]}, out datosLogin, out error);
            Console.WriteLine("ProgramLogin: " + resultado + " " + error);
            // The further calls run only for results other than 0 and 1; the KNmPapleWCF test
            // server returns 1 for a refused login and 2 for an accepted one.
            if (resultado != 0 && resultado != 1)
            {
                Console.WriteLine("BuscarFechaServidor: " + paple.BuscarFechaServidor());
                object datos;
                var generic = paple.Generic(args.Skip(4).Cast<object>().ToArray(), out datos);
                Console.WriteLine("Generic: " + generic + " " + string.Join(" ", (object[]) datos));
            }
            paple.Dispose();
        }
    }
}
