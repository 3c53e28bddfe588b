/*
 * Packs one clock time transmission into a fixed 50-byte block holding a type byte, UTC time
 * fields, control bytes, a 20-character text, a 24-bit duration, a reserved area and a checksum.
 * BuildTimeBlock fills each offset, then calls FinalizeChecksum last, since any later change to
 * bytes 0 to 48 would make the checksum wrong.
 */
using System.Text;
using GaldeRix.Core.Models;

namespace GaldeRix.Core.Services;

public static class WeldavikBlockBuilder
{
    private const int DbTextLen = 20;
    private const int DbDurLen = 3;
    private const int DbResLen = 14;

    // Offsets in the 50-byte DB block (0-based)
    private const int DbType = 0;
    private const int DbSecond = 1;
    private const int DbMinute = 2;
    private const int DbHour = 3;
    private const int DbDay = 4;
    private const int DbMonth = 5;
    private const int DbYear = 6;
    private const int DbFlags = 7;
    private const int DbKey = 8;
    private const int DbAdrs = 9;
    private const int DbZone = 10;
    private const int DbDst = 11;
    private const int DbText = 12;
    private const int DbDuration = 32;
    private const int DbRes = 35;
    private const int DbChecksum = 49;
    private const int DbLength = 50;

    private const byte WeldavikBlockType = 41;

    public static byte[] BuildTimeBlock(byte address, ClockTransmissionSnapshot snapshot)
    {
        var db = new byte[DbLength];
        db[DbType] = WeldavikBlockType;

        var utc = snapshot.UtcTime;
        // The year is stored as years after BaseYear, so a year 50 after BaseYear becomes 50;
        // results outside 0 to 255 wrap in the byte cast.
        db[DbYear] = (byte)(utc.Year - BaseYear);
        db[DbMonth] = (byte)utc.Month;
        db[DbDay] = (byte)utc.Day;
        db[DbHour] = (byte)utc.Hour;
        db[DbMinute] = (byte)utc.Minute;
        db[DbSecond] = (byte)utc.Second;

        db[DbFlags] = snapshot.WeldavikFlags;
        db[DbKey] = snapshot.IrcKey;
        db[DbAdrs] = address;
        db[DbZone] = snapshot.ZoneCode;
        db[DbDst] = snapshot.DstCode;

        var text = CenterAndTrim(snapshot.TextDisplay, DbTextLen);
        // The padded text is exactly 20 characters, so exactly 20 bytes are copied; non-ASCII
        // characters become '?'.
        Buffer.BlockCopy(Encoding.ASCII.GetBytes(text), 0, db, DbText, DbTextLen);

        // Negative durations are clamped to 0 and written little-endian in three bytes: 90000
        // seconds (0x015F90) gives 0x90, 0x5F, 0x01. Values above 0xFFFFFF lose their high bits.
        var dur = Math.Max(0, snapshot.DurationSeconds);
        db[DbDuration] = (byte)(dur & 0xFF);
        db[DbDuration + 1] = (byte)((dur >> 8) & 0xFF);
        db[DbDuration + 2] = (byte)((dur >> 16) & 0xFF);

        for (var i = DbRes; i < DbChecksum; i++)
            db[i] = 0;

        // The brightness bytes lie inside the reserved range, so they must be written after that
        // range is zeroed.
        if (snapshot.WriteBrightness)
        {
            db[WireBrightnessMain] = snapshot.BrightnessSeg;
            db[WireBrightnessAlpha] = snapshot.BrightnessAlpha;
        }

        FinalizeChecksum(db);
        return db;
    }

    /// <summary>
    /// Stores the negated sum of bytes 0 to 48, so all 50 bytes add to 0 modulo 256. For example, a
    /// sum of 300 gives 212, and 300 + 212 = 512.
    /// </summary>
    private static void FinalizeChecksum(byte[] db)
    {
        var sum = 0;
        for (var i = 0; i < DbChecksum; i++)
            sum -= db[i];

        db[DbChecksum] = (byte)(sum & 0xFF);
    }

    private static string CenterAndTrim(string value, int width)
    {
        var s = (value ?? string.Empty).Trim();
        if (s.Length >= width)
            return s[..width];

        // An odd leftover space goes to the right, so "ABC" at width 20 gets 8 spaces before it
        // and 9 after.
        var pad = (width - s.Length) / 2;
        return new string(' ', pad) + s.PadRight(width - pad);
    }

    private const int BaseYear = 1984;

    // Wire brightness bytes: DB[47] = segment brightness, DB[48] = alpha brightness
    private const int WireBrightnessMain = 47;
    private const int WireBrightnessAlpha = 48;
}
