using System;

using EDSDKLib;

namespace Camera.Canon
{
    /// <summary>
    /// Reads or writes one uint property of an EDSDK reference; true on EDS_ERR_OK.
    /// </summary>
    internal static class CanonCameraHelper
    {
        public static bool GetPropertyValue(IntPtr objectRef, uint propertyId, out uint value)
        {
            return EDSDK.EdsGetPropertyData(objectRef, propertyId, 0, out value) == EDSDK.EDS_ERR_OK;
        }

        public static bool SetPropertyValue(IntPtr objectRef, uint propertyId, uint value)
        {
            return EDSDK.EdsSetPropertyData(objectRef, propertyId, 0, sizeof(uint), value) == EDSDK.EDS_ERR_OK;
        }
    }

    /// <summary>
    /// Magnification the live view is shown at.
    /// </summary>
    internal enum LiveViewZoom
    {
        Zoom1,
        Zoom5
    }

    /// <summary>
    /// Evf_Zoom values.
    /// </summary>
    internal static class LiveViewZoomRatio
    {
        public const uint x5 = 5;
    }
}
