// Stand-in for Borland's MIDAS type library interop (midas.dll, IAppServer), which no
// registry serves: the interface a Delphi MIDAS/DataSnap client calls on its application server.
using System.Runtime.InteropServices;

namespace Midas
{
    [ComImport]
    [Guid("1AEFCC20-7A24-11D2-98B0-C69BEB4B5B6D")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IAppServer
    {
        object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData);
        object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData);
        object AS_DataRequest(string ProviderName, object Data);
        object AS_GetProviderNames();
        object AS_GetParams(string ProviderName, ref object OwnerData);
        object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData);
        void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData);
    }
}
