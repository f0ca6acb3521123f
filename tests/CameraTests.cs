/*
 * Drives the Canon live-view wrapper against EDSDK.StandIn, a shared static camera whose
 * properties, handlers, Commands list and capacity the tests read back after each call. Each test
 * resets that state and connects through CameraInitializer. It then wraps the resulting CanonRef
 * in a CanonLiveViewCamera and disposes the ref at the end. Live view must be on before frames,
 * zoom moves or white balance by point are accepted. Coordinates pass between 0..1 fractions of
 * the view and the 6000 by 4000 full resolution.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Camera.Canon;
using EDSDKLib;
using ImageProcessingLib.Image;
using Xunit;

// The camera stand-in is one static camera: every test that uses it belongs to this collection.
[CollectionDefinition("Camera", DisableParallelization = true)]
public class CameraCollection
{
}

/// <summary>
/// Joining the Camera collection keeps these tests from running at the same time while they share
/// EDSDK.StandIn.
/// </summary>
[Collection("Camera")]
public class CameraTests
{
    /// <summary>
    /// Resets EDSDK.StandIn first so properties and Commands left by earlier tests are gone; a
    /// failed connection fails the calling test at once, and the caller owns cameraRef and must
    /// dispose it.
    /// </summary>
    internal static CanonLiveViewCamera Connect(out CanonRef cameraRef)
    {
        EDSDK.StandIn.Reset();
        Assert.True(new CameraInitializer().ConnectToCamera(out cameraRef));
        return new CanonLiveViewCamera { Camera = cameraRef };
    }

    /// <summary>
    /// Sets a 5x zoom, then places the zoom rectangle's top-left corner at x, y in full-resolution
    /// pixels; 8 is the byte size of the two ints in EdsPoint.
    /// </summary>
    internal static void Zoom5At(IntPtr camera, int x, int y)
    {
        Assert.True(CanonCameraHelper.SetPropertyValue(camera, EDSDK.PropID.Evf_Zoom, LiveViewZoomRatio.x5));
        var point = new EDSDK.EdsPoint { x = x, y = y };
        Assert.Equal(EDSDK.EDS_ERR_OK, EDSDK.EdsSetPropertyData(camera, EDSDK.PropID.Evf_ZoomPosition, 0, 8, point));
    }

    private static object Property(uint id) => EDSDK.StandIn.Properties[id];

    [Fact]
    public void ConnectHooksEventsOpensSessionAndSavesToPC()
    {
        EDSDK.StandIn.Reset();
        var changed = new List<uint>();
        var initializer = new CameraInitializer
        {
            StateEventHandler = (e, p, c) => 0,
            ObjectEventHandler = (e, r, c) => 0,
            PropertyEventHandler = (e, id, p, c) => { changed.Add(id); return 0; }
        };

        Assert.True(initializer.ConnectToCamera(out var cameraRef));
        using (cameraRef)
        {
            Assert.Same(initializer.StateEventHandler, EDSDK.StandIn.StateHandler);
            Assert.Same(initializer.ObjectEventHandler, EDSDK.StandIn.ObjectHandler);
            Assert.True(EDSDK.StandIn.SessionOpen);
            // ConnectToCamera writes these two properties, and the property handler sees them in
            // this order.
            Assert.Equal(0xC53u, Property(0x0100_0000));
            Assert.Equal(2u, Property(0x0B));
            Assert.Equal(new[] { 0x0100_0000u, 0x0Bu }, changed);
            // With the reset DeviceSubType, connecting also reports this capacity.
            Assert.Equal(Int32.MaxValue, EDSDK.StandIn.Capacity.Value.NumberOfFreeClusters);
            Assert.Equal(0x1000, EDSDK.StandIn.Capacity.Value.BytesPerSector);
        }
    }

    [Fact]
    public void ConnectBranchesAndReleaseOnce()
    {
        EDSDK.StandIn.Reset();
        // A DeviceSubType of 0 takes the branch that reports no capacity.
        EDSDK.StandIn.DeviceSubType = 0;
        Assert.True(new CameraInitializer().ConnectToCamera(out var cameraRef));
        Assert.Null(EDSDK.StandIn.Capacity);

        // The raw handle is copied so a release can be retried after Dispose has zeroed Ref; the
        // failing EdsRelease shows Dispose already released it, and the second Dispose must not
        // throw.
        IntPtr handle = cameraRef;
        cameraRef.Dispose();
        Assert.Equal(IntPtr.Zero, cameraRef.Ref);
        Assert.NotEqual(EDSDK.EDS_ERR_OK, EDSDK.EdsRelease(handle));
        cameraRef.Dispose();

        // With no camera attached, ConnectToCamera returns false and still hands back a ref whose
        // pointer is zero.
        EDSDK.StandIn.Attached = false;
        Assert.False(new CameraInitializer().ConnectToCamera(out var none));
        Assert.Equal(IntPtr.Zero, none.Ref);
    }

    [Fact]
    public void LiveViewOnAndOff()
    {
        var camera = Connect(out var cameraRef);
        using (cameraRef)
        {
            var frames = new List<byte[]>();
            camera.ImageRecieved += (image, type) => frames.Add(image);

            Assert.True(camera.LiveView(true));
            Assert.True(camera.IsLiveViewActive);
            Assert.Equal((uint)EDSDK.EvfOutputDevice.PC, Property(EDSDK.PropID.Evf_OutputDevice));
            Assert.Equal(new Size(6000, 4000), camera.FullLVResolution);

            Assert.True(camera.LiveView(false));
            Assert.False(camera.IsLiveViewActive);
            Assert.Equal(0u, Property(EDSDK.PropID.Evf_OutputDevice));
            // Turning live view off sends DoEvfAf with 0, and exactly one null image reaches
            // ImageRecieved.
            Assert.Equal(new KeyValuePair<uint, int>(EDSDK.CameraCommand.DoEvfAf, 0), EDSDK.StandIn.Commands[0]);
            Assert.Equal(new byte[][] { null }, frames);
        }
        // A camera with no Camera ref cannot start live view.
        Assert.False(new CanonLiveViewCamera().LiveView(true));
    }

    [Fact]
    public void FramesCarryTheZoomRect()
    {
        var camera = Connect(out var cameraRef);
        using (cameraRef)
        {
            byte[] frame = null;
            camera.ImageRecieved += (image, type) => frame = image;
            Assert.True(camera.LiveView(true));
            Assert.True(camera.GetNextLiveViewFrame());
            // The first frame is 1200 by 800, and without zoom the rect covers the whole view.
            Assert.Equal(new Size(1200, 800), CanonLiveViewCamera.GetJpegDimensions(frame));
            Assert.Equal(new Rect(0, 0, 1, 1), camera.LiveViewZoomRect);

            Zoom5At(camera.Camera, 1500, 600);
            Assert.True(camera.GetNextLiveViewFrame());
            // 1500 / 6000 = 0.25 and 600 / 4000 = 0.15 give the corner, and a 5x zoom spans 1/5 =
            // 0.2 of each side.
            Assert.Equal(new Rect(0.25, 0.15, 0.2, 0.2), camera.LiveViewZoomRect);

            // Rotating 180 mirrors the corner: 1 - 0.25 - 0.2 = 0.55 and 1 - 0.15 - 0.2 = 0.65,
            // while FullLVResolution stays 6000 by 4000.
            camera.RotateImage180 = true;
            Assert.True(camera.GetNextLiveViewFrame());
            Assert.Equal(new Rect(0.55, 0.65, 0.2, 0.2), camera.LiveViewZoomRect);
            Assert.Equal(new Size(6000, 4000), camera.FullLVResolution);
        }
    }

    [Fact]
    public void JpegDimensions()
    {
        // A header without the JPEG start marker, and a start marker with nothing after it, both
        // give 0 by 0.
        Assert.Equal(new Size(0, 0), CanonLiveViewCamera.GetJpegDimensions(new byte[] { 0x89, 0x50, 0x4E, 0x47 }));
        Assert.Equal(new Size(0, 0), CanonLiveViewCamera.GetJpegDimensions(new byte[] { 0xFF, 0xD8, 0x00 }));
    }

    [Fact]
    public void ZoomRectMovesToPointInsideTheView()
    {
        var camera = Connect(out var cameraRef);
        using (cameraRef)
        {
            // The move is refused before live view is on; the zoom set next puts the rectangle at
            // 0, 0.
            Assert.False(camera.MoveLiveViewZoomRectToPoint(new Point(0.5, 0.5)));
            Zoom5At(camera.Camera, 0, 0);
            Assert.True(camera.LiveView(true));

            // At 5x the rectangle is 1200 by 800. Centring it on 0.30025 * 6000 = 1801.5 gives
            // 1201.5, asserted as 1202. Centring on 0.95 * 4000 = 3800 gives 3400, which runs past
            // the bottom edge, and the asserted y matches 4000 - 800 = 3200.
            Assert.True(camera.MoveLiveViewZoomRectToPoint(new Point(0.30025, 0.95)));
            var position = (EDSDK.EdsPoint)Property(EDSDK.PropID.Evf_ZoomPosition);
            Assert.Equal(1202, position.x);
            Assert.Equal(3200, position.y);
        }
    }

    [Fact]
    public void AutofocusEndsWhenCameraReportsFocus()
    {
        var camera = Connect(out var cameraRef);
        using (cameraRef)
        {
            int ends = 0;
            camera.OnAutoFocusEnd += (sender, e) => ends++;
            camera.ImageRecieved += (image, type) => { };
            Assert.True(camera.LiveView(true));

            // Autofocus sets Evf_AFMode to 1 and sends DoEvfAf 1, but OnAutoFocusEnd is not raised
            // until a frame arrives.
            camera.Autofocus(new Point(0.5, 0.5));
            Assert.Equal(1u, Property(EDSDK.PropID.Evf_AFMode));
            Assert.Equal(new KeyValuePair<uint, int>(EDSDK.CameraCommand.DoEvfAf, 1), EDSDK.StandIn.Commands[0]);
            Assert.Equal(0, ends);

            // This frame raises OnAutoFocusEnd once and sends DoEvfAf 0; the later frame raises
            // nothing more.
            Assert.True(camera.GetNextLiveViewFrame());
            Assert.Equal(1, ends);
            Assert.Equal(new KeyValuePair<uint, int>(EDSDK.CameraCommand.DoEvfAf, 0), EDSDK.StandIn.Commands[1]);
            Assert.True(camera.GetNextLiveViewFrame());
            Assert.Equal(1, ends);
        }
    }

    [Fact]
    public void WhiteBalanceByPoint()
    {
        var camera = Connect(out var cameraRef);
        using (cameraRef)
        {
            // White balance by point is refused before live view is on.
            Assert.False(camera.DoWBByPoint(new Point(0.5, 0.5)));
            Assert.True(camera.LiveView(true));

            Assert.True(camera.DoWBByPoint(new Point(0.5, 0.25)));
            Zoom5At(camera.Camera, 1000, 600);
            // The frame pulled after setting LiveViewZoom updates LiveViewZoomRect, and the next
            // clicks are mapped through it.
            camera.LiveViewZoom = LiveViewZoom.Zoom5;
            camera.GetNextLiveViewFrame();
            Assert.True(camera.DoWBByPoint(new Point(0.5, 0.5)));
            camera.RotateImage180 = true;
            Assert.True(camera.DoWBByPoint(new Point(0.25, 0.75)));

            var wb = EDSDK.CameraCommand.DoClickWBEvf;
            // Each command packs x in the high 16 bits and y in the low 16, in full-resolution
            // pixels. Unzoomed, 0.5, 0.25 gives 3000, 1000. Zoomed at 1000, 600 with a 1200 by 800
            // rect, 0.5, 0.5 gives 1600, 1000. Rotated, 0.25, 0.75 flips to 0.75, 0.25, giving
            // 1000 + 900 = 1900 and 600 + 200 = 800.
            Assert.Equal(new[] {
                new KeyValuePair<uint, int>(wb, 3000 << 16 | 1000),
                new KeyValuePair<uint, int>(wb, 1600 << 16 | 1000),
                new KeyValuePair<uint, int>(wb, 1900 << 16 | 800)
            }, EDSDK.StandIn.Commands);
        }
    }
}
