/*
 * Declares the COM interfaces through which managed code drives a COM server, matched by GUID and
 * dispatch ID. Each level extends the one before: the base gives Call and SysCall, the second
 * repeats them, and the third adds Exec, variable access and the Visible property. Every member is
 * an InternalCall, so the runtime routes it across COM and no managed body exists.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace APLW
{

[ComImport]
[Guid("E6B0CE09-EE5A-4416-9DD6-9A453BBBF7E2")]
public interface IWSEngine
{
    /// <summary>
    /// Both arguments are VARIANTs marked Optional, so callers may leave them out, while the
    /// function name goes over as a BSTR; DispId 3 must match the server's dispatch table.
    /// </summary>
    [DispId(3)]
    [MethodImpl(MethodImplOptions.InternalCall)]
    [return: MarshalAs(UnmanagedType.Struct)]
    object Call([MarshalAs(UnmanagedType.BStr)] [In] string FunctionName, [MarshalAs(UnmanagedType.Struct), Optional] [In] object Argument, [MarshalAs(UnmanagedType.Struct), Optional] [In] object LeftArgument);

    [DispId(4)]
    [MethodImpl(MethodImplOptions.InternalCall)]
    [return: MarshalAs(UnmanagedType.Struct)]
    object SysCall([MarshalAs(UnmanagedType.BStr)] [In] string FunctionName, [MarshalAs(UnmanagedType.Struct), Optional] [In] object Argument, [MarshalAs(UnmanagedType.Struct), Optional] [In] object LeftArgument);
}

[ComImport]
[Guid("FD28331A-B1E8-41F9-9156-3D9A27A8741D")]
public interface IWSEngine2 : IWSEngine
{
    /// <summary>
    /// Redeclared with new and the same DispId, because COM interop builds an interface's vtable
    /// only from members declared in that interface itself.
    /// </summary>
    [DispId(3)]
    [MethodImpl(MethodImplOptions.InternalCall)]
    [return: MarshalAs(UnmanagedType.Struct)]
    new object Call([MarshalAs(UnmanagedType.BStr)] [In] string FunctionName, [MarshalAs(UnmanagedType.Struct), Optional] [In] object Argument, [MarshalAs(UnmanagedType.Struct), Optional] [In] object LeftArgument);

    [DispId(4)]
    [MethodImpl(MethodImplOptions.InternalCall)]
    [return: MarshalAs(UnmanagedType.Struct)]
    new object SysCall([MarshalAs(UnmanagedType.BStr)] [In] string FunctionName, [MarshalAs(UnmanagedType.Struct), Optional] [In] object Argument, [MarshalAs(UnmanagedType.Struct), Optional] [In] object LeftArgument);
}

[ComImport]
[Guid("BC6718E1-EBD3-45D3-8150-F78832FD7723")]
public interface IWSEngine3 : IWSEngine2
{
    [DispId(2)]
    [MethodImpl(MethodImplOptions.InternalCall)]
    [return: MarshalAs(UnmanagedType.Struct)]
    object Exec([MarshalAs(UnmanagedType.BStr)] [In] string Expression);

    [DispId(3)]
    [MethodImpl(MethodImplOptions.InternalCall)]
  [return: MarshalAs(UnmanagedType.Struct)]
  new object Call([MarshalAs(UnmanagedType.BStr), In] string FunctionName, [MarshalAs(UnmanagedType.Struct), In, Optional] object Argument, [MarshalAs(UnmanagedType.Struct), In, Optional] object LeftArgument);

  [DispId(4)]
  [MethodImpl(MethodImplOptions.InternalCall)]
  [return: MarshalAs(UnmanagedType.Struct)]
  new object SysCall([MarshalAs(UnmanagedType.BStr), In] string FunctionName, [MarshalAs(UnmanagedType.Struct), In, Optional] object Argument, [MarshalAs(UnmanagedType.Struct), In, Optional] object LeftArgument);

  /// <summary>
  /// C# allows a type only one indexer name, so variable lookup takes the indexer, named Variable,
  /// and both its accessors share DispId 5.
  /// </summary>
  [IndexerName("Variable")]
  [DispId(5)]
  object this[[MarshalAs(UnmanagedType.BStr), In] string VariableName]
  {
    [DispId(5)] [MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.Struct)] get;
    [DispId(5)] [MethodImpl(MethodImplOptions.InternalCall)] [param: In] [param: MarshalAs(UnmanagedType.Struct)] set;
  }

  /// <summary>
  /// SysVariable is a second parameterized property, so it is written as SpecialName get and set
  /// methods sharing DispId 6 instead of another indexer.
  /// </summary>
  [DispId(6)]
  [MethodImpl(MethodImplOptions.InternalCall)]
  [return: MarshalAs(UnmanagedType.Struct)]
  [SpecialName]
  object get_SysVariable([MarshalAs(UnmanagedType.BStr), In] string VariableName);

  [DispId(6)]
  [MethodImpl(MethodImplOptions.InternalCall)]
  [SpecialName]
  void set_SysVariable([MarshalAs(UnmanagedType.BStr), In] string VariableName, [MarshalAs(UnmanagedType.Struct), In] object pValue);

    /// <summary>
    /// Visible is typed int rather than bool, and both accessors use DispId 11.
    /// </summary>
    [DispId(11)]
    int Visible
    {
        [DispId(11)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        get;

        [DispId(11)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [param: In]
        set;
    }
}

}
