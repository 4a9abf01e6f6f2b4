/*
 * Fieldless native struct types whose only layout is their byte size, for pointers and sizeof.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 4)]
public struct HWND__
{
}

[StructLayout(LayoutKind.Sequential, Size = 1048)]
internal struct CPMXpsWnd
{
}
