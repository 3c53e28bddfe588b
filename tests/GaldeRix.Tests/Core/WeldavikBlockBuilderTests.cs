/*
 * Tests for the 50-byte time block built from a station number and a ClockTransmissionSnapshot,
 * checking where each field is placed and that all bytes sum to zero mod 256.
 */
using GaldeRix.Core.Models;
using GaldeRix.Core.Services;

namespace GaldeRix.Tests.Core;

public class WeldavikBlockBuilderTests
{
    /// <summary>
    /// A fresh snapshot is built on each call, so one test's changes never reach another.
    /// </summary>
    private static ClockTransmissionSnapshot Snapshot() => new()
    {
        UtcTime = new DateTime(2024, 3, 9, 13, 45, 30, DateTimeKind.Utc),
        ZoneCode = 27,
        DstCode = 30,
        TextDisplay = "LOBBY",
        DurationSeconds = 90000,
        IrcKey = 0xAC,
        WeldavikFlags = 0b0001_1111,
    };

    [Fact]
    public void BlockLaysOutFieldsAndSumsToZero()
    {
        var block = WeldavikBlockBuilder.BuildTimeBlock(7, Snapshot());

        Assert.Equal(50, block.Length);
        // The seconds, minutes, hour, day and month (30, 45, 13, 9, 3) sit at offsets 1-5, then
        // the flags and key, then station 7, zone 27 and DST 30 at offsets 9-11.
        Assert.Equal(new byte[] { 41, 30, 45, 13, 9, 3, 40, 0b0001_1111, 0xAC, 7, 27, 30 }, block[..12]);
        // The 5-character text is centred in 20 characters, with 7 spaces before it and 8 after.
        Assert.Equal("       LOBBY        ", System.Text.Encoding.ASCII.GetString(block, 12, 20));
        // 90000 is 0x015F90, stored as three bytes, low byte first.
        Assert.Equal(new byte[] { 0x90, 0x5F, 0x01 }, block[32..35]);
        Assert.All(block[35..49], b => Assert.Equal(0, b));
        Assert.Equal(0, block.Sum(b => b) % 256);
    }

    [Fact]
    public void BrightnessBytesAreWrittenOnlyWhenAsked()
    {
        var snapshot = Snapshot();
        snapshot.BrightnessSeg = 40;
        snapshot.BrightnessAlpha = 60;

        var without = WeldavikBlockBuilder.BuildTimeBlock(1, snapshot);
        snapshot.WriteBrightness = true;
        var with = WeldavikBlockBuilder.BuildTimeBlock(1, snapshot);

        // Offsets 47 and 48 stay zero unless WriteBrightness is set, and the zero sum holds either
        // way.
        Assert.Equal((0, 0), (without[47], without[48]));
        Assert.Equal((40, 60), (with[47], with[48]));
        Assert.Equal(0, with.Sum(b => b) % 256);
    }

    [Fact]
    public void LongTextIsCutAndNegativeDurationIsZero()
    {
        var snapshot = Snapshot();
        snapshot.TextDisplay = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        snapshot.DurationSeconds = -3;

        var block = WeldavikBlockBuilder.BuildTimeBlock(1, snapshot);

        // Text is cut to its first 20 characters, and a negative duration is written as zero.
        Assert.Equal("ABCDEFGHIJKLMNOPQRST", System.Text.Encoding.ASCII.GetString(block, 12, 20));
        Assert.Equal(new byte[] { 0, 0, 0 }, block[32..35]);
    }
}
