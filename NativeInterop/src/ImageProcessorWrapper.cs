namespace NativeInterop
{
    public class ImageProcessorWrapper
    {
	/// <summary>
	/// The image maker a movie export draws its frames with.
	/// </summary>
	public class ExportImageMakerWrapper
	{
	}
    }
}
