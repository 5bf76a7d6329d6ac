/*
 * Exposes a remote service to COM clients: each member forwards its arguments over a WCF channel
 * and turns failures into COMException. Set_Appserver must run first, since it stores host and
 * port and builds the channel in com. ProgramLogin keeps its input in g_data_in so that
 * InicializaServer can later rebuild the channel and repeat the same login. Several members call
 * InicializaServer when the channel loses communication, then repeat their call once. COM-style
 * arguments (DBNull, single values, untyped object) are reshaped into the object[] the service
 * contract expects before they are sent.
 */
using KactusDiscovery;
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;

namespace KEdGrafiBD
{
    /// <summary>
    /// Contract seen by COM callers; changing its Guid or the order of its members changes the
    /// interface that early-bound clients were built against.
    /// </summary>
    [Guid("6BC59DF6-AE14-48A2-954F-EA4644CCC6C3")]
    [ComVisible(true)]
    public interface IKEdGrafi
    {
        /// <summary>
        /// Must be called before any other member, because it creates the channel that all the
        /// others use.
        /// </summary>
        void Set_Appserver(string host, string port);
        /// <summary>
        /// The returned code comes from the service; InicializaServer treats 1 as a failed login
        /// and any other value as success.
        /// </summary>
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua,
                                       string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);

    }

    /// <summary>
    /// Registered under this ProgId and Guid; AutoDual also exposes the class members, including
    /// the Midas IAppServer ones, to late-bound callers.
    /// </summary>
    [ProgId("KEdGrafiBD.KEdGrafi")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("58978335-1478-43BB-BA5B-AF8A21383FAA")]
    [ComVisible(true)]
    public class KEdGrafi : IKEdGrafi, Midas.IAppServer, IDisposable
    {
        #region Atributos

        /// <summary>
        /// Channel proxy; null until Set_Appserver runs, and replaced on every reconnect.
        /// </summary>
        ServiceReference.IKEdGrafiWCF com;
        /// <summary>
        /// Fixed text appended to the exception type name when a call times out, and for some
        /// members when communication is lost.
        /// </summary>
        string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        /// <summary>
        /// Last login input, kept so InicializaServer can log in again with the same data;
        /// g_data_out and g_Txterror only receive that login's outputs.
        /// </summary>
        object g_data_in;
        object g_data_out;
        string g_Txterror;
        /// <summary>
        /// Endpoint from the last Set_Appserver call, reused by InicializaServer.
        /// </summary>
        string g_host;
        string g_port;
        #endregion

        #region Metodos Midas
        /// <summary>
        /// Reconnects and logs in again with the stored endpoint and input. A result of 1 raises a
        /// COMException carrying the server's error text. ProgramLogin reports communication and
        /// timeout failures as 0 without throwing, so when the server is unreachable this method
        /// does not throw; the repeated call that follows is what fails.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_host, g_port);
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            { throw new System.Runtime.InteropServices.COMException(g_Txterror); }
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            // FaultException derives from CommunicationException, so it is caught first. A fault
            // returned by the service becomes a COMException with the server's message and
            // triggers no reconnect. Only other communication failures lead to InicializaServer
            // and one repeat of the call.
            try
            {
                object oReturn = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null result becomes DBNull so that the COM caller receives a Null variant
                // rather than an Empty one.
                return oReturn == null ? DBNull.Value : oReturn;
            }
            catch (FaultException ex) { throw new System.Runtime.InteropServices.COMException(ex.Message); }
            catch (CommunicationException) { InicializaServer(); object oReturn = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData); return oReturn == null ? DBNull.Value : oReturn; }
            // A timed-out reply may follow updates the server has applied, so they are not sent again.
            catch (TimeoutException ex) { throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message); }
            catch (Exception ex) { throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message); }
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            // A null command is sent as an empty string.
            if (CommandText == null) CommandText = "";
            if (Params is DBNull) Params = "";
            // The contract needs object[]: DBNull gives { "" }, a single value such as 5 gives { 5
            // }, and an array is passed as it is.
            object[] ParamsOfArrObject = (Params is object[] == false ? new object[] { Params } : (object[])Params);
            // Unlike the update, execute and SQL members, reading records is also repeated after a
            // timeout, following a fresh login.
            try
            {
                object oReturn = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref ParamsOfArrObject, ref OwnerData);
                // The ref array filled by the service is not copied back; the caller's Params
                // always comes back as an empty string.
                Params = "";
                return oReturn;
            }
            catch (FaultException ex) { throw new System.Runtime.InteropServices.COMException(ex.Message); }
            catch (CommunicationException) { InicializaServer(); object oReturn = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref ParamsOfArrObject, ref OwnerData); Params = ""; return oReturn; }
            catch (TimeoutException) { InicializaServer(); object oReturn = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref ParamsOfArrObject, ref OwnerData); Params = ""; return oReturn; }
            catch (Exception ex) { throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message); }
        }

        public object AS_DataRequest(string ProviderName, object Data)
        {
            // DBNull is sent as { "" }; any other value must already be an object[].
            object[] DataOfArrObject = (Data is DBNull == false ? (object[])Data : new object[] { "" });
            try
            {
                return com.AS_DataRequest(ProviderName, DataOfArrObject);
            }
            catch (FaultException ex) { throw new System.Runtime.InteropServices.COMException(ex.Message); }
            catch (CommunicationException) { InicializaServer(); return com.AS_DataRequest(ProviderName, DataOfArrObject); }
            catch (TimeoutException ex) { throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message); }
            catch (Exception ex) { throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message); }
        }

        public object AS_GetProviderNames()
        {
            try
            {
                // After a communication failure this call, like AS_GetParams and AS_RowRequest, is
                // repeated once on the rebuilt channel.
                return com.AS_GetProviderNames();
            }
            catch (FaultException ex) { throw new System.Runtime.InteropServices.COMException(ex.Message); }
            catch (CommunicationException) { InicializaServer(); return com.AS_GetProviderNames(); }
            catch (TimeoutException ex) { throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message); }
            catch (Exception ex) { throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message); }
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException ex) { throw new System.Runtime.InteropServices.COMException(ex.Message); }
            catch (CommunicationException) { InicializaServer(); return com.AS_GetParams(ProviderName, ref OwnerData); }
            catch (TimeoutException ex) { throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message); }
            catch (Exception ex) { throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message); }
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException ex) { throw new System.Runtime.InteropServices.COMException(ex.Message); }
            catch (CommunicationException) { InicializaServer(); return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData); }
            catch (TimeoutException ex) { throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message); }
            catch (Exception ex) { throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message); }
        }

        /// <summary>
        /// Never repeated: every failure, including lost communication, ends as a COMException.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException ex) { throw new System.Runtime.InteropServices.COMException(ex.Message); }
            catch (CommunicationException ex) { throw new System.Runtime.InteropServices.COMException(ex.Message); }
            catch (TimeoutException ex) { throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message); }
            catch (Exception ex) { throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message); }
        }
        #endregion

        public void Set_Appserver(string host, string port)
        {
            // The endpoint is stored before the channel is built, so a later reconnect targets
            // this same host and port.
            g_host = host;
            g_port = port;
            // Each call makes a new channel; the one it replaces, often faulted, is aborted.
            if (com != null) ((IClientChannel)com).Abort();
            // The new proxy is a client channel, which is why it can be cast to IClientChannel for
            // Abort, Close and its State.
            com = new ServiceWrapper<ServiceReference.IKEdGrafiWCF>(host, port).Channel;

        }

        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            // Communication and timeout failures do not throw here; they return 0, set p_data_out
            // to 0 and put the exception text in p_txtError.
            try
            {
                // Stored before the cast, so the input is kept even when this call fails.
                g_data_in = p_data_in;
                object[] p_data_inRemote;
                // The input must be an object[]; any other type raises InvalidCastException, which
                // the last catch turns into a COMException.
                p_data_inRemote = (object[])p_data_in;
                object[] p_data_outRemote;
                int retorno = com.ProgramLogin(p_data_inRemote, out p_data_outRemote, out p_txtError);
                p_data_out = p_data_outRemote;
                return retorno;
            }
            catch (FaultException ex) { throw new System.Runtime.InteropServices.COMException(ex.Message); }
            catch (CommunicationException ex) { p_data_out = 0; p_txtError = ex.Message; return 0; }
            catch (TimeoutException ex) { p_data_out = 0; p_txtError = ex.Message; return 0; }
            catch (Exception ex) { throw new System.Runtime.InteropServices.COMException(ex.Message); }
        }


        public int Generic(object pDataIN, out object pDataOUT)
        {
            // DBNull becomes { "" }; this conversion runs before the try, so a non-array input
            // fails before any catch applies.
            object[] pDataINRemote = (pDataIN is DBNull == true ? new object[] { "" } : (object[])pDataIN);
            try
            {
                object[] pDataOUTRemote;
                // No reconnect here: communication and timeout failures both end as a COMException
                // with the inactivity text.
                int Retorno = com.Generic(pDataINRemote, out pDataOUTRemote);
                pDataOUT = pDataOUTRemote;
                return Retorno;
            }
            catch (FaultException ex) { throw new System.Runtime.InteropServices.COMException(ex.Message); }
            catch (CommunicationException ex) { throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message); }
            catch (TimeoutException ex) { throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message); }
            catch (Exception ex) { throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message); }
        }

        public DateTime BuscarFechaServidor()
        {
            try
            {
                // The date is the server's own date; no reconnect is tried on any failure.
                return com.BuscarFechaServidor();
            }
            catch (FaultException ex) { throw new System.Runtime.InteropServices.COMException(ex.Message); }
            catch (CommunicationException ex) { throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message); }
            catch (TimeoutException ex) { throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message); }
            catch (Exception ex) { throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message); }
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                // Failures become COMException; the type name and the text are joined by two
                // spaces.
                com.ActualizarSalidas(pStCodProg);

            }
            catch (FaultException ex) { throw new System.Runtime.InteropServices.COMException(ex.Message); }
            catch (CommunicationException ex) { throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message); }
            catch (TimeoutException ex) { throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message); }
            catch (Exception ex) { throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message); }
        }

        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                // Must be an object[]; the service fills pDataOUTRemote, which is handed back to
                // the caller as an untyped object.
                object[] pArrProgramaRemote = (object[])pArrPrograma;
                object[] pDataOUTRemote;
                com.BuscarPathProgramaArreglo(pArrProgramaRemote, pStParams, pStTipUsua, pStCodUsua, out pDataOUTRemote);
                pDataOUT = pDataOUTRemote;
            }
            catch (FaultException ex) { throw new System.Runtime.InteropServices.COMException(ex.Message); }
            catch (CommunicationException ex) { throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message); }
            catch (TimeoutException ex) { throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message); }
            catch (Exception ex) { throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message); }


        }

        public int GenerarRMT(object pDataIN)
        {
            try
            {
                // Inside the try, so a wrong input type also surfaces as a COMException.
                object[] pDataINRemote = (object[])pDataIN;
                return com.GenerarRMT(pDataINRemote);
            }
            catch (FaultException ex) { throw new System.Runtime.InteropServices.COMException(ex.Message); }
            catch (CommunicationException ex) { throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message); }
            catch (TimeoutException ex) { throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message); }
            catch (Exception ex) { throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message); }

        }

        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                // Same conversion as GenerarRMT; the service returns nothing, so a missing
                // exception is the only sign of success.
                object[] pDataINRemote = (object[])pDataIN;
                com.AsignaEmpresa(pDataINRemote);
            }
            catch (FaultException ex) { throw new System.Runtime.InteropServices.COMException(ex.Message); }
            catch (CommunicationException ex) { throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message); }
            catch (TimeoutException ex) { throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message); }
            catch (Exception ex) { throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message); }
        }

        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)

        {
            try
            {
                // The service supplies both the result code and pStError; this method passes them
                // through unchanged.
                object[] pDataINRemote = (object[])pDataIN;
                object[] pDataOUTRemote;
                int iRetorno = com.EjecutarSQL(pDataINRemote, out pDataOUTRemote, out pStError);
                pDataOUT = pDataOUTRemote;
                return iRetorno;
            }
            catch (FaultException ex) { throw new System.Runtime.InteropServices.COMException(ex.Message); }
            catch (CommunicationException) {
                InicializaServer();
                // The locals declared in the try are out of scope in this catch, so the input is
                // converted again before the single repeat on the new channel.
                object[] pDataINRemote = (object[])pDataIN;
                object[] pDataOUTRemote;
                int iRetorno = com.EjecutarSQL(pDataINRemote, out pDataOUTRemote, out pStError);
                pDataOUT = pDataOUTRemote;
                return iRetorno;
            }
            // A timed-out statement may have run on the server, so it is not executed again.
            catch (TimeoutException ex) { throw new COMException(ex.GetType().FullName + "  " + Message); }
            catch (Exception ex) { throw new COMException(ex.GetType().FullName + "  " + ex.Message); }

        }

        private void OnChannelFaulted(object sender, EventArgs e) { }

#region IDisposable Members
        /// <summary>
        /// Releases the channel only; the stored endpoint and login input stay in their fields.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                IClientChannel channel = (IClientChannel)com;
                // Close on a faulted WCF channel throws, so a faulted channel is aborted instead,
                // and any other channel is closed.
                if (channel.State == CommunicationState.Faulted)
                {
                    channel.Abort();
                }
                else
                {
                    channel.Close();
                }
            }
        }
#endregion IDisposable Members

    }
}
