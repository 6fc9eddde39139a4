/*
 * Exposes a session-based WCF service to COM callers: each method forwards its arguments over the
 * channel held in com and turns most failures into a COMException that COM can report.
 * Set_Appserver builds the channel, and ProgramLogin stores its input in the g_ fields, so
 * InicializaServer can rebuild the channel and replay the login after a communication error. Some
 * methods then retry the call once on the new channel, while others only report the failure. COM
 * inputs such as DBNull or single values are normalized into the object[] the contract expects,
 * and Dispose closes or aborts the channel.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;
using KNmPapleBD.ServiceReference;
using KactusDiscovery;
using Midas;

namespace KNmPapleBD
{
    /// <summary>
    /// Implements both the custom contract and the IAppServer provider calls on one channel; the
    /// AutoDual class interface and ProgId let late-bound COM clients create it by name.
    /// </summary>
    [Guid("78576F4F-7BFC-4CE6-99DE-39795D573CF8")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ProgId("KNmPapleBD.KNmPaple")]
    public class KNmPaple : IKNmPaple, IAppServer, IDisposable
    {
        #region Referencias Servidor de Aplicaciones

        /// <summary>
        /// Current channel proxy, replaced by each Set_Appserver and null before the first one, in
        /// which case calls fail with a NullReferenceException that the general catch wraps.
        /// </summary>
        private IKNmPapleWCF com;
        /// <summary>
        /// Fixed text appended to the exception type name when a timeout or, in some methods, a
        /// communication failure is reported to COM.
        /// </summary>
        readonly string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        /// <summary>
        /// Last login input, kept so that InicializaServer can replay the same login after the
        /// channel is rebuilt.
        /// </summary>
        private object g_data_in;
        /// <summary>
        /// Outputs of the replayed login; InicializaServer raises g_Txterror as its error text.
        /// </summary>
        private object g_data_out;
        private string g_Txterror;
        /// <summary>
        /// Endpoint arguments from the last Set_Appserver, reused by InicializaServer to build a
        /// fresh channel.
        /// </summary>
        private string g_valueA;
        private string g_valueB;

        #endregion

        #region Sesion

        /// <summary>
        /// Rebuilds the channel and logs in again with the stored data. A ProgramLogin result of 1
        /// counts as a failed login and is raised with the server's error text. ProgramLogin
        /// returns 0 on its own communication or timeout failure, which is raised with its text too.
        /// </summary>
        private void InicializaServer()
        {
            // A faulted WCF channel cannot be reused, so a new one must exist before the login is
            // replayed.
            Set_Appserver(g_valueA, g_valueB);
            var resultado = ProgramLogin(g_data_in, out g_data_out, out g_Txterror);
            // Any other status counts as success. The COMException is thrown from inside the
            // caller's catch block, so that caller's later catch clauses do not see it.
            if (resultado == 1 || resultado == 0)
                throw new COMException(g_Txterror);
        }

        /// <summary>
        /// Aborts the old channel, if any, replaces com, and stores the arguments for later
        /// reconnects.
        /// </summary>
        public void Set_Appserver(string valueA, string valueB)
        {
            g_valueA = valueA;
            g_valueB = valueB;
            // Abort rather than Close drops the old channel at once, even if it is faulted; the
            // cast relies on the proxy also implementing IClientChannel, as WCF channel proxies
            // do.
            if (com != null) ((IClientChannel) com).Abort();
            com = new ServiceWrapper<IKNmPapleWCF>(valueA, valueB).Channel;
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }

        #endregion

        #region IAppServer Members

        /// <summary>
        /// A communication failure leads to one reconnect, then a single retry outside the try. If
        /// the retry fails, the exception reaches COM unwrapped. A timeout reconnects but is not
        /// retried, because the server may already have applied the delta.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount,
            ref object OwnerData)
        {
            try
            {
                var resultado = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null reply becomes DBNull.Value, which COM receives as a Null variant.
                return resultado ?? DBNull.Value;
            }
            catch (FaultException fex)
            {
                // FaultException derives from CommunicationException, so this clause must stay
                // above the next one; otherwise server-side faults would trigger a reconnect and a
                // repeat of the call.
                throw new COMException(fex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                var resultado = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                return resultado ?? DBNull.Value;
            }
            catch (TimeoutException timeouEx)
            {
                InicializaServer();
                // The reconnect runs first; if InicializaServer fails, its own COMException is
                // raised instead of this one.
                throw new COMException(timeouEx.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                // Other errors put the exception type name directly in front of the message, with
                // no separator.
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Unlike AS_ApplyUpdates, a timeout here also reconnects and retries once. After any
        /// successful call Params is set to "", so the caller never receives parameter values back.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText,
            ref object Params, ref object OwnerData)
        {
            // A null string from COM is sent as an empty string instead.
            if (CommandText == null) CommandText = "";
            if (Params is DBNull) Params = "";

            // Params becomes the object[] that the contract needs: DBNull turns into "" and then
            // {""}, an array such as {1, "A"} passes as is, and a single value such as 5 becomes
            // {5}.
            object[] param;
            if (Params is object[] && !(Params is DBNull))
                param = (object[]) Params;
            else
            {
                param = new[] {Params};
            }

            try
            {
                var value = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref param,
                    ref OwnerData);
                // The server's updated param array is dropped, and the caller's by-ref variant
                // holds an empty string afterwards.
                Params = "";
                return value;
            }
            catch (FaultException fex)
            {
                throw new COMException(fex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                var value = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref param,
                    ref OwnerData);
                Params = "";
                return value;
            }
            catch (TimeoutException)
            {
                // A failure of this retry, or of the reconnect, reaches COM without further
                // wrapping.
                InicializaServer();
                var value = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref param,
                    ref OwnerData);
                Params = "";
                return value;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] data;
            // The cast runs outside the try, so a Data value that is neither DBNull nor an
            // object[] raises InvalidCastException straight to COM without the type-name wrapping.
            if (!(Data is DBNull))
                data = (object[]) Data;
            else
            {
                // DBNull becomes a one-element array holding an empty string, because the contract
                // takes object[].
                data = new[] {(object) ""};
            }

            try
            {
                return com.AS_DataRequest(ProviderName, data);
            }
            catch (FaultException fex)
            {
                throw new COMException(fex.Message);
            }
            catch (CommunicationException)
            {
                // One reconnect and one retry; a COMException from the reconnect or any error from
                // the retry propagates as is.
                InicializaServer();
                return com.AS_DataRequest(ProviderName, data);
            }
            catch (TimeoutException timeouEx)
            {
                // Timeouts are reported without reconnecting, so the next call still uses the same
                // channel.
                throw new COMException(timeouEx.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException fex)
            {
                throw new COMException(fex.Message);
            }
            catch (CommunicationException)
            {
                // AS_DataRequest, AS_GetProviderNames, AS_GetParams and AS_RowRequest share this
                // reconnect-and-retry path, and none of them reconnects on a timeout.
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException timeouEx)
            {
                throw new COMException(timeouEx.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// OwnerData travels both ways, so on success the server's value replaces the caller's.
        /// </summary>
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException fex)
            {
                throw new COMException(fex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException timeouEx)
            {
                throw new COMException(timeouEx.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Row is forwarded as received, without the DBNull or array normalization that
        /// AS_DataRequest and AS_GetRecords apply.
        /// </summary>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException fex)
            {
                throw new COMException(fex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException timeouEx)
            {
                throw new COMException(timeouEx.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                // Params and OwnerData come back through ref, unlike in AS_GetRecords, which
                // discards the returned parameters.
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException fex)
            {
                throw new COMException(fex.Message);
            }
            catch (CommunicationException ex)
            {
                // This is the only provider call that does not reconnect on a communication
                // failure; the channel is left as it is and only the message is passed on.
                throw new COMException(ex.Message);
            }
            catch (TimeoutException timeouEx)
            {
                throw new COMException(timeouEx.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        #endregion

        #region IKNmPaple Members

        /// <summary>
        /// On a communication or timeout failure this returns 0 instead of throwing, with
        /// p_data_out set to a boxed 0 and p_txtError set to the exception text, so callers must
        /// check the status.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                // Stored before the cast so that InicializaServer can replay it. A value that is
                // not an object[] is still stored, and its cast then fails into the general catch,
                // which keeps only the message.
                g_data_in = p_data_in;
                var data = (object[]) p_data_in;
                object[] result;
                var value = com.ProgramLogin(data, out result, out p_txtError);
                p_data_out = result;
                return value;
            }
            catch (FaultException fex)
            {
                throw new COMException(fex.Message);
            }
            catch (CommunicationException crex)
            {
                // Both out parameters must be assigned before a normal return; InicializaServer
                // treats this 0 as a failed login.
                p_data_out = 0;
                p_txtError = crex.Message;
                return 0;
            }
            catch (TimeoutException timeouEx)
            {
                p_data_out = 0;
                p_txtError = timeouEx.Message;
                return 0;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.Message);
            }
        }

        #endregion
        #region IKNmPaple Members

        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] data;
            // DBNull becomes {""}; any other value is cast outside the try, so a non-array fails
            // with an InvalidCastException that is not wrapped.
            if (pDataIN is DBNull)
            {
                data = new object[1];
                data[0] = "";
            }
            else
                data = (object[]) pDataIN;

            try
            {
                object[] nivel;
                var val = com.Generic(data, out nivel);
                pDataOUT = nivel;
                return val;

            }
            catch (FaultException fex)
            {
                throw new COMException(fex.Message);
            }
            catch (CommunicationException ex)
            {
                // There is no reconnect, and the exception's own message is replaced by the fixed
                // text after the type name.
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (TimeoutException timeouEx)
            {
                throw new COMException(timeouEx.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        #endregion
        #region IKNmPaple Members

        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();

            }
            catch (FaultException fex)
            {
                throw new COMException(fex.Message);
            }
            catch (CommunicationException ex)
            {
                // From here on, messages join the type name and the text with two spaces.
                // BuscarFechaServidor, ActualizarSalidas, BuscarPathProgramaArreglo, GenerarRMT
                // and AsignaEmpresa never reconnect, so the channel is left as it is.
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException timeouEx)
            {
                throw new COMException(timeouEx.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        #endregion
        #region IKNmPaple Members

        /// <summary>
        /// Forwards the code string unchanged, with the same two-space error wrapping as
        /// BuscarFechaServidor.
        /// </summary>
        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);

            }
            catch (FaultException fex)
            {
                throw new COMException(fex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException timeouEx)
            {
                throw new COMException(timeouEx.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        #endregion
        #region IKNmPaple Members

        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua,
            out object pDataOUT)
        {
            try
            {
                // The cast sits inside the try, so a non-array argument is wrapped by the general
                // catch, unlike in Generic.
                var arrPrograma = (object[]) pArrPrograma;
                object[] param;
                com.BuscarPathProgramaArreglo(arrPrograma, pStParams, pStTipUsua, pStCodUsua, out param);
                // The server's object[] reaches COM as a plain object.
                pDataOUT = param;
            }
            catch (FaultException fex)
            {
                throw new COMException(fex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException timeouEx)
            {
                throw new COMException(timeouEx.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        #endregion
        #region IKNmPaple Members

        /// <summary>
        /// Returns the server's integer as is; no value is treated as an error here.
        /// </summary>
        public int GenerarRMT(object pDataIN)
        {
            try
            {
                var data = (object[]) pDataIN;
                return com.GenerarRMT(data);
            }
            catch (FaultException fex)
            {
                throw new COMException(fex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException timeouEx)
            {
                throw new COMException(timeouEx.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        #endregion
        #region IKNmPaple Members

        /// <summary>
        /// Takes input only; a non-array argument fails inside the try and comes back as a wrapped
        /// InvalidCastException.
        /// </summary>
        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                var data = (object[]) pDataIN;
                com.AsignaEmpresa(data);
            }
            catch (FaultException fex)
            {
                throw new COMException(fex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException timeouEx)
            {
                throw new COMException(timeouEx.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        #endregion

        #region IKNmPaple Members

        /// <summary>
        /// Like ApplyUpdates, a communication failure gets one reconnect and one retry, and errors
        /// from the retry are not wrapped; a timeout reconnects but is not retried, because the
        /// server may already have run the statement. The retry casts pDataIN again, because
        /// locals in the try block are not visible in the catch.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                var data = (object[]) pDataIN;
                object[] result;
                var value = com.EjecutarSQL(data, out result, out pStError);
                pDataOUT = result;
                return value;
            }
            catch (FaultException fex)
            {
                throw new COMException(fex.Message);
            }
            catch (CommunicationException)
            {
                // If the replayed login fails, the COMException carries the login error text
                // rather than an SQL error.
                InicializaServer();
                var data = (object[]) pDataIN;
                object[] result;
                var value = com.EjecutarSQL(data, out result, out pStError);
                pDataOUT = result;
                return value;
            }
            catch (TimeoutException timeouEx)
            {
                InicializaServer();
                // pDataOUT and pStError stay unassigned on this path, which C# allows because the
                // clause throws.
                throw new COMException(timeouEx.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Close on a faulted WCF channel throws, so a faulted channel is aborted and any other is
        /// closed. The else binds to the inner if, so nothing happens when com is null.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
                if (((IClientChannel) com).State == CommunicationState.Faulted)
                    ((IClientChannel) com).Abort();
                else
                    ((IClientChannel) com).Close();
        }

        #endregion
    }
}
