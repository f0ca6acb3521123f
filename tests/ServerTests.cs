/*
 * Exercises ViBoxHardware against one process-wide driver and runs the built server executable.
 * Ready initializes hardware before motors, the order InitMotors requires. Each test disposes its
 * board so the next one finds the driver released. The checks cover argument shapes, lamp
 * read-back and sensor callbacks. They also check that Dispose releases the driver only once per
 * object.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using ViBoxHardwareServer;
using Xunit;

// The driver stand-in is one board for the whole process: every test releases it on Dispose.
public class ServerTests
{
    private static ViBoxHardware Ready()
    {
        var board = new ViBoxHardware();
        Assert.True(board.InitHardware("/dev/vibox0"));
        Assert.True(board.InitMotors());
        return board;
    }

    [Fact]
    public void ServerRunsUntilEnter()
    {
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ViBoxHardwareServer.exe");
        // Runs the exe under mono with stdin redirected; it must still be running after 2 seconds
        // and must exit with code 0 within 30 seconds once a line arrives.
        var start = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, RedirectStandardInput = true };
        using (var server = Process.Start(start))
        {
            Assert.False(server.WaitForExit(2000));
            server.StandardInput.WriteLine();
            Assert.True(server.WaitForExit(30000));
            Assert.Equal(0, server.ExitCode);
        }
    }

    [Fact]
    public void MotorsStartOnlyAfterHardware()
    {
        using (var board = new ViBoxHardware())
        {
            Assert.False(board.InitMotors());
            Assert.True(board.InitHardware("/dev/vibox0"));
            Assert.True(board.InitMotors());
        }
    }

    [Fact]
    public void PositionAndSpeedNeedOneValuePerDirection()
    {
        using (var board = Ready())
        {
            // Each direction needs one value; null arrays, a count mismatch and a direction such
            // as 7 are rejected.
            Assert.True(board.SetPosition(new[] { 0, 1 }, new[] { 10.0, 20.0 }, true));
            Assert.True(board.SetSpeed(new[] { 2 }, new[] { 5.0 }));
            Assert.False(board.SetPosition(new[] { 0, 1 }, new[] { 10.0, 20.0, 30.0 }, false));
            Assert.False(board.SetSpeed(new[] { 0 }, new[] { 1.0, 2.0 }));
            Assert.False(board.SetPosition(null, new[] { 10.0 }, false));
            Assert.False(board.SetSpeed(new[] { 0 }, null));
            Assert.False(board.SetPosition(new[] { 7 }, new[] { 1.0 }, false));
        }
    }

    [Fact]
    public void MovePathGroupsPointsByDirectionCount()
    {
        using (var board = Ready())
        {
            // Five values for two directions are accepted but one value is not; an empty or null
            // direction list is refused.
            Assert.True(board.MovePath(new[] { 0, 1 }, new[] { 1.0, 2.0, 3.0, 4.0, 5.0 }));
            Assert.False(board.MovePath(new[] { 0, 1 }, new[] { 1.0 }));
            Assert.False(board.MovePath(new int[0], new[] { 1.0 }));
            Assert.False(board.MovePath(null, new[] { 1.0 }));
        }
    }

    [Fact]
    public void LampStateReadsBack()
    {
        using (var board = Ready())
        {
            Assert.True(board.SetLampState(3, true));
            Assert.True(board.GetLampState(3));
            // A lamp that was never set reads back as off.
            Assert.False(board.GetLampState(4));
            Assert.True(board.SetLampState(3, false));
            Assert.False(board.GetLampState(3));
        }
    }

    [Fact]
    public void SystemTypeAndBoard()
    {
        using (var board = Ready())
        {
            Assert.Equal(1u, board.GetSystemType());
            Assert.True(board.IsDvBoard());
        }
    }

    [Fact]
    public void SensorUpdatesReachSubscriberAndStopScanEndsScan()
    {
        using (var board = Ready())
        {
            var updates = new List<string>();
            Assert.Equal(1u, board.SubscribeToSensorUpdate((value, state) => updates.Add(value + "=" + state)));
            // The board must keep the callback alive while the driver holds it.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            // Lamp 2 reports as 2=True, the path move reports 100=True and StopScan reports
            // 100=False, in that order.
            board.SetLampState(2, true);
            board.MovePath(new[] { 0 }, new[] { 1.0, 2.0 });
            board.StopScan();
            Assert.Equal(new[] { "2=True", "100=True", "100=False" }, updates);
        }
    }

    [Fact]
    public void DisposeReleasesDriverOnce()
    {
        var board = Ready();
        // After Dispose the motors can't start; hardware can be initialized again, and the second
        // Dispose leaves it in place, so InitMotors still succeeds.
        board.Dispose();
        Assert.False(board.InitMotors());
        Assert.True(board.InitHardware("/dev/vibox0"));
        board.Dispose();
        Assert.True(board.InitMotors());
        board.Dispose();
    }
}
