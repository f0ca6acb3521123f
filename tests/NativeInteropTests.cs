/*
 * Checks that MetadataParserHandle and MovieExporterHandle take one reference on a native pointer
 * and give it back once, whether by Dispose, a repeated Dispose or the finalizer; CountingObject
 * counts the AddRef and Release calls made on it.
 */
using System;
using System.Runtime.CompilerServices;
using MetadataParser;
using movieexporter;
using NativeInterop;
using NativeInteropExample;
using Xunit;

public unsafe class NativeInteropTests
{
    [Fact]
    public void HandleTakesOneReferenceAndReleasesItOnce()
    {
        using (var native = new CountingObject())
        {
            var handle = new MetadataParserHandle((IMetadataParser2*)native.Pointer);
            Assert.Equal(1, native.AddRefs);
            handle.Dispose();
            handle.Dispose();
            Assert.Equal(1, native.Releases);
            Assert.True(handle.Get() == null);
        }
    }

    /// <summary>
    /// Kept out of line so no local in the test keeps the handle reachable when the collector runs.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Abandon(CountingObject native)
    {
        new MovieExporterHandle((IMovieExporter5*)native.Pointer);
    }

    [Fact]
    public void FinalizerReleasesAnUndisposedHandle()
    {
        using (var native = new CountingObject())
        {
            Abandon(native);
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Assert.Equal(1, native.AddRefs);
            Assert.Equal(1, native.Releases);
        }
    }

    [Fact]
    public void NullPointerTakesAndReleasesNothing()
    {
        // A null pointer is accepted, Dispose on it completes and Get stays null.
        var handle = new MovieExporterHandle(null);
        handle.Dispose();
        Assert.True(handle.Get() == null);
    }
}
