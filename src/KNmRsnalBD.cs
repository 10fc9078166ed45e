/*
 * Exposes a WCF service to COM clients. It implements the Midas IAppServer interface alongside its
 * own IKNmRsnal interface, and each method forwards its arguments to one shared service channel.
 * Callers must first call Set_Appserver to build the channel and then ProgramLogin to sign in,
 * because a reconnect replays both calls with the values they stored. On a dropped connection,
 * most AS_ methods and EjecutarSQL rebuild the channel, log in again and repeat the call once.
 * AS_GetRecords also does this on a timeout, while the remaining methods report the failure. Every
 * failure reaches the COM caller as a COMException, with a service fault passing only its message
 * and other errors prefixed by the exception's full type name.
 */
using KNmRsnalBD.ServiceReference;
using Midas;
using System;
using System.Runtime.InteropServices;
using KactusDiscovery;

namespace KNmRsnalBD
{
    /// <summary>
    /// The fixed GUID and ProgId are what COM clients use to create this class by name. AutoDual
    /// publishes a dual class interface, so members can be reached by both early and late binding.
    /// </summary>
    [ComVisible(true), Guid("C82A44A7-93FD-4C45-AC9B-D1BC443BB274"), ProgId("KNmRsnalBD.KNmRsnal")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class KNmRsnal : IKNmRsnal, IAppServer, IDisposable
    {
        /// <summary>
        /// The service channel shared by every call. It is null until Set_Appserver runs, is
        /// replaced by each Set_Appserver or reconnect, and is closed by Dispose. A call made while
        /// it is null raises a NullReferenceException, which the generic catch turns into a
        /// COMException carrying that type name.
        /// </summary>
        KNmRsnalBD.ServiceReference.IKNmRsnalWCF com;

        /// <summary>
        /// Fixed Spanish text saying the inactivity time was exceeded and asking the user to sign
        /// in again. It is appended to the exception type name for timeouts, and in several methods
        /// for dropped connections as well.
        /// </summary>
        string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";


        /// <summary>
        /// The last login input, stored by ProgramLogin so that InicializaServer can replay the
        /// same login after a reconnect.
        /// </summary>
        private object g_data_in;
        /// <summary>
        /// These fields receive the output and error text of a replayed login. Only
        /// InicializaServer fills them, and only the error text is read, to build its exception.
        /// </summary>
        private object g_data_out;
        private string g_Txterror;

        /// <summary>
        /// The two arguments of the most recent Set_Appserver call, which a reconnect passes to
        /// Set_Appserver again.
        /// </summary>
        private string g_valueA;
        private string g_valueB;

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out Int32 ErrorCount, ref object OwnerData)
        {
            object R;

            try
            {
                R = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null result is replaced with DBNull.Value, so the COM client receives a null
                // variant instead of an empty one.
                if (R == null)
                {
                    return System.DBNull.Value;
                }
                return R;
            }
            catch (System.ServiceModel.FaultException e)
            {
                // A service fault passes only its message on. The other catch clauses prefix the
                // message with the exception's full type name.
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                // A dropped connection gets one reconnect, one new login, then a single repeat of
                // the same call. The repeat runs inside the catch block, so the other catch clauses
                // do not handle its exceptions.
                InicializaServer();

                // If this repeated call or the reconnect before it fails, the exception leaves the
                // method as raised and is not wrapped in a COMException.
                R = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (R == null)
                {
                    return System.DBNull.Value;
                }
                return R;
            }
            catch (System.TimeoutException e)
            {
                // A timeout is not retried: the server may already have applied the delta.
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
            }

            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }

        }

        public object AS_GetRecords(string ProviderName, Int32 Count, out Int32 RecsOut, Int32 Options, string CommandText, ref object Params, ref object OwnerData)
        {
            // A missing command text is sent as an empty string, so the service always receives a
            // string.
            if (CommandText == null) CommandText = "";

            // The parameters are normalized into an object array before sending. DBNull becomes
            // {""}, a single value such as 5 becomes {5}, and an existing object[] is passed
            // through as it is.
            if (Params is DBNull)
            {
                Params = "";
            }

            object[] P;
            if (Params is object[])
            {
                P = (object[])Params;
            }
            else
            {
                P = new object[1];
                P[0] = Params;
            }

            object R;

            try
            {
                // P is passed by reference, so the service may change it. However, Params is reset
                // to "" after the call, so the client never receives those contents. The record
                // count comes back in RecsOut.
                R = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref P, ref OwnerData);
                Params = "";
                return R;
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                InicializaServer();

                R = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref P, ref OwnerData);
                Params = "";
                return R;

            }
            catch (System.TimeoutException)
            {
                // This is the only method that also handles a timeout by reconnecting, logging in
                // again and repeating the read once with the same P.
                InicializaServer();

                R = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref P, ref OwnerData);
                Params = "";
                return R;
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// A Data value other than DBNull must be an object[]. Any other type fails the cast inside
        /// the try, and the generic catch reports it as an InvalidCastException. P is declared
        /// outside the try so that the repeated call in the catch can reuse it.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] P = null;

            try
            {
                if (!(Data is DBNull))
                {
                    P = (object[])Data;
                }
                else
                {
                    // DBNull input is sent as a one-element array holding an empty string, the
                    // same convention Generic uses.
                    P = new object[1];
                    P[0] = "";
                }

                return com.AS_DataRequest(ProviderName, P);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                InicializaServer();

                // The repeated request runs inside the catch block, so a second failure is not
                // turned into a COMException.
                return com.AS_DataRequest(ProviderName, P);

            }
            catch (System.TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Asks the service for the provider names it exposes. A dropped connection is handled with
        /// one reconnect and one repeated call, and a timeout is reported with the inactivity text.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                InicializaServer();

                return com.AS_GetProviderNames();

            }
            catch (System.TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Fetches the provider's parameters, and the service may update OwnerData through the ref
        /// argument. The retry behaviour on a dropped connection is the same as in
        /// AS_GetProviderNames.
        /// </summary>
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                InicializaServer();

                return com.AS_GetParams(ProviderName, ref OwnerData);

            }
            catch (System.TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Sends a row request to the named provider. The repeated call after a reconnect uses the
        /// same Row and RequestType, together with whatever value OwnerData holds at that point.
        /// </summary>
        public object AS_RowRequest(string ProviderName, object Row, Int32 RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                InicializaServer();

                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);

            }
            catch (System.TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Unlike the other AS_ methods, this one does not reconnect on a dropped connection. It
        /// reports only the exception message, without the type name. Params and OwnerData come
        /// back through the ref arguments.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);

            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);

            }
            catch (System.TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Rebuilds the channel and then logs in again with the stored input. Only a login result
        /// of 1 counts as failure and is raised with its error text (the service's, or the connection
        /// error's). Both steps depend on Set_Appserver and ProgramLogin having run earlier.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_valueA, g_valueB);

            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            {
                throw new System.Runtime.InteropServices.COMException(g_Txterror);
            }
        }

        /// <summary>
        /// Stores the arguments before building the channel so a later reconnect can repeat this
        /// exact setup. The stored values change even if building the wrapper throws. A channel
        /// from an earlier call is aborted first, so its connection is released.
        /// </summary>
        public void Set_Appserver(string valueA, string valueB)
        {
            g_valueA = valueA;
            g_valueB = valueB;

            if (com != null)
            {
                ((System.ServiceModel.IClientChannel)com).Abort();
            }

            // Only the wrapper's Channel is kept, not the wrapper itself. Dispose and the next
            // Set_Appserver reach that channel by casting it to IClientChannel.
            com = new KactusDiscovery.ServiceWrapper<KNmRsnalBD.ServiceReference.IKNmRsnalWCF>(valueA, valueB).Channel;
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }

        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                // The input is stored before the call, so even a login that fails changes what
                // later reconnects will replay.
                g_data_in = p_data_in;

                object[] pdataout;

                // A p_data_in value that is not an object[] fails this cast and is raised by the
                // generic catch as a COMException with only its message. InicializaServer treats a
                // returned value of 1 as a failed login.
                int r = com.ProgramLogin((object[])p_data_in, out pdataout, out p_txtError);

                p_data_out = pdataout;
                return r;
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                // Connection failures and timeouts do not throw here. They return 1 (failure) with
                // the exception text in p_txtError and 0 as the output value.
                p_data_out = 0;
                p_txtError = e.Message;
                return 1;
            }
            catch (System.TimeoutException e)
            {
                p_data_out = 0;
                p_txtError = e.Message;
                return 1;
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
        }


        /// <summary>
        /// Sends a generic request to the service without any retry. Dropped connections and
        /// timeouts both produce the inactivity message.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] pDataIN_WCF;
            if (pDataIN is DBNull)
            {
                // DBNull input from COM becomes {""}. Any other value must already be an object[];
                // the cast happens before the try block, so a bad type leaves the method without
                // being wrapped in a COMException.
                pDataIN_WCF = new object[1];
                pDataIN_WCF[0] = "";
            }
            else
            {
                pDataIN_WCF = (object[])pDataIN;
            }

            try
            {
                object[] pDataOUT_WCF;

                int r = com.Generic(pDataIN_WCF, out pDataOUT_WCF);

                // The object[] returned by the service is handed back through the object out
                // parameter so that COM can marshal it as a variant array.
                pDataOUT = pDataOUT_WCF;

                return r;

            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);

            }
            catch (System.TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Returns the service's DateTime without retrying. This method and the ones below it put
        /// two spaces between the type name and the message.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// Sends the program code to the service and returns nothing. Any failure, including a
        /// dropped connection, is reported without a retry.
        /// </summary>
        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                object[] pDataOUT_WCF;

                // pArrPrograma must be an object[]. A different type fails the cast, and the
                // generic catch reports it with its type name.
                com.BuscarPathProgramaArreglo((object[])pArrPrograma, pStParams, pStTipUsua, pStCodUsua, out pDataOUT_WCF);

                pDataOUT = pDataOUT_WCF;

            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// Passes the input array to the service and returns the service's integer result. There is
        /// no retry, and a non-array input fails the cast inside the try block.
        /// </summary>
        public int GenerarRMT(object pDataIN)
        {
            try
            {
                return com.GenerarRMT((object[])pDataIN);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// Sends the input array to the service with no result and no retry. A failure of any kind
        /// becomes a COMException.
        /// </summary>
        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                com.AsignaEmpresa((object[])pDataIN);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }
        }


        /// <summary>
        /// Like AS_ApplyUpdates, this method retries once after a reconnect on a dropped connection,
        /// and reports a timeout without a retry. The input is cast again for the repeated call.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            object[] pDataIN_WS, pDataOUT_WS;
            int result;

            try
            {
                pDataIN_WS = (object[])pDataIN;
                // The returned integer, the output array and the error text all come from the
                // service. The output array is passed back to COM as an object.
                result = com.EjecutarSQL(pDataIN_WS, out pDataOUT_WS, out pStError);
                pDataOUT = pDataOUT_WS;

                return result;
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                InicializaServer();

                // Here the input is cast again rather than reusing pDataIN_WS. The compiler does
                // not treat pDataIN_WS as definitely assigned inside the catch.
                result = com.EjecutarSQL((object[])pDataIN, out pDataOUT_WS, out pStError);
                pDataOUT = pDataOUT_WS;

                return result;
            }
            catch (System.TimeoutException e)
            {
                // A timeout is not retried: the server may already have run the statement.
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        #region IDisposable Members

        /// <summary>
        /// A faulted channel is aborted, because closing a faulted WCF channel throws. Any other
        /// channel is closed normally so that pending work can finish. The channel reference is
        /// kept after disposal.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                System.ServiceModel.IClientChannel channel = (System.ServiceModel.IClientChannel)com;
                if (channel.State == System.ServiceModel.CommunicationState.Faulted)
                {
                    channel.Abort();
                }
                else
                {
                    channel.Close();
                }
            }
        }

        #endregion
    }


    /// <summary>
    /// The COM-visible interface that carries the class's nine non-Midas operations. Its fixed GUID
    /// is how COM clients identify it, so changing the GUID stops them from finding it.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.Guid("E2294193-5D57-4A17-879F-E4B6E091B63D")]
    public interface IKNmRsnal
    {
        /// <summary>
        /// This is the setup call that must run before any other. The two values are passed
        /// unchanged to the service wrapper that builds the channel.
        /// </summary>
        void Set_Appserver(string valueA, string valueB);
        /// <summary>
        /// Returns the service's login result, with a value of 1 meaning failure. For dropped
        /// connections and timeouts it returns 1 instead of throwing.
        /// </summary>
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        /// <summary>
        /// On a dropped connection this call reconnects and runs once more. A timeout is reported
        /// without a retry.
        /// </summary>
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }
}
