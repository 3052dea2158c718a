using System.Runtime.InteropServices;

namespace App;internal enum Direction:int{Backward=-1,Neutral,Forward}
/// <summary>
/// Numbering starts at 1, so default(OPCDATASOURCE) is 0 and is not a defined member.
/// </summary>
internal enum OPCDATASOURCE:int{OPC_DS_CACHE=1,OPC_DS_DEVICE}
/// <summary>
/// The default sequential layout fixes field order, so keep it matching native. pBlob is nint, so
/// the struct size differs between 32- and 64-bit processes.
/// </summary>
internal struct OPCITEMRESULT{public int hServer;public short vtCanonicalDataType,wReserved;public int dwAccessRights,dwBlobSize;public nint pBlob;}

/// <summary>
/// Method order in these ComImport interfaces must match the native vtable, because calls go by
/// slot and not by name. Inserting, removing or reordering a method calls the wrong native
/// function.
/// </summary>
[System.Runtime.InteropServices.ComImport]
[System.Runtime.InteropServices.Guid("39C13A4D-011E-11D0-9675-0020AFD8ADB3")]
[System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
internal interface IOPCServer{void AddGroup([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]string name,[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Bool)]bool active,int rate,int handle,nint bias,nint deadband,int locale,out int serverHandle,out int revisedRate,[System.Runtime.InteropServices.In]ref System.Guid iid,[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IUnknown)]out object result);
/// <summary>
/// The returned LPWStr is copied into a managed string, and the marshaler frees the native buffer.
/// </summary>
void GetErrorString(int error,int locale,[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]out string text);
void GetGroupByName([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]string name,[System.Runtime.InteropServices.In]ref System.Guid iid,[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IUnknown)]out object result);
/// <summary>
/// The status pointer is nint, so its width follows process bitness: 4 bytes in a 32-bit process, 8 in a
/// 64-bit one.
/// </summary>
void GetStatus(out nint status);
/// <summary>
/// UnmanagedType.Bool passes a 4-byte BOOL, not a 1-byte bool.
/// </summary>
void RemoveGroup(int handle,[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Bool)]bool force);
void CreateGroupEnumerator(int scope,[System.Runtime.InteropServices.In]ref System.Guid iid,[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IUnknown)]out object result);}
[System.Runtime.InteropServices.ComImport]
[System.Runtime.InteropServices.Guid("39C13A52-011E-11D0-9675-0020AFD8ADB3")]
[System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
internal interface IOPCSyncIO{void Read(
[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I4)]OPCDATASOURCE source,
int count,
[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray,SizeParamIndex=1)]int[]ids,
[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray,ArraySubType=System.Runtime.InteropServices.UnmanagedType.Struct,SizeParamIndex=1)]out OPCITEMSTATE[]states,
[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray,SizeParamIndex=1)]out int[]errors);}
