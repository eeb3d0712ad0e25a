using System;
using System.ServiceModel;

namespace KBpRopuiBD.ServiceReference
{
    [System.CodeDom.Compiler.GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [ServiceContract(Namespace = "http://kactus", ConfigurationName = "ServiceReference.IKBpRopuiWCF", SessionMode = SessionMode.Required)]
    public interface IKBpRopuiWCF
    {
        [OperationContract(Action = "http://kactus/IKBpRopuiWCF/AS_ApplyUpdates", ReplyAction = "http://kactus/IKBpRopuiWCF/AS_ApplyUpdatesResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData);

        [OperationContract(Action = "http://kactus/IKBpRopuiWCF/AS_GetRecords", ReplyAction = "http://kactus/IKBpRopuiWCF/AS_GetRecordsResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData);

        [ServiceKnownType(typeof(object[]))]
        [OperationContract(Action = "http://kactus/IKBpRopuiWCF/AS_DataRequest", ReplyAction = "http://kactus/IKBpRopuiWCF/AS_DataRequestResponse")]
        object AS_DataRequest(string ProviderName, object[] Data);

        [OperationContract(Action = "http://kactus/IKBpRopuiWCF/AS_GetProviderNames", ReplyAction = "http://kactus/IKBpRopuiWCF/AS_GetProviderNamesResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_GetProviderNames();

        [OperationContract(Action = "http://kactus/IKBpRopuiWCF/AS_GetParams", ReplyAction = "http://kactus/IKBpRopuiWCF/AS_GetParamsResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_GetParams(string ProviderName, ref object OwnerData);

        [OperationContract(Action = "http://kactus/IKBpRopuiWCF/AS_RowRequest", ReplyAction = "http://kactus/IKBpRopuiWCF/AS_RowRequestResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData);

        [ServiceKnownType(typeof(object[]))]
        [OperationContract(Action = "http://kactus/IKBpRopuiWCF/AS_Execute", ReplyAction = "http://kactus/IKBpRopuiWCF/AS_ExecuteResponse")]
        void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData);

        [ServiceKnownType(typeof(object[]))]
        [OperationContract(Action = "http://kactus/IKBpRopuiWCF/ProgramLogin", ReplyAction = "http://kactus/IKBpRopuiWCF/ProgramLoginResponse")]
        int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError);

        [OperationContract(Action = "http://kactus/IKBpRopuiWCF/Generic", ReplyAction = "http://kactus/IKBpRopuiWCF/GenericResponse")]
        [ServiceKnownType(typeof(object[]))]
        int Generic(object[] pDataIN, out object[] pDataOUT);

        [OperationContract(Action = "http://kactus/IKBpRopuiWCF/BuscarFechaServidor", ReplyAction = "http://kactus/IKBpRopuiWCF/BuscarFechaServidorResponse")]
        DateTime BuscarFechaServidor();

        [OperationContract(Action = "http://kactus/IKBpRopuiWCF/ActualizarSalidas", ReplyAction = "http://kactus/IKBpRopuiWCF/ActualizarSalidasResponse")]
        void ActualizarSalidas(string pStCodProg);

        [OperationContract(Action = "http://kactus/IKBpRopuiWCF/BuscarPathProgramaArreglo", ReplyAction = "http://kactus/IKBpRopuiWCF/BuscarPathProgramaArregloResponse")]
        [ServiceKnownType(typeof(object[]))]
        void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams,
                                        string pStTipUsua, string pStCodUsua,
                                        out object[] pDataOUT);

        [ServiceKnownType(typeof(object[]))]
        [OperationContract(Action = "http://kactus/IKBpRopuiWCF/GenerarRMT", ReplyAction = "http://kactus/IKBpRopuiWCF/GenerarRMTResponse")]
        int GenerarRMT(object[] pDataIN);

        [OperationContract(Action = "http://kactus/IKBpRopuiWCF/AsignaEmpresa", ReplyAction = "http://kactus/IKBpRopuiWCF/AsignaEmpresaResponse")]
        [ServiceKnownType(typeof(object[]))]
        void AsignaEmpresa(object[] pDataIN);

        [OperationContract(Action = "http://kactus/IKBpRopuiWCF/EjecutarSQL", ReplyAction = "http://kactus/IKBpRopuiWCF/EjecutarSQLResponse")]
        [ServiceKnownType(typeof(object[]))]
        int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError);
    }
}
