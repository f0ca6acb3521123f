using System.Windows;

namespace ImageProcessingLib.Image
{
    public enum ImageType
    {
        LiveViewImage
    }

    /// <summary>
    /// A live-view frame as JPEG bytes; null tells the receiver that live view has stopped.
    /// </summary>
    public delegate void OnImageRecieved(byte[] image, ImageType imageType);

    /// <summary>
    /// A picture of width by height parts is on its way.
    /// </summary>
    public delegate void OnPartialImageStarted(int width, int height);

    /// <summary>
    /// One part as JPEG bytes at its offset in the picture; width and height are -1 when the part
    /// keeps its own size.
    /// </summary>
    public delegate void OnImagePartReceived(byte[] image, int offsetX, int offsetY, int width, int height);

    /// <summary>
    /// All parts are in: the crop inside the picture (null without one), and the picture's corner
    /// with the full resolution it lies in.
    /// </summary>
    public delegate void OnPartialImageReady(Int32Rect? crop, Int32Rect placement);

    /// <summary>
    /// A frame that may show the new exposure; first marks the frame from before the change.
    /// Returning true ends the wait.
    /// </summary>
    public delegate bool OnExposureSwitchCandidate(byte[] image, bool first);
}
