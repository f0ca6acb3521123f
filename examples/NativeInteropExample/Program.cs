/*
 * Prints a few MetadataField values and a configured MovieExporterWrapper. It then tests
 * MovieExporterHandle's reference handling against CountingObject, a COM-shaped object built by
 * hand whose AddRef and Release only count calls. The handle is disposed twice before the using
 * block frees the object's memory, and the printed counts show how many references it took and
 * gave back.
 */
using System;
using System.Runtime.InteropServices;
using movieexporter;
using NativeInterop;

namespace NativeInteropExample
{
    /// <summary>
    /// A native object in place of the exporter and parser libraries' ones: a method table whose
    /// AddRef and Release count their calls.
    /// </summary>
    public class CountingObject : IDisposable
    {
	/// <summary>
	/// IUnknown's AddRef and Release slots have this shape: StdCall, with the object pointer as the
	/// only argument. Marshal.AddRef and Marshal.Release call through these slots.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate uint UnknownMethod(IntPtr self);

	// Kept here so that the method table's entries stay callable.
	private readonly UnknownMethod m_AddRef, m_Release;
	private readonly IntPtr m_Table;

	public int AddRefs { get; private set; }
	public int Releases { get; private set; }
	public IntPtr Pointer { get; }

	public CountingObject()
	{
	    // Each returns the new count, as a COM reference count does, so the first AddRef returns
	    // 1.
	    m_AddRef = self => (uint)++AddRefs;
	    m_Release = self => (uint)++Releases;
	    m_Table = Marshal.AllocHGlobal(3 * IntPtr.Size);
	    Marshal.WriteIntPtr(m_Table, 0, IntPtr.Zero);
	    Marshal.WriteIntPtr(m_Table, IntPtr.Size, Marshal.GetFunctionPointerForDelegate(m_AddRef));
	    Marshal.WriteIntPtr(m_Table, 2 * IntPtr.Size, Marshal.GetFunctionPointerForDelegate(m_Release));
	    // Pointer is a one-slot block that holds the table's address. This is the layout of
	    // IMovieExporter5, whose only field is lpVtbl.
	    Pointer = Marshal.AllocHGlobal(IntPtr.Size);
	    Marshal.WriteIntPtr(Pointer, m_Table);
	}

	public void Dispose()
	{
	    Marshal.FreeHGlobal(Pointer);
	    Marshal.FreeHGlobal(m_Table);
	}
    }

    class Program
    {
	static unsafe void Main()
	{
	    var fields = new[] {
		new MetadataField("Title", "Scan 12"),
		new MetadataField("Thumbnail", "iVBORw0KGgo=", StringEncoding.BASE64),
		new MetadataField("Notes", "<b>left side</b>", StringEncoding.CDATA)
	    };
	    foreach (var field in fields)
		Console.WriteLine("field {0} = {1} ({2})", field.FieldName, field.Value, field.Encoding);

	    var exporter = new MovieExporterWrapper {
		FrameRate = 25,
		MovieQuality = Quality.High,
		MovieFormat = Format.MP4,
		ExportImageMaker = new ImageProcessorWrapper.ExportImageMakerWrapper()
	    };
	    Console.WriteLine("export {0} fps, {1}, {2}, image maker {3}", exporter.FrameRate,
			      exporter.MovieQuality, exporter.MovieFormat, exporter.ExportImageMaker != null);

	    using (var native = new CountingObject())
	    {
		var handle = new MovieExporterHandle((IMovieExporter5*)native.Pointer);
		Console.WriteLine("handle took {0} reference(s)", native.AddRefs);
		handle.Dispose();
		// If Dispose reaches __FinalRelease again, Unknown.Release finds the pointer it cleared
		// and makes no second Release call.
		handle.Dispose();
		Console.WriteLine("two Disposes released {0} reference(s)", native.Releases);
	    }
	}
    }
}
