/*
 * Declares opaque value types for native data. Each declares a single int or long field, while the
 * StructLayout Size fixes the type's real byte size. Managed code can therefore hold, copy or pass
 * blocks of the right length without seeing their fields. NativeCppClass marks each as a native
 * C++ type. Several types also carry UnsafeValueType, which marks them as holding an unsafe
 * buffer.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 4)]
[NativeCppClass]
internal struct HINSTANCE__
{
	private int value;
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
[NativeCppClass]
internal struct HMENU__
{
	private int value;
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
[NativeCppClass]
internal struct HWND__
{
	private int value;
}

/// <summary>
/// These interface types are eight bytes, while the window and menu handle types above are four.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct ICLRRuntimeHost
{
	private long value;
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct ICorRuntimeHost
{
	private long value;
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct IUnknown
{
	private long value;
}

/// <summary>
/// Size 16 reserves room for two eight-byte values, though only the first is declared as a field.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
internal struct _EXCEPTION_POINTERS
{
	private long value;
}

/// <summary>
/// The Size of 76 bytes, not the four-byte int field, sets how much each instance occupies, so
/// copies and arrays of it move all 76 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 76)]
[UnsafeValueType]
[NativeCppClass]
internal struct _EXPIRATIONDATA
{
	private int value;
}

/// <summary>
/// Sixteen bytes is the size of a standard GUID, and __s_GUID below uses the same size.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 16)]
[UnsafeValueType]
[NativeCppClass]
internal struct _GUID
{
	private int value;
}

[StructLayout(LayoutKind.Sequential, Size = 32)]
[UnsafeValueType]
[NativeCppClass]
internal struct _OPENBINARYPOSITIONREQUESTDATA
{
	private long value;
}

/// <summary>
/// At 208 bytes, this is the largest of these blocks, with only its first eight bytes declared.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 208)]
[UnsafeValueType]
[NativeCppClass]
internal struct _POSITIONDATA
{
	private long value;
}

[StructLayout(LayoutKind.Sequential, Size = 32)]
[UnsafeValueType]
[NativeCppClass]
internal struct _RATEDATA
{
	private long value;
}

[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
internal struct _SECURITY_ATTRIBUTES
{
	private long value;
}

[StructLayout(LayoutKind.Sequential, Size = 40)]
[UnsafeValueType]
[NativeCppClass]
internal struct _VIEWPOSITIONWINDOWREQUESTDATA
{
	private long value;
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
[UnsafeValueType]
[NativeCppClass]
internal struct __s_GUID
{
	private int value;
}

namespace CrtImplementationDetails
{
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	[NativeCppClass]
	internal struct LanguageSupport
	{
		private long value;
	}
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct NativeData
{
	private long value;
}

[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
internal struct tagCOPYDATASTRUCT
{
	private long value;
}

[StructLayout(LayoutKind.Sequential, Size = 48)]
[NativeCppClass]
internal struct tagMSG
{
	private long value;
}

[StructLayout(LayoutKind.Sequential, Size = 80)]
[NativeCppClass]
internal struct tagWNDCLASSEXA
{
	private long value;
}
