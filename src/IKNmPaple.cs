/*
 * Declares the COM-visible operations of the application-server client. Data parameters are typed
 * object so that COM variants can pass through; the implementing class casts them to object[]
 * before forwarding them to the service.
 */
using System;
using System.Runtime.InteropServices;

namespace KNmPapleBD
{
    [Guid("D19C4C82-F98A-49DF-9273-A5F1F51C0ECF")]
    [ComVisible(true)]
    public interface IKNmPaple
    {
        void Set_Appserver(string valueA, string valueB);
        /// <summary>
        /// Returns the server's login status; the implementing class treats 0 and 1 as a failed
        /// login when it replays this call.
        /// </summary>
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);

        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua,
            out object pDataOUT);

        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }
}
