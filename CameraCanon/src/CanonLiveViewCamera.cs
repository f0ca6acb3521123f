/*
 * Drives Canon live view through EDSDK: it switches the camera's live-view output to the PC,
 * downloads each frame as a JPEG together with the zoom rectangle and coordinate-system size the
 * camera reports, and passes frames to subscribers through events. A higher-resolution shot takes
 * two steps. PrepareLVShot forces 5x zoom and lays out a grid of zoom positions. MakeLiveViewShot
 * then steps the zoom rectangle across that grid, emits one JPEG part per position, and reports
 * the crop rectangle used to assemble the parts. Nearly every method relies on
 * GetLiveViewJpegImage having refreshed the shared zoom fields; it clears them to null first and
 * fills them only on success. Most calls return false while Camera is IntPtr.Zero.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Waf.Foundation;
using System.Windows;
using System.Windows.Threading;
using System.Diagnostics;
using System.Runtime.InteropServices;

using ImageProcessingLib.Image;

using EDSDKLib;

namespace Camera.Canon
{
    /// <summary>
    /// All work runs on the caller's thread, with Thread.Sleep between retries; Model is used here
    /// only to raise the IsLiveViewActive change.
    /// </summary>
    internal class CanonLiveViewCamera : Model
    {
        /// <summary>
        /// Raw EDSDK property ID; PrepareLVShot writes 0 to it before changing the zoom and 1
        /// after.
        /// </summary>
        private const uint EXPOSURE_SIMULATION_PROPERTY = 0x01000513;

        /// <summary>
        /// Tile grid, in zoom-rectangle units, used for preview shots or when no crop is set;
        /// PrepareLVShot centres this 3x3 block in the coordinate system.
        /// </summary>
        private const int PREVIEW_LV_WIDTH = 3;
        private const int PREVIEW_LV_HEIGHT = 3;

        /// <summary>
        /// Both are in the camera's coordinate system and both are reset to null at the start of
        /// every download, then set again only when it succeeds, so HasValue means the last
        /// download worked.
        /// </summary>
        private Size? _liveViewVirtualSize;
        private Rect? _liveViewZoomRectPos;
        /// <summary>
        /// Pixel size read from the last JPEG header, which can differ from the coordinate-system
        /// size.
        /// </summary>
        private Size _liveViewSize;
        private bool _isLiveViewActive;
        /// <summary>
        /// Zoom positions built by PrepareLVShot and walked by MakeLiveViewShot; the first entry in
        /// walking order is the position the camera is already at.
        /// </summary>
        private List<AreaInfo> _areasToCapture;

        /// <summary>
        /// A new array is allocated for every frame, and _lastCapturedImage refers to the same
        /// array.
        /// </summary>
        private byte[] _jpegImageBuffer;
        private byte[] _lastCapturedImage;
        private int _fullResolutionX;
        private int _fullResolutionY;
        private int _cropXOffset;
        private int _cropYOffset;
        /// <summary>
        /// Top-left zoom position of the grid, in camera coordinates, chosen in PrepareLVShot.
        /// </summary>
        private int _startX;
        private int _startY;
        /// <summary>
        /// Grid size counted in tiles, not pixels.
        /// </summary>
        private int _lvWidth;
        private int _lvHeight;
        private bool _isCropEnabled;
        /// <summary>
        /// Direction in which the grid is walked on the next advanced shot.
        /// </summary>
        private bool _isForwardLVRect;
        /// <summary>
        /// Offset of the crop corner inside the first tile, left over after CalcRect snapped the
        /// start position.
        /// </summary>
        private Point _delta;

        public IntPtr Camera { get; set; }
        public event EventHandler OnAutoFocusEnd;

        public event OnPartialImageStarted OnPartialImageStarted;        
        public event OnImagePartReceived OnImagePartReceived;
        public event OnPartialImageReady OnPartialImageReady;
        public event OnExposureSwitchCandidate OnExposureSwitchCandidate;

        /// <summary>
        /// Raises the change notification only when the value actually changes.
        /// </summary>
        public bool IsLiveViewActive
        {
            get { return _isLiveViewActive; }
            set
            {
                if (_isLiveViewActive != value)
                {
                    _isLiveViewActive = value;
                    RaisePropertyChanged("IsLiveViewActive");
                }
            }
        }
        public LiveViewZoom LiveViewZoom { get; set; }
        /// <summary>
        /// Zoom rectangle as fractions (0..1) of the coordinate system, mirrored when
        /// RotateImage180 is set; refreshed by every successful download.
        /// </summary>
        public Rect LiveViewZoomRect { get; private set; }
        public Size FullLVResolution { get; private set; }
        public bool RotateImage180 { get; set; }

        // rect based on full resolution LV
        public Int32Rect CropRect
        {
            get { return _cropRect; }
            set
            {
                _cropRect = value;
                // A negative X or Y turns cropping off, for example X = -1, while the width and
                // height stay stored.
                if (_cropRect.X < 0 || _cropRect.Y < 0)
                {
                    // disable crop 
                    _isCropEnabled = false;
                }
                else
                {
                    _isCropEnabled = true;
                }
                // Setting CropRect always turns stereo off, so RightCropRect has an effect only
                // when it is set after CropRect.
                _isStereoCropEnabled = false;                              
            }
        }
        
        private Int32Rect _cropRect;
        private bool _isStereoCropEnabled;

        public Int32Rect RightCropRect
        {
            get { return _rightCropRect; }
            set
            {                
                _rightCropRect = value;
                // Stereo cropping stays on until CropRect is assigned again.
                _isStereoCropEnabled = true;
            }
        }

        private Int32Rect _rightCropRect;

        public CanonLiveViewCamera()
        {
            IsAdvancedModeSupported = false;
            _isCropEnabled = false;
        }

        public event OnImageRecieved ImageRecieved;

        /// <summary>
        /// Starts or stops live view by editing the Evf_OutputDevice mask. It returns false only
        /// when Camera is unset or an SDK call fails. With bStart and bPrepareImage set, it also
        /// tries to fetch a first frame so that the zoom fields get filled.
        /// </summary>
        public bool LiveView(bool bStart, bool bPrepareImage = true)
        {
            if (Camera == IntPtr.Zero)
                return false;

            // Already in the requested state: no SDK call is made and the call counts as success.
            if (IsLiveViewActive == bStart)
                return true;

            UInt32 liveViewState;
            var err = EDSDK.EdsGetPropertyData(Camera, EDSDK.PropID.Evf_OutputDevice, 0, out liveViewState);
            if (err != 0)
                return false;

            if (!bStart)
            {
                // The live-view AF command is sent with 0 before output is switched off; its
                // result is not checked.
                EDSDK.EdsSendCommand(Camera, EDSDK.CameraCommand.DoEvfAf, 0);
            }

            //ru: взять из evf_OutputDevice данные для устройства

            if (bStart)
            {
                // Starting replaces the whole output mask with PC alone, while stopping clears
                // only the PC bit and keeps any other outputs read from the camera.
                liveViewState = (uint)EDSDK.EvfOutputDevice.PC;
            }
            else
            {
                liveViewState = liveViewState & ~((uint)EDSDK.EvfOutputDevice.PC);
            }

            // The size 4 matches the UInt32 value being written.
            err = EDSDK.EdsSetPropertyData(Camera, EDSDK.PropID.Evf_OutputDevice, 0, 4, liveViewState);
            if (err != 0)
                return false;

            IsLiveViewActive = bStart;
            if (!bStart)
            {
                // clear image to stop snapshot thread IF it's already finished
                if (ImageRecieved != null)
                    ImageRecieved(null, ImageType.LiveViewImage);

                return true;
            }

            if (!bPrepareImage)
                return true;

            // Makes up to 99 attempts, 50 ms apart, because the pre-decrement stops the loop at 0.
            // True is returned even if every attempt fails, so callers have to check the zoom
            // fields themselves.
            int attemptCounter = 100;
            while (--attemptCounter > 0)
            {
                if (GetLiveViewJpegImage(false))
                    break;

                Thread.Sleep(50);
            }

            return true;
        }

        /// <summary>
        /// Returns (0,0) when the bytes do not start with a JPEG SOI marker or contain no baseline
        /// frame header.
        /// </summary>
        public static Size GetJpegDimensions(byte[] bytes)
        {
            using(var f = new MemoryStream(bytes))
            {
                return GetJpegDimensions(f);
            }
        }

        /// <summary>
        /// The high byte arrives first and is stored at index 1, so BitConverter reads a big-endian
        /// value correctly on a little-endian host.
        /// </summary>
        private static Int16 ReadBigEndianInt16(Stream fs)
        {
            byte[] bytes = new byte[2];
            for (int i = 0; i < 2; i++)
            {
                int x = fs.ReadByte();
                bytes[1 - i] = (byte)x;
            }
            return BitConverter.ToInt16(bytes, 0);
        }

        public static Size GetJpegDimensions(Stream fs)
        {
            // Every JPEG begins with the SOI marker FF D8; anything else gives (0,0).
            if (fs.ReadByte() != 0xff || fs.ReadByte() != 0xd8)
            {
                return new Size(0, 0);
            }

            // Each segment starts with 0xFF followed by a marker byte and a two-byte length.
            while (fs.ReadByte() == 0xff)
            {
                int marker = fs.ReadByte();
                // The length includes its own two bytes, which is why the skip below subtracts 2;
                // for example, a length of 16 skips 14 more bytes.
                short chunkLength = ReadBigEndianInt16(fs);

                // Only the baseline SOF0 marker 0xC0 is matched. Its payload is one precision
                // byte, then the height, then the width, so the height is read before the width.
                if (marker == 0xc0)
                {
                    fs.ReadByte();

                    int height = ReadBigEndianInt16(fs);
                    int width = ReadBigEndianInt16(fs);
                    return new Size(width, height);
                }

                fs.Position += chunkLength - 2;
            }

            // Also reached when the byte where the next marker should begin is not 0xFF.
            return new Size(0, 0);
        }

        /// <summary>
        /// Downloads one live-view frame into _jpegImageBuffer and refreshes the zoom rectangle,
        /// the coordinate-system size, LiveViewZoomRect and _liveViewSize. With in_bZoomRequired it
        /// fails unless the frame was taken at 5x zoom. Every step that fails returns false and
        /// leaves the zoom fields null. As a side effect it stops autofocus once any focus point
        /// reports focus.
        /// </summary>
        private bool GetLiveViewJpegImage(bool in_bZoomRequired)
        {
            EDSDK.EdsFocusInfo focusInfo = new EDSDK.EdsFocusInfo();
            EDSDK.EdsRect liveViewZoomRect = new EDSDK.EdsRect();
            EDSDK.EdsSize liveViewVirtualSize = new EDSDK.EdsSize();

            _liveViewVirtualSize = null;
            _liveViewZoomRectPos = null;

            if (Camera == IntPtr.Zero)
                return false;

            UInt32 err;
            IntPtr streamRef;
            err = EDSDK.EdsCreateMemoryStream(0, out streamRef);

            // Each reference is wrapped before its error is checked, so an early return still
            // releases whatever was created.
            using (CanonRef stream = new CanonRef(streamRef))
            {                
                if (err != EDSDK.EDS_ERR_OK)
                    return false;

                IntPtr evfImageRef;
                err = EDSDK.EdsCreateEvfImageRef(stream.Ref, out evfImageRef);
                using (CanonRef evfImage = new CanonRef(evfImageRef))
                {
                    if (err != EDSDK.EDS_ERR_OK)
                        return false;

                    Trace.TraceInformation("Evf download started ");
                    err = EDSDK.EdsDownloadEvfImage(Camera, evfImage.Ref);
                    int cnt = 0;
                    // Some cameras (100D for example) respond with EDS_ERR_OBJECT_NOTREADY.
                    // just in that case we're trying to resend request after some time
                    const uint EDS_ERR_OBJECT_NOTREADY = 41218; // 0x0000A102
                    // Up to 10 further download attempts with 10 ms pauses; any other error ends
                    // the retries at once.
                    while (err == EDS_ERR_OBJECT_NOTREADY && cnt++ < 10)
                    {
                        err = EDSDK.EdsDownloadEvfImage(Camera, evfImage.Ref);
                        Thread.Sleep(10);
                    }

                    if (err != EDSDK.EDS_ERR_OK)
                    {
                        Trace.TraceError("Camer Download evf image failed err=" + err);
                        return false;
                    }

                    UInt64 length;
                    err = EDSDK.EdsGetLength(stream.Ref, out length);
                    if (err != EDSDK.EDS_ERR_OK)
                        return false;

                    Trace.TraceInformation("Autofocus check started");
              
                    //check if autofocus was obtained
                    if ((err = EDSDK.EdsGetPropertyData(Camera, EDSDK.PropID.FocusInfo, 0, ref focusInfo)) == EDSDK.EDS_ERR_OK)
                    {
                        // Checks the low four bits of justFocus for each point. Every point that
                        // has any of them set sends the stop command and raises OnAutoFocusEnd, so
                        // one frame can raise the event several times.
                        for (uint focusPoint = 0; focusPoint < focusInfo.pointNumber; focusPoint++)
                        {
                            if ((focusInfo.focusPoint[focusPoint].justFocus & 15) != 0)
                            {
                                // stop autofocus
                                EDSDK.EdsSendCommand(Camera, EDSDK.CameraCommand.DoEvfAf, 0);

                                if (OnAutoFocusEnd != null)
                                    OnAutoFocusEnd(this, null);
                            }
                        }
                    }

                    Trace.TraceInformation("LV properties collection started");

                    // Used by the shot methods, which poll until the camera has really switched to
                    // 5x; frames at any other zoom count as failures.
                    if (in_bZoomRequired)
                    {
                        uint zoom;
                        if (!CanonCameraHelper.GetPropertyValue(evfImage.Ref, EDSDK.PropID.Evf_Zoom, out zoom))
                            return false;

                        if (zoom != LiveViewZoomRatio.x5)
                            return false;
                    }

                    if ((err = EDSDK.EdsGetPropertyData(evfImage.Ref, EDSDK.PropID.Evf_ZoomRect, 0, ref liveViewZoomRect)) != EDSDK.EDS_ERR_OK)
                        return false;

                    if ((err = EDSDK.EdsGetPropertyData(evfImage.Ref, EDSDK.PropID.Evf_CoordinateSystem, 0, ref liveViewVirtualSize)) != EDSDK.EDS_ERR_OK)
                        return false;

                    // A zero coordinate system would cause division by zero in the normalisation,
                    // so the frame is rejected.
                    if (liveViewVirtualSize.width != 0 && liveViewVirtualSize.height != 0)
                    {
                        _liveViewZoomRectPos = new Rect(liveViewZoomRect.x, liveViewZoomRect.y, liveViewZoomRect.width, liveViewZoomRect.height);
                    }
                    else
                        return false;

                    _liveViewVirtualSize = new Size
                        {
                            Width = liveViewVirtualSize.width,
                            Height = liveViewVirtualSize.height
                        };

                    // Must run after both zoom fields are set, because it dereferences their
                    // values.
                    UpdateZoomRect();

                    Trace.TraceInformation("LV image marshaling started");
                    IntPtr ptr;
                    if ((err = EDSDK.EdsGetPointer(stream.Ref, out ptr)) != EDSDK.EDS_ERR_OK)
                        return false;

                    // Copies the SDK stream's bytes into a managed array; length comes from
                    // EdsGetLength above.
                    _jpegImageBuffer = new byte[length];
                    Marshal.Copy(ptr, _jpegImageBuffer, 0, (int)length);
                    _lastCapturedImage = _jpegImageBuffer;

                    Trace.TraceInformation("Get jpeg dimensions started");
                    _liveViewSize = GetJpegDimensions(_jpegImageBuffer);
                }
            }

            return true;
        }

        /// <summary>
        /// Fetches one frame and pushes it to ImageRecieved. A null image means live view is off,
        /// which lets the receiver stop. Returns false when the download fails or nobody is
        /// subscribed, even if a frame was downloaded.
        /// </summary>
        public bool GetNextLiveViewFrame()
        {
            if (!IsLiveViewActive) // to stop snapshot thread IF it's already finished
            {
                if (ImageRecieved != null)
                    ImageRecieved(null, ImageType.LiveViewImage);
                return true;
            }

            if (!GetLiveViewJpegImage(false))
                return false;

            if (ImageRecieved == null)
                return false;

            // Checked again after the download, so a stop that happened in between still delivers
            // null instead of a frame.
            if (IsLiveViewActive)
                ImageRecieved(_jpegImageBuffer, ImageType.LiveViewImage);
            else
                ImageRecieved(null, ImageType.LiveViewImage);

            return true;
        }

        /// <summary>
        /// Converts the zoom rectangle from camera coordinates into fractions. For example, a
        /// 6000x4000 system with the rectangle at (1200,800) and size 1200x800 gives (0.2, 0.2,
        /// 0.2, 0.2).
        /// </summary>
        private void UpdateZoomRect()
        {
            if (_liveViewVirtualSize.Value.Width == 0.0f || _liveViewVirtualSize.Value.Height == 0.0f)
                return;

            FullLVResolution = new Size(_liveViewVirtualSize.Value.Width, _liveViewVirtualSize.Value.Height);
            LiveViewZoomRect = new Rect(
                _liveViewZoomRectPos.Value.Left / _liveViewVirtualSize.Value.Width,
                _liveViewZoomRectPos.Value.Top / _liveViewVirtualSize.Value.Height,
                _liveViewZoomRectPos.Value.Width / _liveViewVirtualSize.Value.Width,
                _liveViewZoomRectPos.Value.Height / _liveViewVirtualSize.Value.Height);

            if (RotateImage180)
            {
                // Mirrors the far corner. With the values above, 1 - (1200+1200)/6000 = 0.6 and 1
                // - (800+800)/4000 = 0.6, giving (0.6, 0.6, 0.2, 0.2).
                LiveViewZoomRect = new Rect(1.0 - (_liveViewZoomRectPos.Value.Left + _liveViewZoomRectPos.Value.Width) / _liveViewVirtualSize.Value.Width,
                                        1.0 - (_liveViewZoomRectPos.Value.Top + _liveViewZoomRectPos.Value.Height) / _liveViewVirtualSize.Value.Height,
                                        _liveViewZoomRectPos.Value.Width / _liveViewVirtualSize.Value.Width,
                                        _liveViewZoomRectPos.Value.Height / _liveViewVirtualSize.Value.Height);

            }
        }

        /// <summary>
        /// Moves the zoom rectangle so it is centred on p, given in fractions of the displayed
        /// image. The centre is clamped so the rectangle stays inside the frame. Needs a previous
        /// successful download for the sizes.
        /// </summary>
        public bool MoveLiveViewZoomRectToPoint(Point p)
        {
            if (Camera == IntPtr.Zero || !_liveViewVirtualSize.HasValue || !_liveViewZoomRectPos.HasValue)
                return false;

            if (RotateImage180)
            {
                // The displayed image is rotated, so the point is mirrored back into camera
                // orientation.
                p = new Point(1.0 - p.X, 1.0 - p.Y);
            }

            EDSDK.EdsPoint point;

            // Half the rectangle size as a fraction; for a 1200-wide rectangle in a 6000-wide
            // system this is 0.1, so p.X is kept within 0.1..0.9.
            double xPercent = (_liveViewZoomRectPos.Value.Width / 2.0) / _liveViewVirtualSize.Value.Width;
            double yPercent = (_liveViewZoomRectPos.Value.Height / 2.0) / _liveViewVirtualSize.Value.Height;

            if ((p.X - xPercent) < 0.0f)
                p.X = xPercent;

            if ((p.Y - yPercent) < 0.0f)
                p.Y = yPercent;

            if ((p.X + xPercent) > 1.0f)
                p.X = 1.0f - xPercent;

            if ((p.Y + yPercent) > 1.0f)
                p.Y = 1.0f - yPercent;

            // Converts the centre to a top-left corner. For example, p.X = 0.5 gives 3000 - 600 =
            // 2400, and p.X = 0.05 is first clamped to 0.1, giving 600 - 600 = 0.
            point.x = (int)((p.X * _liveViewVirtualSize.Value.Width) - _liveViewZoomRectPos.Value.Width / 2.0);
            point.y = (int)((p.Y * _liveViewVirtualSize.Value.Height) - _liveViewZoomRectPos.Value.Height / 2.0);

            // Odd coordinates are rounded up to even, for example 2401 becomes 2402.
            if (point.x % 2 == 1)
                point.x += 1;
            if (point.y % 2 == 1)
                point.y += 1;
           
            if (EDSDK.EdsSetPropertyData(Camera, EDSDK.PropID.Evf_ZoomPosition, 0,
                Marshal.SizeOf(typeof(EDSDK.EdsPoint)), point) != EDSDK.EDS_ERR_OK)
                return false;

            return true;
        }

        /// <summary>
        /// At Zoom1 the point is applied by moving the zoom rectangle first, and autofocus is
        /// abandoned if that fails. Then the AF mode is set to 1 and AF is started with DoEvfAf 1.
        /// GetLiveViewJpegImage stops it again once focus is reported.
        /// </summary>
        public void Autofocus(Point p)
        {
            if (LiveViewZoom == LiveViewZoom.Zoom1)
            {
                if (!MoveLiveViewZoomRectToPoint(p))
                    return;
            }

            if (!CanonCameraHelper.SetPropertyValue(Camera, EDSDK.PropID.Evf_AFMode, 1u))
                return;
            EDSDK.EdsSendCommand(Camera, EDSDK.CameraCommand.DoEvfAf, 1);
        }

        /// <summary>
        /// Triggers white balance at a point given in fractions. At Zoom1 the fractions refer to
        /// the whole coordinate system; at other zoom levels they refer to the current zoom
        /// rectangle. Returns false when no frame has been read yet or the command fails.
        /// </summary>
        public bool DoWBByPoint(Point in_WBPoint)
        {
            EDSDK.EdsPoint WBPoint;
            WBPoint.x = (int)in_WBPoint.X;
            WBPoint.y = (int)in_WBPoint.Y;

            // The values assigned above are always overwritten in one of the branches below; this
            // check only needs the coordinate-system size.
            if (!_liveViewVirtualSize.HasValue)
                return false;

            if (RotateImage180)
            {
                in_WBPoint.Y = 1.0f - in_WBPoint.Y;
                in_WBPoint.X = 1.0f - in_WBPoint.X;
            }

            if (LiveViewZoom == LiveViewZoom.Zoom1)
            {
                WBPoint.x = (int)(in_WBPoint.X * (_liveViewVirtualSize.Value.Width));
                WBPoint.y = (int)(in_WBPoint.Y * (_liveViewVirtualSize.Value.Height));            
            }
            else
            {
                if (!_liveViewZoomRectPos.HasValue)
                    return false;

                // For example, the fraction 0.5 in a rectangle at x = 2400 with width 1200 becomes
                // 2400 + 600 = 3000.
                WBPoint.x = (int)(in_WBPoint.X * _liveViewZoomRectPos.Value.Width + _liveViewZoomRectPos.Value.Left);
                WBPoint.y = (int)(in_WBPoint.Y * _liveViewZoomRectPos.Value.Height + _liveViewZoomRectPos.Value.Top);
            }

            // x goes in the high 16 bits and y in the low 16 bits; for (3000, 2000) the value is
            // (3000 << 16) | 2000.
            int param = (WBPoint.x << 16) | (WBPoint.y);

            if (EDSDK.EdsSendCommand(Camera, EDSDK.CameraCommand.DoClickWBEvf, param) != EDSDK.EDS_ERR_OK)
                return false;

            return true;
        }

        public bool IsPreviewImage { get; set; }

        public bool IsAdvancedModeSupported { get; set; }        

        /// <summary>
        /// Sets the zoom position and polls 5x frames until the camera reports that position. It
        /// fails if the camera settles somewhere else or no match appears within the attempt limit.
        /// On success the shared buffer holds a frame taken at (x, y).
        /// </summary>
        private bool MoveAndCheckLVZoom(Int32 x, Int32 y)
        {
            EDSDK.EdsPoint zPoint;
            zPoint.x = x;
            zPoint.y = y;

            EDSDK.EdsPoint oldZPoint;


            // Remembers the current position so a frame that still shows the old position can be
            // told apart from one at a wrong new position.
            if (_liveViewZoomRectPos.HasValue)
            {
                oldZPoint.x = (int)_liveViewZoomRectPos.Value.X;
                oldZPoint.y = (int)_liveViewZoomRectPos.Value.Y;
            }
            else
                oldZPoint.x = oldZPoint.y = 0;

            if (EDSDK.EdsSetPropertyData(Camera, EDSDK.PropID.Evf_ZoomPosition, 0,
                Marshal.SizeOf(typeof(EDSDK.EdsPoint)), zPoint) != EDSDK.EDS_ERR_OK)
                return false;

            // The counter runs from 120 down to 0, allowing 121 polls; running out leaves it at
            // -1.
            int attemptCounter = 120;

            while (--attemptCounter >= 0)
            {
                // Failed downloads, including frames not yet at 5x, are retried after 20 ms
                // without consuming any position check.
                if (!GetLiveViewJpegImage(true) )
                {
                    Thread.Sleep(20);
                    continue;
                }

                if (_liveViewZoomRectPos.Value.X == zPoint.x &&
                    _liveViewZoomRectPos.Value.Y == zPoint.y)
                {
                    break;
                }

                // Both coordinates have moved away from the old position yet do not match the
                // target, so the camera ended up somewhere else and the move fails.
                if (_liveViewZoomRectPos.Value.X != oldZPoint.x &&
                    _liveViewZoomRectPos.Value.Y != oldZPoint.y)
                {
                    return false;
                }
            }
                    
            // True only after a break; an exhausted loop leaves -1.
            return attemptCounter >= 0;
        }

        /// <summary>
        /// First passes the current image to OnExposureSwitchCandidate with true, then keeps
        /// downloading 5x frames for up to one second until the handler returns true for a new
        /// frame. The loop has no pause. Always returns true, and the elapsed time is only traced.
        /// </summary>
        public bool WaitForExposureChange()
        {
            DateTime waitStart = DateTime.Now;
            if(OnExposureSwitchCandidate != null)
                OnExposureSwitchCandidate(_lastCapturedImage, true);

            while ((DateTime.Now - waitStart).TotalMilliseconds < 1000
                && !(GetLiveViewJpegImage(true) &&
                     OnExposureSwitchCandidate != null && OnExposureSwitchCandidate(_lastCapturedImage, false))) ;

            Trace.TraceInformation("Exposure change time: " + (DateTime.Now - waitStart).TotalMilliseconds);
            return true;
        }

        /// <summary>
        /// Downloads a 5x frame and emits the shot as parts through the partial-image events. In
        /// the simple case there is a single part; in advanced mode there is one part per grid
        /// tile, and each tile reached by MoveAndCheckLVZoom carries its offset in the composed
        /// image. It ends with the crop rectangle and the full-resolution frame position. Depends
        /// on PrepareLVShot for the grid, the start position and _delta.
        /// </summary>
        public bool MakeLiveViewShot()
        {
            // Wait until image is downloaded
            int attemptCounter = 10;
            while (--attemptCounter > 0)
            {
                if (GetLiveViewJpegImage(true))
                    break;

                Thread.Sleep(40);
            }

            // The counter reaches 0 only after all 9 attempts fail.
            if (attemptCounter == 0 || _jpegImageBuffer == null || _jpegImageBuffer.Length == 0)
                return false;

            if (!_liveViewVirtualSize.HasValue || !_liveViewZoomRectPos.HasValue)
                return false;

            // Full coordinate-system size reported alongside every part set.
            _fullResolutionX = (int)_liveViewVirtualSize.Value.Width;
            _fullResolutionY = (int)_liveViewVirtualSize.Value.Height;

            _cropXOffset = (int)_liveViewZoomRectPos.Value.X;
            _cropYOffset = (int)_liveViewZoomRectPos.Value.Y;

            EDSDK.EdsSize imageSize;
            imageSize.width = (int)_liveViewZoomRectPos.Value.Size.Width;
            imageSize.height = (int)_liveViewZoomRectPos.Value.Size.Height;

            // On this model a grid larger than 1x1 uses fixed tile dimensions instead of the
            // reported rectangle size.
            if (Is750 && _lvWidth + _lvHeight > 2)
            {
                imageSize.width = 1140;
                imageSize.height = 756;
                //ru: 750D: cчитать полный буфер дает только 1200x800 
                //    и по краям ничего. откуда берутся 1140 - пока не понятно (опытным путем?)
            }

            int totalWidth = imageSize.width;
            int totalHeight = imageSize.height;

            bool isAdvanced = false;
            EDSDK.EdsPoint zPoint;
            zPoint.x = _startX;
            zPoint.y = _startY;

            // Preview shots and uncropped shots always use the 3x3 grid, overriding whatever
            // PrepareLVShot computed.
            if (!_isCropEnabled || IsPreviewImage )
            {
                _lvWidth = PREVIEW_LV_WIDTH;
                _lvHeight = PREVIEW_LV_HEIGHT;
            }

            // In advanced mode the total covers the whole grid, for example 3 tiles of 1200 make
            // 3600.
            if (IsAdvancedModeSupported && _lvWidth + _lvHeight > 2)
            {
                totalWidth *= _lvWidth;
                totalHeight *= _lvHeight;

                isAdvanced = true;
            }

            #region cropping support

            {
                // The grid start replaces the zoom-rectangle position read above as the frame
                // offset.
                _cropXOffset = zPoint.x;
                _cropYOffset = zPoint.y;

                if (RotateImage180)
                {
                    // Mirrors the offset against the coordinate system; for a width of 6000, a
                    // start of 1200 and a total of 3600, it gives 6000 - (1200 + 3600) = 1200.
                    _cropXOffset = (int)_liveViewVirtualSize.Value.Width - (_cropXOffset + totalWidth);
                    _cropYOffset = (int)_liveViewVirtualSize.Value.Height - (_cropYOffset + totalHeight);
                }
            }
            #endregion

            // Single-part path: the downloaded frame is the whole result.
            if (!isAdvanced)
            {
                if (OnPartialImageStarted != null)
                    OnPartialImageStarted(1, 1);
                // Offsets of 0 and a size of -1 mark the part as the entire image.
                if (OnImagePartReceived != null)
                    OnImagePartReceived(_jpegImageBuffer, 0, 0,-1,-1);

                if (OnPartialImageReady != null)
                {
                    // A null local rectangle means no crop is to be applied.
                    if (!_isCropEnabled || !IsAdvancedModeSupported)
                    {
                        OnPartialImageReady(null, new Int32Rect(_cropXOffset, _cropYOffset, _fullResolutionX, _fullResolutionY));
                        return true;
                    }

                    int localCropLeft;
                    int localCropRight;
                    if (RotateImage180)
                    {
                        // Measures the crop from the far edge. For a 1200 width, _delta.X = 10 and
                        // a 500-wide crop, the right edge is 1200 - 1 - 10 = 1189 and the left
                        // edge is 690, so the offset moves by 690.
                        localCropRight = (_lvWidth + _lvHeight == 2 ? imageSize.width : PREVIEW_LV_WIDTH * imageSize.width) - 1 - (int)(_delta.X);
                        localCropLeft = localCropRight - (CropRect.Width - 1);

                        _cropXOffset += localCropLeft;
                    }
                    else
                    {
                        // Unrotated, the crop simply starts at the snap offset, for example
                        // columns 10..509 for a 500-wide crop.
                        localCropLeft = (int)(_delta.X);
                        localCropRight = (int)(_delta.X) + CropRect.Width - 1;
                    }
                    int localCropTop;
                    int localCropBottom;
                    if (RotateImage180)
                    {
                        localCropBottom = (_lvWidth + _lvHeight == 2 ? imageSize.height : PREVIEW_LV_HEIGHT * imageSize.height) - 1 - (int)(_delta.Y);
                        localCropTop = localCropBottom - (CropRect.Height - 1);

                        _cropYOffset += localCropTop;
                    }
                    else
                    {
                        localCropTop = (int)(_delta.Y);
                        localCropBottom = (int)(_delta.Y) + CropRect.Height - 1;
                    }
                    
                    // The first rectangle is the crop inside the delivered image; the second is
                    // its frame position plus the full resolution.
                    OnPartialImageReady(new Int32Rect(localCropLeft, localCropTop,
                        localCropRight - localCropLeft + 1, localCropBottom - localCropTop + 1),
                        new Int32Rect(_cropXOffset, _cropYOffset, _fullResolutionX, _fullResolutionY));
                }

                return true;
            }

            // Reports the grid size in tiles so the receiver can size the composed image.
            if (OnPartialImageStarted != null)
                OnPartialImageStarted(_lvWidth, _lvHeight);

            // The first area in walking order is the position the camera is already at, left there
            // by PrepareLVShot or by the previous shot, so its frame is used without moving.
            int arrPos = _isForwardLVRect ? 0 : _areasToCapture.Count - 1;

            if (OnImagePartReceived != null)
            {
                if (Is750)
                    OnImagePartReceived(_jpegImageBuffer, _areasToCapture[arrPos].OffsetX, _areasToCapture[arrPos].OffsetY, 1140, 756);
                else
                    OnImagePartReceived(_jpegImageBuffer, _areasToCapture[arrPos].OffsetX, _areasToCapture[arrPos].OffsetY,-1,-1);
            }
            //Skip first (it's to update and check zoom rect)
            for (int areaIdx = 1; areaIdx < _areasToCapture.Count; areaIdx++)
            {
                int idx = areaIdx;
                //Go in forward or back order to decrease required camera simulation steps
                if (!_isForwardLVRect)
                    idx = _areasToCapture.Count - areaIdx - 1;
                // Any failed move aborts the shot without raising OnPartialImageReady.
                if (!MoveAndCheckLVZoom(_areasToCapture[idx].StartX, _areasToCapture[idx].StartY))
                    return false;

                if (OnImagePartReceived != null)
                {
                    if (Is750)
                        OnImagePartReceived(_jpegImageBuffer, _areasToCapture[idx].OffsetX, _areasToCapture[idx].OffsetY, 1140, 756);
                    else
                        OnImagePartReceived(_jpegImageBuffer, _areasToCapture[idx].OffsetX, _areasToCapture[idx].OffsetY,-1,-1);
                }
            }

            // The next shot begins where this one ended, so its first area again needs no move.
            _isForwardLVRect = !_isForwardLVRect;

            if (OnPartialImageReady != null)
            {
                if (!_isCropEnabled)
                {
                    OnPartialImageReady(null, new Int32Rect(_cropXOffset, _cropYOffset, _fullResolutionX, _fullResolutionY));
                    return true;
                }

                //ru: смещение левого верхнего угла обрезки
                _cropXOffset += (int)_delta.X;
                _cropYOffset += (int)_delta.Y;

                int localCropLeft;
                int localCropRight;
                if (RotateImage180)
                {
                    // The same far-edge measure as the single-part path, over the whole grid; for
                    // example 2 tiles of 1200 with _delta.X = 10 give a right edge of 2389.
                    localCropRight = (_lvWidth + _lvHeight == 2 ? imageSize.width : _lvWidth * imageSize.width) - 1 - (int)_delta.X;
                    localCropLeft = localCropRight - (CropRect.Width - 1);
                    _cropXOffset += localCropLeft;
                }
                else
                {
                    localCropLeft = (int)_delta.X;
                    localCropRight = CropRect.Width - 1 + (int)_delta.X;
                }

                int localCropTop;
                int localCropBottom;
                if (RotateImage180)
                {
                    localCropBottom = (_lvWidth + _lvHeight == 2 ? imageSize.height : _lvHeight * imageSize.height) - 1 - (int)_delta.Y;
                    localCropTop = localCropBottom - (CropRect.Height - 1);
                    _cropYOffset += localCropTop;
                }
                else
                {
                    localCropTop = (int)_delta.Y;
                    localCropBottom = CropRect.Height - 1 + (int)_delta.Y;
                }
                               
                // Reports the crop within the assembled grid image together with its frame
                // position.
                OnPartialImageReady(new Int32Rect(localCropLeft, localCropTop,
                    localCropRight - localCropLeft + 1, localCropBottom - localCropTop + 1),
                    new Int32Rect(_cropXOffset, _cropYOffset, _fullResolutionX, _fullResolutionY));
            }

            return true;
        }

        public bool Is750 { get; set; }
        public bool IsEosR { get; set; }

        /// <summary>
        /// Readies an advanced shot. It starts live view, switches to 5x zoom with the
        /// exposure-related properties toggled off and back on, and waits for a real 5x frame. It
        /// then picks the grid start and size, builds _areasToCapture and moves the camera to the
        /// first area. Any SDK failure or timeout returns false.
        /// </summary>
        public bool PrepareLVShot()
        {
            // No preparation frame is fetched here; the loop below waits for one with its own
            // timing.
            if(!LiveView(true, false))
                return false;

            // Each preparation restarts the walking order from the first area.
            _isForwardLVRect = true;
            int attemptCounter = 100;
            while (--attemptCounter > 0)
            {
                if (GetLiveViewJpegImage(false))
                    break;
                
                Thread.Sleep(100);
            }

            // Zero means all 99 attempts failed.
            if (attemptCounter == 0)
                return false;

            // disable exposure simulation
            if (!CanonCameraHelper.SetPropertyValue(Camera, EDSDK.PropID.Evf_DepthOfFieldPreview, 0))
                return false;
            if (!CanonCameraHelper.SetPropertyValue(Camera, EXPOSURE_SIMULATION_PROPERTY, 0))
                return false;

            // Pause before the zoom is changed.
            Thread.Sleep(200);

            // set 5x zoom
            if (!CanonCameraHelper.SetPropertyValue(Camera, EDSDK.PropID.Evf_Zoom, LiveViewZoomRatio.x5))
                return false;

            // enable exposure simulation
            if (!CanonCameraHelper.SetPropertyValue(Camera, EDSDK.PropID.Evf_DepthOfFieldPreview, 1))
                return false;
            if (!CanonCameraHelper.SetPropertyValue(Camera, EXPOSURE_SIMULATION_PROPERTY, 1))
                return false;

            // skip 20 image frames after exposure simulation
            for (int i = 0; i < 20; i++)
            {
                // The results are ignored; these downloads only let the camera settle.
                GetLiveViewJpegImage(false);
            }

            // check software LV zoom!            
            attemptCounter = 100;
            while (--attemptCounter > 0)
            {
                if (GetLiveViewJpegImage(true))
                    break;

                Thread.Sleep(100);
            }

            if (attemptCounter == 0)
                return false;

            if (IsPreviewImage || !_isCropEnabled)
            {
                if (IsAdvancedModeSupported)
                {
                    // Centres the 3x3 grid. For a 6000-wide system with 1200-wide tiles, 3000 -
                    // 1800 = 1200.
                    _startX = (int)((_liveViewVirtualSize.Value.Width / 2.0) - (PREVIEW_LV_WIDTH * _liveViewZoomRectPos.Value.Width / 2.0));
                    _startY = (int)((_liveViewVirtualSize.Value.Height / 2.0) - (PREVIEW_LV_HEIGHT * _liveViewZoomRectPos.Value.Height / 2.0));
                    if (Is750)
                    {
                        _startX = 1260;
                        _startY = 760;
                    }

                    _lvWidth = PREVIEW_LV_WIDTH;
                    _lvHeight = PREVIEW_LV_HEIGHT;
                    if (!MoveAndCheckLVZoom(_startX, _startY))
                        return false;
                }
            }

            // A new list each time, so areas from an earlier preparation never carry over.
            _areasToCapture = new List<AreaInfo>();
            if (!IsPreviewImage && IsAdvancedModeSupported && _isCropEnabled)
            {
                Point startPoint;
                Size size;
                Point offset;
                // Turns the crop rectangle into a snapped start position, a tile count and the
                // leftover offset.
                if (!CalcRect(CropRect, out startPoint, out size, out offset))
                    return false;

                _startX = (int)startPoint.X;
                _startY = (int)startPoint.Y;

                _lvWidth = (int)size.Width;
                _lvHeight = (int)size.Height;

                AddCaptureAreas(startPoint, size, offset);

                _delta = offset;
                // Stereo adds the right rectangle's tiles to the same list and sums the tile
                // counts. _startX/_startY stay at the left rectangle, and _delta ends up as the
                // right rectangle's offset.
                if (_isStereoCropEnabled)
                {
                    if (!CalcRect(RightCropRect, out startPoint, out size, out offset))
                        return false;

                    _lvWidth += (int)size.Width;
                    _lvHeight += (int)size.Height;

                    AddCaptureAreas(startPoint, size, offset);
                    _delta = offset;
                }

                // Moves the camera to the first area so MakeLiveViewShot can use the current frame
                // as that area.
                if (!MoveAndCheckLVZoom(_startX, _startY))
                    return false;
            }
            else
            {
                // Builds the grid from the current start and tile count with no offset.
                AddCaptureAreas(new Point(_startX, _startY), new Size(_lvWidth, _lvHeight), new Point(0, 0));
            }

            return true;
        }

        /// <summary>
        /// Maps a crop rectangle, given in coordinates of the centred 3x3 preview block, to camera
        /// coordinates. It returns the tile count needed to cover the crop, a start position
        /// snapped to the camera's allowed steps, and the offset that snapping removed. Always
        /// returns true.
        /// </summary>
        private bool CalcRect(Int32Rect rect, out Point startPoint, out Size size, out Point offset)
        {
            startPoint = new Point();
            size = new Size();
            offset = new Point(0, 0);

            //bounding rectangle calulate
            int left = rect.X;
            int right = rect.X + rect.Width - 1;
            int top = rect.Y;
            int bottom = rect.Y + rect.Height - 1;

            // Ceiling division; a 2500-wide crop with 1200-wide tiles gives (2500 + 1199) / 1200 =
            // 3.08, truncated to 3.
            size.Width = (int)((rect.Width + _liveViewZoomRectPos.Value.Width - 1) / _liveViewZoomRectPos.Value.Width);
            size.Height = (int)((rect.Height + _liveViewZoomRectPos.Value.Height - 1) / _liveViewZoomRectPos.Value.Height);

            if (Is750)
            {
                size.Width = (int)(((double)rect.Width + 1140 - 1) / 1140);
                size.Height = (int)(((double)rect.Height + 756 - 1) / 756);
            }

            //left-top
            startPoint.X = left;
            startPoint.Y = top;

            // Mirrors the crop inside the 3x3 block; with 1200-wide tiles and a right edge of
            // 2499, the start is 3600 - 2499 - 1 = 1100.
            if (RotateImage180)
            {
                if (!Is750)
                {
                    startPoint.X = (int)(PREVIEW_LV_WIDTH * _liveViewZoomRectPos.Value.Width - right - 1);
                    startPoint.Y = (int)(PREVIEW_LV_HEIGHT * _liveViewZoomRectPos.Value.Height - bottom - 1);
                }
                else
                {
                    startPoint.X = 1260 + (3420 - right - 1);
                    startPoint.Y = 760 + (2268 - bottom - 1);
                }
            }

            // Shifts from block coordinates to camera coordinates by adding the block's centred
            // origin, the same one PrepareLVShot uses.
            if (!Is750)
            {
                startPoint.X += (int)((_liveViewVirtualSize.Value.Width / 2.0) - (PREVIEW_LV_WIDTH * _liveViewZoomRectPos.Value.Width / 2.0));
                startPoint.Y += (int)((_liveViewVirtualSize.Value.Height / 2.0) - (PREVIEW_LV_HEIGHT * _liveViewZoomRectPos.Value.Height / 2.0));
            }
            else
            {
                startPoint.X += 1260;
                startPoint.Y += 760;
            }

            // Snaps the start down onto a fixed step grid for this model and keeps the remainder
            // as the offset.
            if (Is750)
            {
                double x = (startPoint.X - 348) % 76.0;
                double y = (startPoint.Y - 424) % 84.0;
                startPoint.X -= x;
                startPoint.Y -= y;

                offset = new Point(x, y);

                int w = Math.Abs(size.Width - 1) < 1 ? 1200 : (int)size.Width * 1140;
                int h = Math.Abs(size.Height - 1) < 1 ? 800 : (int)size.Height * 756;

                // If the tiles that remain after the offset cannot cover the crop width, one more
                // tile is added.
                if (w - x < rect.Width)
                    size.Width += 1;

                if (h - y < rect.Height)
                    size.Height += 1;
            }

            // The start is snapped down to a multiple of 4, and a tile column is added if the
            // shift leaves the crop uncovered.
            if (IsEosR)
            {
                double x = startPoint.X % 4;
                startPoint.X -= x;
                offset = new Point(x, 0);

                int w = Math.Abs(size.Width - 1) < 1 ? 1344 : (int)size.Width * 1344;
                if (w - x < rect.Width)
                    size.Width += 1;
            }

            //ru: Положение вьюфайндера может быть только четным
            if (startPoint.X % 2 == 1)
                startPoint.X += 1;
            if (startPoint.Y % 2 == 1)
                startPoint.Y += 1;

            return true;
        }

        /// <summary>
        /// One grid position: where to move the zoom rectangle, and where its frame lands in the
        /// composed image.
        /// </summary>
        private class AreaInfo
        {
            public Int32 StartX { get; set; }
            public Int32 StartY { get; set; }
            public Int32 OffsetX { get; set; }
            public Int32 OffsetY { get; set; }
        }

        /// <summary>
        /// Appends one area per tile of a size.Width x size.Height grid, column by column (outer
        /// loop x, inner loop y). For example, a 2x2 grid of 1200x800 tiles starting at (1200, 800)
        /// yields starts (1200,800), (1200,1600), (2400,800), (2400,1600) with offsets (0,0),
        /// (0,800), (1200,0), (1200,800). Always returns true.
        /// </summary>
        private bool AddCaptureAreas(Point startPoint, Size size, Point offset)
        {
            int lv_w = (int)_liveViewZoomRectPos.Value.Width;
            int lv_h = (int)_liveViewZoomRectPos.Value.Height;

            if (Is750)
            {
                lv_w = 1140;
                lv_h = 756;
            }

            for (int x = 0; x < size.Width; x++)
                for (int y = 0; y < size.Height; y++)
                {
                    _areasToCapture.Add(new AreaInfo
                    {
                        StartX = (int)(startPoint.X + (x * lv_w)),
                        StartY = (int)(startPoint.Y + (y * lv_h)),
                        OffsetX = x * lv_w,
                        OffsetY = y * lv_h
                    });
                }

            return true;
        }
    }
}
