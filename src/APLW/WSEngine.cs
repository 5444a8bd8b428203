using System.Runtime.InteropServices;

namespace APLW
{

/// <summary>
/// The engine's coclass interface: it shares IWSEngine3's Guid and adds no member.
/// </summary>
[ComImport]
[Guid("BC6718E1-EBD3-45D3-8150-F78832FD7723")]
public interface WSEngine : IWSEngine3
{
}

}
