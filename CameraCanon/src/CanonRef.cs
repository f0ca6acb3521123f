/*
 * Owns one EDSDK reference and releases it through Dispose or the finalizer.
 */
using System;

using EDSDKLib;

namespace Camera.Canon
{
    class CanonRef : IDisposable
    {
        public IntPtr Ref { get; private set; }

        public CanonRef()
        {
            Ref = IntPtr.Zero;
        }

        public CanonRef(IntPtr ptr)
        {
            Ref = ptr;
        }

        public static implicit operator IntPtr(CanonRef r)
        {
            return r.Ref;
        }

        public void Dispose()
        {
            if (Ref != IntPtr.Zero) { EDSDK.EdsRelease(Ref);}
            // Zeroing the handle means a second Dispose, or the finalizer, releases nothing more.
            Ref = IntPtr.Zero;
        }

        ~CanonRef()
        {
            Dispose();
        }
    }
}
