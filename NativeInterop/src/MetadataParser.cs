/*
 * Models metadata fields as a name, an untyped value and an encoding tag, and wraps a raw
 * IMetadataParser2 pointer in a disposable handle. The handle stores the pointer and calls Init
 * when built, returns that same pointer from Get, and calls __FinalRelease when disposed.
 * MetadataParserWrapper only declares state: a flag, a library handle and a parser handle.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using MetadataParser;

namespace NativeInterop
{
    /// <summary>
    /// Says how a field's string value should be encoded; MetadataField only stores this tag and
    /// applies none of it.
    /// </summary>
    public enum StringEncoding
    {
	NONE,
	BASE64,
	CDATA
    };

    public class MetadataField
    {
	private StringEncoding m_Encoding;

	private object m_Value;
	
	private string m_FieldName;

	public MetadataField(string FieldName, 
			     object Value,
			     StringEncoding Encoding) {
	    m_FieldName = FieldName;
	    m_Value = Value;
	    m_Encoding = Encoding;	    
	}

	public MetadataField(string FieldName,
			     object Value)
	{
	    m_FieldName = FieldName;
	    m_Value = Value;
	    m_Encoding = StringEncoding.NONE;
	}

	/// <summary>
	/// Leaves FieldName and Value null; only Encoding gets a default.
	/// </summary>
	public MetadataField()
	{
	    m_Encoding = StringEncoding.NONE;
	}

	public StringEncoding Encoding
	{
	    get {
		return m_Encoding;
	    }

	    set {
		m_Encoding = value;
	    }
	}

	public object Value
	{
	    get {
		return m_Value;
	    }
	    set {
		m_Value = value;
	    }
	}

	public string FieldName
	{
	    get {
		return m_FieldName;
	    }
	    set {
		m_FieldName = value;
	    }
	}

	
    }


    public partial class MetadataParserHandle : IDisposable
    {
	    protected unsafe IMetadataParser2* m_pointer;

	    public unsafe MetadataParserHandle(IMetadataParser2* real_ptr)
	    {
		    this.m_pointer = real_ptr;
		    this.Init();
	    }

	    public unsafe IMetadataParser2* Get() {
		return m_pointer;
	    }

	    /// <summary>
	    /// Both values of disposing lead to the same __FinalRelease call.
	    /// </summary>
	    [HandleProcessCorruptedStateExceptions()]
	    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	    {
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
		    // Tells the GC not to finalize this object, since release has already run.
		    GC.SuppressFinalize(this);
	    }
	}

    public class MetadataParserWrapper
    {
	bool                        m_bIsInitialized;

	IntPtr                      m_hMetadataParserDll;
	
	MetadataParserHandle        m_pMetadataParser;
    }
}
