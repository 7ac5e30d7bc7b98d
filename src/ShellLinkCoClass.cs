using System.Runtime.InteropServices;

namespace CyveVo.Launcher
{
    // The Shell's link object (CLSID_ShellLink), made through COM.
    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    internal class ShellLinkCoClass
    {
    }
}
