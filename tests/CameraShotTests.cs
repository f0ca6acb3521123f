using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using Camera.Canon;
using EDSDKLib;
using Xunit;

// Positions are in the stand-in's 6000x4000 coordinate system, where a 5x zoom rect is 1200x800 and
// the centred 3x3 preview grid starts at 1200,800.
[Collection("Camera")]
public class CameraShotTests
{
    private readonly List<string> events = new List<string>();
    private readonly CanonLiveViewCamera camera;

    public CameraShotTests()
    {
        camera = CameraTests.Connect(out var cameraRef);
        camera.IsAdvancedModeSupported = true;
        camera.OnPartialImageStarted += (width, height) => events.Add($"start {width}x{height}");
        camera.OnImagePartReceived += (image, x, y, width, height) =>
            events.Add($"part {x},{y} {width}x{height} from {Position()}");
        camera.OnPartialImageReady += (crop, placement) => events.Add($"ready {Format(crop)} {Format(placement)}");
    }

    private static string Position()
    {
        if (!EDSDK.StandIn.Properties.TryGetValue(EDSDK.PropID.Evf_ZoomPosition, out var set))
            return "centre";
        var at = (EDSDK.EdsPoint)set;
        return at.x + "," + at.y;
    }

    private static string Format(Int32Rect? rect) =>
        rect.HasValue ? $"{rect.Value.X},{rect.Value.Y},{rect.Value.Width}x{rect.Value.Height}" : "null";

    private static string[] Shot(string start, IEnumerable<string> parts, string ready) =>
        new[] { start }.Concat(parts).Concat(new[] { ready }).ToArray();

    private static List<string> Grid(int columns, int rows, int width, int height, int startX, int startY, string size)
    {
        var parts = new List<string>();
        // Column outer, row inner: the expected parts go down each column before moving right.
        for (int column = 0; column < columns; column++)
            for (int row = 0; row < rows; row++)
                parts.Add($"part {column * width},{row * height} {size} from {startX + column * width},{startY + row * height}");
        return parts;
    }

    private string[] Take()
    {
        Assert.True(camera.PrepareLVShot());
        Assert.True(camera.MakeLiveViewShot());
        return events.ToArray();
    }

    [Fact]
    public void PreviewShotWalksTheGridForwardThenBack()
    {
        var settings = new List<string>();
        EDSDK.StandIn.PropertyHandler = (e, id, p, c) =>
        {
            var value = EDSDK.StandIn.Properties[id];
            settings.Add($"{id:X}=" + (value is EDSDK.EdsPoint ? Position() : value));
            return 0;
        };
        camera.IsPreviewImage = true;

        Assert.True(camera.PrepareLVShot());
        // Each entry is a property id in hex and the value it was changed to; the zoom position is
        // set last, to the grid's first tile at 1200,800.
        Assert.Equal(new[] { "1002=2", "1008=0", "1000513=0", "1003=5", "1008=1", "1000513=1", "1004=1200,800" }, settings);

        var grid = Grid(3, 3, 1200, 800, 1200, 800, "-1x-1");
        Assert.True(camera.MakeLiveViewShot());
        Assert.True(camera.MakeLiveViewShot());
        // The second shot is expected to visit the same nine tiles in reverse, starting where the
        // first shot ended.
        grid.Reverse();
        Assert.Equal(Shot("start 3x3", Grid(3, 3, 1200, 800, 1200, 800, "-1x-1"), "ready null 1200,800,6000x4000")
            .Concat(Shot("start 3x3", grid, "ready null 1200,800,6000x4000")), events);
    }

    [Fact]
    public void WithoutAdvancedModeOneFrame()
    {
        camera.IsAdvancedModeSupported = false;
        // Without advanced mode the crop is ignored: one frame at the centre and no crop in ready.
        camera.CropRect = new Int32Rect(1500, 1000, 1000, 600);
        Assert.Equal(new[] { "start 1x1", "part 0,0 -1x-1 from centre", "ready null 0,0,6000x4000" }, Take());
    }

    [Fact]
    public void CropOfOneTile()
    {
        camera.CropRect = new Int32Rect(1500, 1000, 1000, 600);
        // A 1000x600 crop fits in one 1200x800 tile. The tile starts at the crop's corner plus the
        // grid origin, 1500+1200=2700 and 1000+800=1800, so the crop lies at 0,0 inside it.
        Assert.Equal(new[] { "start 1x1", "part 0,0 -1x-1 from 2700,1800", "ready 0,0,1000x600 2700,1800,6000x4000" }, Take());
    }

    [Fact]
    public void CropOfSeveralTiles()
    {
        camera.CropRect = new Int32Rect(600, 400, 2000, 1200);
        // A 2000x1200 crop needs 2x2 tiles, starting at 600+1200=1800 and 400+800=1200.
        Assert.Equal(Shot("start 2x2", Grid(2, 2, 1200, 800, 1800, 1200, "-1x-1"), "ready 0,0,2000x1200 1800,1200,6000x4000"), Take());
    }

    [Fact]
    public void RotatedCropIsMirroredInsideTheGrid()
    {
        camera.RotateImage180 = true;
        camera.CropRect = new Int32Rect(600, 400, 2000, 1200);
        // Mirrored in the 3600x2400 grid, the crop starts at 3600-600-2000=1000 and
        // 2400-400-1200=800, so the tiles start at 2200,1600. The crop moves to 2400-2000=400 and
        // 1600-1200=400 inside the picture.
        Assert.Equal(Shot("start 2x2", Grid(2, 2, 1200, 800, 2200, 1600, "-1x-1"), "ready 400,400,2000x1200 1800,1200,6000x4000"), Take());
    }

    [Fact]
    public void StereoCropTakesBothCrops()
    {
        camera.CropRect = new Int32Rect(0, 0, 1000, 600);
        camera.RightCropRect = new Int32Rect(2400, 0, 1000, 600);
        // Each crop takes one tile, the right one at 2400+1200=3600, and ready carries the left
        // crop.
        Assert.Equal(new[] { "start 2x2", "part 0,0 -1x-1 from 1200,800", "part 0,0 -1x-1 from 3600,800",
            "ready 0,0,1000x600 1200,800,6000x4000" }, Take());
    }

    [Fact]
    public void TilePastTheViewFailsTheShot()
    {
        camera.CropRect = new Int32Rect(3000, 0, 2400, 600);
        Assert.True(camera.PrepareLVShot());
        // Two 1200-wide tiles from 3000+1200=4200 would reach 6600, past the 6000-wide view.
        Assert.False(camera.MakeLiveViewShot());
    }

    [Fact]
    public void Eos750DGridAndCrop()
    {
        camera.Is750 = true;
        camera.IsPreviewImage = true;
        Assert.Equal(Shot("start 3x3", Grid(3, 3, 1140, 756, 1260, 760, "1140x756"), "ready null 1260,760,6000x4000"), Take());

        events.Clear();
        camera.IsPreviewImage = false;
        camera.CropRect = new Int32Rect(240, 100, 1000, 600);
        Assert.Equal(new[] { "start 1x1", "part 0,0 -1x-1 from 1488,844", "ready 12,16,1000x600 1488,844,6000x4000" }, Take());
    }

    [Fact]
    public void EosRCropStartsOnAMultipleOfFour()
    {
        camera.IsEosR = true;
        camera.CropRect = new Int32Rect(601, 400, 1000, 600);
        // 601+1200=1801 is taken down to 1800, a multiple of four, and the 1 left over becomes the
        // crop's x.
        Assert.Equal(new[] { "start 1x1", "part 0,0 -1x-1 from 1800,1200", "ready 1,0,1000x600 1800,1200,6000x4000" }, Take());
    }

    [Fact]
    public void WaitForExposureChangeUntilTheHandlerAgreesOrOneSecond()
    {
        Assert.True(camera.LiveView(true));
        CameraTests.Zoom5At(camera.Camera, 0, 0);
        var firsts = new List<bool>();
        camera.OnExposureSwitchCandidate += (image, first) =>
        {
            Assert.Equal(new Size(1200, 800), CanonLiveViewCamera.GetJpegDimensions(image));
            firsts.Add(first);
            // Only the third call returns true, so the first wait ends there and only its first
            // frame is marked first.
            return firsts.Count == 3;
        };
        Assert.True(camera.WaitForExposureChange());
        Assert.Equal(new[] { true, false, false }, firsts);

        var clock = Stopwatch.StartNew();
        // The handler now never returns true, so this wait runs to its one-second limit.
        Assert.True(camera.WaitForExposureChange());
        Assert.InRange(clock.ElapsedMilliseconds, 900, 5000);
    }
}
