using System;
using System.Runtime.InteropServices;
using MetadataParser;
using movieexporter;

namespace NativeInterop
{
    /// <summary>
    /// IUnknown's AddRef and Release, the one way the handles take and give back their native
    /// reference. A null pointer is left alone; Release clears the pointer it gives back.
    /// </summary>
    internal static unsafe class Unknown
    {
	public static void AddRef(void* pointer)
	{
	    if (pointer != null)
		Marshal.AddRef((IntPtr)pointer);
	}

	public static void Release<T>(ref T* pointer) where T : unmanaged
	{
	    if (pointer != null)
		Marshal.Release((IntPtr)pointer);
	    pointer = null;
	}
    }

    public partial class MetadataParserHandle
    {
	private unsafe void Init()
	{
	    Unknown.AddRef(m_pointer);
	}

	private unsafe void __FinalRelease()
	{
	    Unknown.Release(ref m_pointer);
	}

	~MetadataParserHandle()
	{
	    this.Dispose(false);
	}
    }

    public partial class MovieExporterHandle
    {
	private unsafe void Init()
	{
	    Unknown.AddRef(m_pointer);
	}

	private unsafe void __FinalRelease()
	{
	    Unknown.Release(ref m_pointer);
	}

	~MovieExporterHandle()
	{
	    this.Dispose(false);
	}
    }
}
