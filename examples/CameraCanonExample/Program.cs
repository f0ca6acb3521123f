/*
 * Connects to an attached Canon camera and runs CanonLiveViewCamera once from start to end: it
 * turns live view on, prints one frame's JPEG size and zoom rect, takes a preview shot reported
 * part by part through the partial-image events, and turns live view off. It returns 1 when no
 * camera connects and 0 otherwise.
 */
using System;
using Camera.Canon;

namespace CameraCanonExample
{
    class Program
    {
        static int Main()
        {
            if (!new CameraInitializer().ConnectToCamera(out var cameraRef))
            {
                Console.WriteLine("No camera attached");
                return 1;
            }

            using (cameraRef)
            {
                var camera = new CanonLiveViewCamera { Camera = cameraRef };
                byte[] frame = null;
                // Only this handler fills frame, so the size read below relies on
                // GetNextLiveViewFrame having raised ImageRecieved.
                camera.ImageRecieved += (image, type) => frame = image;

                Console.WriteLine("Live view on: " + camera.LiveView(true));
                camera.GetNextLiveViewFrame();
                var size = CanonLiveViewCamera.GetJpegDimensions(frame);
                Console.WriteLine("Frame: {0} bytes of JPEG, {1}x{2}", frame.Length, size.Width, size.Height);
                Console.WriteLine("Zoom rect {0} of {1}", camera.LiveViewZoomRect, camera.FullLVResolution);

                camera.IsAdvancedModeSupported = true;
                camera.IsPreviewImage = true;
                camera.OnPartialImageStarted += (width, height) => Console.WriteLine("Preview of {0}x{1} parts:", width, height);
                camera.OnImagePartReceived += (image, x, y, width, height) => Console.WriteLine("  part at {0},{1}: {2} bytes", x, y, image.Length);
                camera.OnPartialImageReady += (crop, placement) => Console.WriteLine("  placed at {0},{1} in {2}x{3}", placement.X, placement.Y, placement.Width, placement.Height);
                // The && skips MakeLiveViewShot when PrepareLVShot fails, so a failed preparation
                // prints False without taking a shot.
                Console.WriteLine("Preview shot: " + (camera.PrepareLVShot() && camera.MakeLiveViewShot()));
                Console.WriteLine("Live view off: " + camera.LiveView(false));
            }
            return 0;
        }
    }
}
