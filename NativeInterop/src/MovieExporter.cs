/*
 * Holds export settings (frame rate, Quality, Format and an image-maker wrapper) in plain
 * properties, and wraps a raw IMovieExporter5 pointer in a disposable handle. The wrapper counts
 * as ready only when its flag is set and the handle yields a non-null pointer. The handle calls
 * Init when built and __FinalRelease when disposed.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
namespace NativeInterop
{
    using movieexporter;

    public enum Quality
    {
	Reference,
	High,
	Draft
    }

    public enum Format
    {
	JPEG,
	MP4,
	FLV,
	JSON
    }


    
    public class MovieExporterWrapper : IDisposable
    {
	/// <summary>
	/// Until set, these hold the zero values: frame rate 0, Quality.Reference and Format.JPEG.
	/// </summary>
	private uint m_FrameRate;
	private Quality m_Quality;
	private Format m_Format;
	private ImageProcessorWrapper.ExportImageMakerWrapper m_ExportImageMaker;

	bool 				    m_bIsInitialized;
	IntPtr 				    m_hMovieExporterDll;
	MovieExporterHandle		    m_pExporter;

	private void UninitializeCOM()
	{
	}

	private void InitializeCOM() {
	}

	public uint FrameRate
	{
	    get {
		return m_FrameRate;
	    }
	    set {
		m_FrameRate = value;
	    }
	}
    
	public Quality MovieQuality
	{
	    get {
		return m_Quality;
	    }
	    set {
		m_Quality = value;
	    }
	}

	public Format MovieFormat
	{
	    get {
		return m_Format;
	    }
	    set {
		m_Format = value;
	    }
	}
    
	public ImageProcessorWrapper.ExportImageMakerWrapper ExportImageMaker
	{
	    get {
		return m_ExportImageMaker;
	    }
	    set {
		m_ExportImageMaker = value;
	    }
	}

	/// <summary>
	/// Because &amp;&amp; short-circuits, m_pExporter is read only when the flag is true, so the
	/// flag must not be set before the handle exists; op_Implicit and Get both return m_pointer, so
	/// the two null tests agree.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	private unsafe bool IsInitialized()
	{
	    return m_bIsInitialized && m_pExporter.op_Implicit() != null && m_pExporter.Get() != null;
	}
	[HandleProcessCorruptedStateExceptions]
	protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
	}
	public void Dispose()
	{
	    this.Dispose(true);
	    GC.SuppressFinalize(this);
	}	

    }

    public partial class MovieExporterHandle : IDisposable
    {
	    protected unsafe IMovieExporter5* m_pointer;

	    public unsafe MovieExporterHandle(IMovieExporter5* real_ptr)
	    {
		    this.m_pointer = real_ptr;
		    this.Init();
	    }

	    public unsafe IMovieExporter5* Get() {
		return m_pointer;
	    }

	    /// <summary>
	    /// Returns the same pointer as Get, called here as an ordinary method.
	    /// </summary>
	    public unsafe IMovieExporter5* op_Implicit() {
		return m_pointer;
	    }

	    [HandleProcessCorruptedStateExceptions()]
	    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	    {
		    // Either value of disposing ends in the same __FinalRelease call.
		    if (disposing)
		    {
			    this.__FinalRelease();
		    }
		    else
		    {
			    this.__FinalRelease();
		    }
	    }

	    public void Dispose()
	    {
		    this.Dispose(true);
		    GC.SuppressFinalize(this);
	    }
    }
}
