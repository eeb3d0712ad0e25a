/*
 * Exposes a remote service to COM clients by forwarding each call to a WCF channel of type
 * IKBpRopuiWCF. Along the way it turns COM variants such as DBNull into the object arrays that
 * contract expects. Set_Appserver must run first to create the channel, and ProgramLogin then logs
 * in and records its input for later reuse. Several methods respond to a CommunicationException,
 * and a few to a TimeoutException, by calling InicializaServer, which rebuilds the channel from
 * the stored host and port and replays the stored login. Most of those methods then retry the call
 * once. Other failures caught inside the try blocks reach the COM caller as a COMException
 * carrying a text message.
 */
using System;
using Midas;
using ServiceModel = System.ServiceModel;
using System.Runtime.InteropServices;
using KactusDiscovery;
using KBpRopuiBD.ServiceReference;

namespace KBpRopuiBD
{
    /// <summary>
    /// COM-visible contract with the non-IAppServer operations; parameters are typed object so COM
    /// callers can pass variant arrays.
    /// </summary>
    [ComVisible(true)]
    [Guid("2D9E0C66-29E6-45AC-A58D-C5ACDB86C613")]
    public interface IKBpRopui
    {
        void Set_Appserver(string host, string port);
        
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams,
                                        string pStTipUsua, string pStCodUsua,
                                        out object pDataOUT);
        int GenerarRMT(object pDataIN);

        void AsignaEmpresa(object pDataIN);

        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }


    /// <summary>
    /// AutoDual exposes the class's public methods, including the AS_ members, to late-bound COM
    /// clients under the ProgId; one instance holds one channel and one login state.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [GuidAttribute("5E2A07C1-56F7-43E5-B97F-A1B16EBF75E8"), ProgId("KBpRopuiBD.KBpRopui")]
    public class KBpRopui : IKBpRopui, IAppServer, IDisposable
    {
        /// <summary>
        /// Forwards a delta of changes to the server and returns its result, reconnecting and
        /// retrying once if the connection was lost.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            try
            {
                object val = this.com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null reply is replaced with DBNull.Value, so the COM caller gets an empty
                // variant rather than a null reference.
                if (val == null)
                {
                    return DBNull.Value;
                }
                else
                {
                    return val;
                }
            }
            catch (ServiceModel.FaultException exception)
            {
                // FaultException is caught ahead of CommunicationException because it derives from
                // it. A fault reported by the server therefore goes back as its own message and
                // never triggers a reconnect.
                throw new COMException(exception.Message);
            }
            catch (ServiceModel.CommunicationException e)
            {
                // Rebuilds the channel and replays the login, then repeats the call; an exception
                // thrown by this retry is not caught here and leaves the method unwrapped.
                InicializaServer();
                object val = this.com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (val == null)
                {
                    return DBNull.Value;
                }
                else
                {
                    return val;
                }

            }
            catch (TimeoutException e)
            {
                // On a timeout the session is rebuilt but the call is not repeated. The error is
                // still thrown, and only the caller's next call uses the new channel.
                InicializaServer();
                throw new COMException(e.GetType().FullName + e.Message);
            }
            catch (Exception exception)
            {
                // Type name and message are joined with no separator, e.g.
                // "System.InvalidCastException" directly followed by the message text.
                throw new COMException(exception.GetType().FullName + exception.Message);
            }
        }

        /// <summary>
        /// Fetches records for a provider after normalising the variant arguments into the string
        /// and object[] forms the contract needs.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            // The contract takes a string, so a missing command text is sent as an empty one.
            if (CommandText == null)
                CommandText = "";

            // A DBNull from COM becomes "" here and is then wrapped below, so the server receives
            // the one-element array [""].
            if (Params is System.DBNull)
                Params = "";

            object[] parametros;
            // An existing array is passed as is; any other single value, including null, is
            // wrapped, e.g. 5 becomes [5].
            if (Params is object[])
                parametros = (object[])Params;
            else
            {
                parametros = new object[1];
                parametros[0] = Params;
            }

            try
            {
                object val = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref parametros, ref OwnerData);
                // The caller's Params is reset to "" after every successful call, so parameter
                // values the server writes back into parametros are not returned.
                Params = "";
                return val;
            }
            catch (ServiceModel.FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (ServiceModel.CommunicationException e)
            {
                InicializaServer();
                var val = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref parametros, ref OwnerData);
                Params = "";
                return val;
            }
            catch (TimeoutException e)
            {
                // Unlike AS_ApplyUpdates, a timeout here reconnects and repeats the call.
                InicializaServer();
                var val = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref parametros, ref OwnerData);
                Params = "";
                return val;
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + exception.Message);
            }
        }

        /// <summary>
        /// Sends a data request; DBNull becomes [""] and any other value must already be an
        /// object[].
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] o;
            // This cast runs before the try, so a non-array argument raises InvalidCastException
            // directly rather than a COMException.
            if (!(Data is System.DBNull))
                o = (object[])Data;
            else
            {
                o = new object[1];
                o[0] = "";
            }
            try
            {
                return com.AS_DataRequest(ProviderName, o);
            }
            catch (ServiceModel.FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (ServiceModel.CommunicationException e)
            {
                InicializaServer();
                return com.AS_DataRequest(ProviderName, o);
            }
            catch (TimeoutException e)
            {
                // A timeout does not reconnect; the caller gets the inactivity text prefixed by
                // the exception type name.
                throw new COMException(e.GetType().FullName + MensajeInactividad);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + exception.Message);
            }
        }

        /// <summary>
        /// Returns the server's provider list, retrying once after a reconnect if the connection
        /// failed.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (ServiceModel.FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (ServiceModel.CommunicationException e)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + MensajeInactividad);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + exception.Message);
            }
        }

        /// <summary>
        /// Returns the provider's parameters, with the same reconnect-and-retry-once handling for
        /// connection failures.
        /// </summary>
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (ServiceModel.FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (ServiceModel.CommunicationException e)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + MensajeInactividad);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + exception.Message);
            }
        }

        /// <summary>
        /// Forwards a row request, reconnecting and retrying once on a connection failure.
        /// </summary>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (ServiceModel.FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (ServiceModel.CommunicationException e)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + MensajeInactividad);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + exception.Message);
            }
        }

        /// <summary>
        /// Runs a command on the server; this method never reconnects, and a lost connection is
        /// reported only by its message.
        /// </summary>
        public void AS_Execute(
          string ProviderName,
          string CommandText,
          ref object Params,
          ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (ServiceModel.FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (ServiceModel.CommunicationException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + MensajeInactividad);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + exception.Message);
            }
        }

        /// <summary>
        /// g_data_in, g_host and g_port keep the last login input and endpoint so InicializaServer
        /// can rebuild the session; g_data_out and g_Txterror only receive the replayed login's
        /// outputs.
        /// </summary>
        Object g_data_in;
        Object g_data_out;       
        String g_Txterror;
        String g_host;
        String g_port;

        //Mensaje de error cuando superado el timout 
        string MensajeInactividad = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        /// <summary>
        /// Null until Set_Appserver runs; every forwarding method dereferences it without a check.
        /// </summary>
        IKBpRopuiWCF com;

        public KBpRopui()
        {
        }

        /// <summary>
        /// Re-creates the channel and logs in again with the saved input. A return of 1 from
        /// ProgramLogin is treated as failure and raised with the login's error text, which also
        /// covers a connection that is still down.
        /// </summary>
        void InicializaServer()
        {
            Set_Appserver(g_host, g_port);
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            {
                throw new COMException(g_Txterror);
            }
        }

        /// <summary>
        /// Host and port are saved before the channel is created so a later reconnect can reuse
        /// them.
        /// </summary>
        public void Set_Appserver(string host, string port)
        {
            g_host = host;
            g_port = port;

            com = new ServiceWrapper<IKBpRopuiWCF>(host, port).Channel;
        }

        private void OnChannelFaulted(object sender, System.EventArgs e)
        {
        }

        /// <summary>
        /// Logs in on the server. A lost connection or timeout is reported as return code 1 with
        /// its message, rather than as an exception.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                // The input is stored before the cast and the call, so InicializaServer replays
                // this exact login even when this attempt fails.
                g_data_in = p_data_in;
                // Inside the try, so a non-array input ends up as a COMException with the cast's
                // message.
                object[] pDataIN = (object[])p_data_in;
                object[] pDataOut;
                int result = com.ProgramLogin(pDataIN, out pDataOut, out p_txtError);
                p_data_out = pDataOut;
                return result;
            }
            catch (ServiceModel.FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (ServiceModel.CommunicationException exception)
            {
                // p_data_out is set to 0 on this path, not to an array, so callers should check
                // the return code before using it.
                p_data_out = 0;
                p_txtError = exception.Message;
                return 1;
            }
            catch (TimeoutException exception)
            {
                p_data_out = 0;
                p_txtError = exception.Message;
                return 1;
            }
            catch (Exception exception)
            {
                throw new COMException(exception.Message);
            }
        }

        /// <summary>
        /// Runs the server's generic operation. Connection failures and timeouts are not retried
        /// and surface as the inactivity message.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] vDataIN;
            // A DBNull input is sent as [""], the same convention as AS_DataRequest.
            if (pDataIN is System.DBNull)
            {
                vDataIN = new object[1];
                vDataIN[0] = "";
            }
            else
            {
                // Cast outside the try, so a non-array input escapes as InvalidCastException.
                vDataIN = (object[])pDataIN;
            }

            try
            {
                object[] pDataOut;
                int result = com.Generic(vDataIN, out pDataOut);
                pDataOUT = pDataOut;
                return result;
            }
            catch (ServiceModel.FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (ServiceModel.CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + MensajeInactividad);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + MensajeInactividad);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + exception.Message);
            }
        }

        /// <summary>
        /// Returns the server's current date and time. Errors join the type name and the text with
        /// two spaces.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (ServiceModel.FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (ServiceModel.CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + exception.Message);
            }
        }

        /// <summary>
        /// Forwards the program code to the server. There is no retry, and connection problems
        /// surface as the inactivity message.
        /// </summary>
        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (ServiceModel.FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (ServiceModel.CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + exception.Message);
            }
        }

        /// <summary>
        /// Asks the server for program path data. The cast is inside the try, so a bad array
        /// argument becomes a COMException.
        /// </summary>
        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams,
                                            string pStTipUsua, string pStCodUsua,
                                            out object pDataOUT)
        {
            try
            {
                object[] vDataPrograma = (object[])pArrPrograma;
                object[] pDataOut;
                com.BuscarPathProgramaArreglo(vDataPrograma, pStParams, pStTipUsua, pStCodUsua, out pDataOut);
                pDataOUT = pDataOut;
            }
            catch (ServiceModel.FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (ServiceModel.CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + exception.Message);
            }
        }

        /// <summary>
        /// Returns the server's integer result for the given array. Any failure is thrown, never
        /// retried.
        /// </summary>
        public int GenerarRMT(object pDataIN)
        {
            try
            {
                object[] vDataIN = (object[])pDataIN;
                return com.GenerarRMT(vDataIN);
            }
            catch (ServiceModel.FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (ServiceModel.CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + exception.Message);
            }
        }

        /// <summary>
        /// Forwards the array to the server with the same no-retry error handling as GenerarRMT.
        /// </summary>
        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                object[] vDataIN = (object[])pDataIN;
                com.AsignaEmpresa(vDataIN);
            }
            catch (ServiceModel.FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (ServiceModel.CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + exception.Message);
            }
        }


        /// <summary>
        /// Releases the channel. Dispose does nothing if Set_Appserver was never called.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                ServiceModel.IClientChannel channel = (ServiceModel.IClientChannel)com;
                // WCF's Close on a faulted channel throws, so a faulted channel is aborted instead
                // and the method returns early.
                if (channel.State == ServiceModel.CommunicationState.Faulted)
                {
                    channel.Abort();
                    return;
                }
                channel.Close();
            }
        }

        /// <summary>
        /// Runs the server's SQL operation. After a lost connection it reconnects and reruns the
        /// same input once.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                object[] misDatos = (object[])pDataIN;

                object[] salidaDatos;
                int resultado = com.EjecutarSQL(misDatos, out salidaDatos, out pStError);

                pDataOUT = salidaDatos;
                return resultado;
            }
            catch (ServiceModel.FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (ServiceModel.CommunicationException e)
            {
                // The input is cast again because the variable in the try block is out of scope
                // here; a second connection failure escapes unwrapped.
                InicializaServer();
                object[] misDatos = (object[])pDataIN;
                object[] salidaDatos;
                int resultado = com.EjecutarSQL(misDatos, out salidaDatos, out pStError);
                pDataOUT = salidaDatos;
                return resultado;
            }
            catch (TimeoutException e)
            {
                // A timeout rebuilds the session but still throws, so the statement is not rerun.
                InicializaServer();
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + exception.Message);
            }
        }

    }
}
