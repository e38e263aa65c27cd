// The native C types that Module1 reaches by byte offset, declared as a decompiler declares them.
using System.Runtime.InteropServices;

/// <summary>
/// Only sizes are declared and fields are read by byte offset, so each Size must match the native
/// layout. For example, the status symbol bytes sit at 292 and 293 of 320.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 96)]
internal struct position
{
}

[StructLayout(LayoutKind.Sequential, Size = 320)]
internal struct status
{
}

[StructLayout(LayoutKind.Sequential, Size = 40)]
internal struct telemetry
{
}

[StructLayout(LayoutKind.Sequential, Size = 80)]
internal struct weather
{
}

[StructLayout(LayoutKind.Sequential, Size = 36)]
internal struct tm
{
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct _EXCEPTION_POINTERS
{
}
