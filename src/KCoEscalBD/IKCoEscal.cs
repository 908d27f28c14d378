/*
 * COM-visible contract, under a fixed GUID, for the operations KCoEscal offers COM clients on top
 * of the Midas IAppServer calls.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;

namespace KCoEscalBD
{
    [ComVisible(true)]
    [Guid("29965A32-0AEE-4F42-92FA-313A74203A2E")]
    public interface IKCoEscal
    {
        /// <summary>
        /// Must be called first, because KCoEscal builds from these two values the channel every
        /// other member uses.
        /// </summary>
        void Set_Appserver(string valueA, string valueB);
        Int32 ProgramLogin(object p_data_in, out object p_data_out, out String p_txtError);
        Int32 Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        Int32 GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }
}
