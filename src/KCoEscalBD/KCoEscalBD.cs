/*
 * Exposes a remote WCF service to COM clients as a Midas IAppServer plus the IKCoEscal operations.
 * Each call is forwarded to a channel proxy after COM variants such as DBNull or single values are
 * turned into the object arrays the contract expects. Set_Appserver must run first: it records the
 * server and port and builds the channel held in com, which every other member uses. ProgramLogin
 * records its input, so after a CommunicationException or TimeoutException several methods can
 * rebuild the channel, log in again with that input and retry the call once. Caught failures that
 * are not retried are rethrown as COMException, except transport failures in ProgramLogin, which
 * return 0 with the error text.
 */
using Midas;
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace KCoEscalBD
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("2EF9D9BB-99CE-4268-A63A-DE9106E76374")]
    [ProgId("KCoEscalBD.KCoEscal")]
    public class KCoEscal : IKCoEscal, IAppServer, IDisposable
    {

        /// <summary>
        /// Proxy channel for the remote contract; null until Set_Appserver runs, and replaced
        /// whenever InicializaServer reconnects.
        /// </summary>
        private ServiceReference.IKCoEscalWCF com = null;
        /// <summary>
        /// Last input passed to ProgramLogin, kept so InicializaServer can repeat the same login on
        /// a new channel.
        /// </summary>
        private object g_data_in=null;
        /// <summary>
        /// These receive the output and error text of the login that InicializaServer repeats; the
        /// error text becomes the COMException message when that login returns 1.
        /// </summary>
        private object g_data_out=null;
        private string g_Txterror = null;
        /// <summary>
        /// Server and port from the last Set_Appserver call, reused by InicializaServer to rebuild
        /// the channel.
        /// </summary>
        private string g_Servidor = null;
        private string g_Puerto=null;
        /// <summary>
        /// Fixed Spanish text, telling the user the inactivity time was exceeded and to log in
        /// again; it replaces the exception text for transport failures that are not retried.
        /// </summary>
        string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        public KCoEscal()
        {

        }

        /// <summary>
        /// Rebuilds the channel from the stored server and port and repeats the last login on it,
        /// because a new WCF channel opens a new session. A return of 1 is thrown with its error
        /// text. A return of 0, which ProgramLogin also gives on transport errors, lets the caller
        /// go on to its retry.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_Servidor, g_Puerto);
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            {
                throw new COMException(g_Txterror);
            }
        }

        /// <summary>
        /// The values are stored before the channel is built, so a later reconnection targets the
        /// same endpoint.
        /// </summary>
        public void Set_Appserver(string valueA, string valueB)
        {
            g_Servidor = valueA;
            g_Puerto = valueB;
            com = new KactusDiscovery.ServiceWrapper<ServiceReference.IKCoEscalWCF>(valueA, valueB).Channel;
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            try
            {
                object pRet = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null result is returned as DBNull.Value, so the COM caller gets a Null variant
                // instead of a null reference.
                if (pRet == null)
                {
                    return DBNull.Value;
                }
                else
                {
                    return pRet;
                }

            }
            catch (FaultException ex)
            {
                // FaultException derives from CommunicationException, so it must be caught first;
                // otherwise a SOAP fault sent by the service would trigger a reconnection and a
                // repeated call.
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // On a transport failure the method reconnects, logs in again and repeats the call
                // once. An exception from this retry is not handled by the later catch clauses and
                // leaves the method unchanged.
                InicializaServer();
                object pRet = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (pRet == null)
                {
                    return DBNull.Value;
                }
                else
                {
                    return pRet;
                }

            }
            catch (TimeoutException)
            {
                // Timeouts take the same reconnect-and-retry path as transport failures.
                InicializaServer();
                object pRet = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (pRet == null)
                {
                    return DBNull.Value;
                }
                else
                {
                    return pRet;
                }
            }
            catch (Exception ex)
            {
                // Any other exception is wrapped with its full type name placed directly before
                // its message, with no separator.
                throw new COMException(ex.GetType().FullName + ex.Message);
            }

        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            // Empty text replaces a null command, so the service receives a string.
            if (CommandText == null)
            {
                CommandText = "";
            }

            // Arguments become an object array: DBNull turns into a one-element array holding an
            // empty string, an array passes through unchanged, and any other value is wrapped.
            // Example: Params = 7 gives pParams = { 7 }.
            if (Params is System.DBNull)
            {
                Params = "";
            }

            object[] pParams;
            if (Params is object[] && (!(Params is System.DBNull)))
            {
                pParams = (object[])Params;
            }
            else
            {
                pParams = new object[1];
                pParams[0] = Params;
            }

            try
            {
                object pRet = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref pParams, ref OwnerData);
                // Params is reset to an empty string after the call, so values the service writes
                // into pParams are not returned to the COM caller.
                Params = "";
                return pRet;

            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // Same reconnect-and-retry as AS_ApplyUpdates, used again for timeouts below.
                InicializaServer();
                object pRet = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref pParams, ref OwnerData);
                Params = "";
                return pRet;
            }
            catch (TimeoutException)
            {
                InicializaServer();
                object pRet = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref pParams, ref OwnerData);
                Params = "";
                return pRet;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] pParams;
            // Any non-DBNull Data must already be an object array. The cast runs outside the try
            // block, so a mismatch surfaces as InvalidCastException rather than COMException.
            // DBNull becomes { "" }.
            if (!(Data is System.DBNull))
            {
                pParams = (object[])Data;
            }
            else
            {
                pParams = new object[1];
                pParams[0] = "";
            }

            try
            {
                return com.AS_DataRequest(ProviderName, pParams);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // Only transport failures are retried here; a timeout is reported with its type
                // name and the inactivity message.
                InicializaServer();
                return com.AS_DataRequest(ProviderName, pParams);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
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
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // Reconnects and retries once on a transport failure; timeouts are not retried.
                InicializaServer();
                return com.AS_GetProviderNames();

            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }

        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // Reconnects and retries once, passing OwnerData by reference again.
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);

            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }

        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // Reconnects and retries once; a timeout reaches the caller with the inactivity
                // message.
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);

            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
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
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // There is no reconnection here: a transport failure is rethrown with its own
                // message, while a timeout gets the inactivity message.
                throw new COMException(ex.Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public Int32 ProgramLogin(object p_data_in, out object p_data_out, out String p_txtError)
        {
            try
            {
                // Saved before the call, so even a failed login leaves this input as the one
                // InicializaServer will repeat.
                g_data_in = p_data_in;
                // The cast is inside the try, so non-array input is reported as a COMException
                // carrying only the cast error text.
                object[] pData = (object[])p_data_in;
                object[] pDataOut;
                Int32 pRet = com.ProgramLogin(pData, out pDataOut, out p_txtError);
                p_data_out = pDataOut;
                return pRet;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // Transport failures do not throw: the caller gets 0, a boxed integer 0 as output
                // and the exception message as error text.
                p_data_out = 0;
                p_txtError = ex.Message;
                return 0;
            }
            catch (TimeoutException ex)
            {
                p_data_out = 0;
                p_txtError = ex.Message;
                return 0;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.Message);
            }
        }

        public Int32 Generic(object pDataIN, out object pDataOUT)
        {

            object[] pDataINReal;
            // DBNull input becomes the one-element array { "" }. Any other input must be an object
            // array, and that cast sits outside the try block.
            if (pDataIN is System.DBNull)
            {
                pDataINReal = new object[1];
                pDataINReal[0] = "";
            }
            else
            {
                pDataINReal = (object[])pDataIN;
            }
            try
            {
                object[] pDataOUTReal;
                Int32 pRet = com.Generic(pDataINReal, out pDataOUTReal);
                pDataOUT = pDataOUTReal;
                return pRet;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {

                // Neither transport failures nor timeouts are retried; both report the exception
                // type name followed by the inactivity message.
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (TimeoutException ex)
            {

                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {

                throw new COMException(ex.GetType().FullName + ex.Message);
            }


        }

        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // No retry here: transport failures and timeouts both give the type name, two
                // spaces and the inactivity message.
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                // The program code is forwarded unchanged; the call returns nothing, so only
                // failures reach the caller.
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                // The cast is inside the try, so a non-array argument becomes a COMException
                // carrying the type name and the cast message.
                object[] pArrProgramaObject = (object[])pArrPrograma;
                object[] pDataOUTReal;
                com.BuscarPathProgramaArreglo(pArrProgramaObject, pStParams, pStTipUsua, pStCodUsua, out pDataOUTReal);
                // The array result is handed back boxed in the object out parameter.
                pDataOUT = pDataOUTReal;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public Int32 GenerarRMT(object pDataIN)
        {
            try
            {
                // Input must be an object array; the service's integer result is returned as is.
                object[] pDataINReal = (object[])pDataIN;
                return com.GenerarRMT(pDataINReal);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {

                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {

                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {

                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }

        }

        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                // Same conversion as GenerarRMT, with no result; failures here are never retried.
                object[] pDataINReal = (object[])pDataIN;
                com.AsignaEmpresa(pDataINReal);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {

                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {

                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {

                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                object[] pDataINReal = (object[])pDataIN;
                object[] pDataOUTReal;
                int pRet = com.EjecutarSQL(pDataINReal, out pDataOUTReal, out pStError);
                pDataOUT = pDataOUTReal;
                return pRet;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // Transport failures and timeouts reconnect and retry once. The cast and locals
                // are repeated because variables declared in the try block are not in scope in a
                // catch clause.
                InicializaServer();
                object[] pDataINReal = (object[])pDataIN;
                object[] pDataOUTReal;
                int pRet = com.EjecutarSQL(pDataINReal, out pDataOUTReal, out pStError);
                pDataOUT = pDataOUTReal;
                return pRet;
            }
            catch (TimeoutException)
            {
                InicializaServer();
                object[] pDataINReal = (object[])pDataIN;
                object[] pDataOUTReal;
                int pRet = com.EjecutarSQL(pDataINReal, out pDataOUTReal, out pStError);
                pDataOUT = pDataOUTReal;
                return pRet;
            }
            catch (Exception ex)
            {

                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }

        public void Dispose()
        {
            if (com != null)
            {
                // A faulted channel must be aborted, because Close on it would throw; otherwise
                // Close ends the session in order.
                if (((IClientChannel)com).State == CommunicationState.Faulted)
                {
                    ((IClientChannel)com).Abort();
                }
                else
                    ((IClientChannel)com).Close();
            }
        }

    }

}
