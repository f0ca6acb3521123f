// The native COM interfaces of the metadata parser and movie exporter libraries, which are not in
// this tree. Each is the unmanaged layout of a COM interface: a pointer to its method table, whose
// first three slots are IUnknown's QueryInterface, AddRef and Release.
namespace MetadataParser
{
    public unsafe struct IMetadataParser2
    {
	public void** lpVtbl;
    }
}

namespace movieexporter
{
    public unsafe struct IMovieExporter5
    {
	public void** lpVtbl;
    }
}
