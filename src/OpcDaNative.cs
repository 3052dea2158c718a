/*
 * Declares the native shapes used to add items to an OPC group and read their values back:
 * OPCITEMDEF feeds IOPCItemMgt.AddItems, and OPCITEMSTATE is what IOPCSyncIO.Read fills per item.
 * It also declares a message-handler contract and a two-value toggle enum.
 */
using System.Runtime.InteropServices;

namespace App;
internal interface IMessageHandler{bool Handle(BridgeMessage message);}
/// <summary>
/// Off is 0, so default(ToggleState) is Off.
/// </summary>
internal enum ToggleState:int{Off,On}
/// <summary>
/// Sequential layout fixes field order, so it must keep matching the native definition.
/// </summary>
internal struct OPCITEMDEF
{
    /// <summary>
    /// Marshaled as a pointer to a UTF-16 string.
    /// </summary>
    [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]
    public string szAccessPath;
    [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]
    public string szItemID;
    /// <summary>
    /// bActive is a 4-byte Win32 BOOL, not a managed bool, where any nonzero value means true.
    /// </summary>
    public int bActive,hClient,dwBlobSize;
    /// <summary>
    /// pBlob is nint, so the struct size differs between 32- and 64-bit processes.
    /// </summary>
    public nint pBlob;
    public short vtRequestedDataType,wReserved;
}
internal struct OPCITEMSTATE
{
    public int hClient;
    /// <summary>
    /// FILETIME counts 100-nanosecond intervals since 1601 UTC.
    /// </summary>
    public System.Runtime.InteropServices.ComTypes.FILETIME ftTimeStamp;
    public short wQuality,wReserved;
    /// <summary>
    /// Struct on an object field marshals it as a VARIANT.
    /// </summary>
    [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)]
    public object vDataValue;
}

/// <summary>
/// AddItems sizes results and errors from count (SizeParamIndex=0), so count should equal
/// items.Length.
/// </summary>
[System.Runtime.InteropServices.ComImport]
[System.Runtime.InteropServices.Guid("39C13A54-011E-11D0-9675-0020AFD8ADB3")]
[System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
internal interface IOPCItemMgt{void AddItems(
int count,
[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray,ArraySubType=System.Runtime.InteropServices.UnmanagedType.Struct)]OPCITEMDEF[]items,
[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray,ArraySubType=System.Runtime.InteropServices.UnmanagedType.Struct,SizeParamIndex=0)]out OPCITEMRESULT[]results,
[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray,SizeParamIndex=0)]out int[]errors);
/// <summary>
/// Declared for its vtable slot, between AddItems and RemoveItems; nothing calls it.
/// </summary>
void ValidateItems(
int count,
[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray,ArraySubType=System.Runtime.InteropServices.UnmanagedType.Struct)]OPCITEMDEF[]items,
[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Bool)]bool blobUpdate,
[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray,ArraySubType=System.Runtime.InteropServices.UnmanagedType.Struct,SizeParamIndex=0)]out OPCITEMRESULT[]results,
[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray,SizeParamIndex=0)]out int[]errors);
/// <summary>
/// ids carries no SizeParamIndex, so its managed length is sent, while errors is sized from count;
/// keep count equal to ids.Length.
/// </summary>
void RemoveItems(int count,
[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)]int[]ids,
[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray,SizeParamIndex=0)]out int[]errors);}
