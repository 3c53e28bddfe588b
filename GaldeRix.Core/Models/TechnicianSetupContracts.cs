/*
 * Describes technician setup requests and which configuration fields each product needs. A text
 * label parses to a product, For maps that product to four field flags, and GetProductLabel gives
 * back the same label. The request pairs each of its four field values with an Apply flag.
 */
namespace GaldeRix.Core.Models;

public enum TechnicianConfigPayloadLayout
{
    LegacyChecksum44,
    ExtendedChecksum45
}

public enum TechnicianSetupProduct
{
    Sh,
    SjCal,
    SjMsb,
    DdhCal,
    DdhMsb
}

public sealed class TechnicianConfigRequest
{
    /// <summary>
    /// Defaults to 99 when omitted, while the other bytes default to zero.
    /// </summary>
    public byte FrameAddress { get; init; } = 99;
    public byte NewAddress { get; init; }
    public byte TzelDisplaySize { get; init; }
    public byte IrType { get; init; }
    public byte SjPrimaryChars { get; init; }
    public byte SjSecondaryBoards { get; init; }
    public bool ApplyTzelDisplaySize { get; init; }
    public bool ApplyIrType { get; init; }
    public bool ApplySjPrimaryChars { get; init; }
    public bool ApplySjSecondaryBoards { get; init; }
    public TechnicianConfigPayloadLayout PayloadLayout { get; init; } = TechnicianConfigPayloadLayout.LegacyChecksum44;
}

public readonly record struct TechnicianSetupFieldRequirements(
    bool DisplaySize,
    bool IrType,
    bool SjPrimaryChars,
    bool SjSecondaryBoards)
{
    /// <summary>
    /// The flags are display size, IR type, SJ primary chars and SJ secondary boards, in that
    /// order. For example, SjMsb needs both SJ fields and DdhCal needs none.
    /// </summary>
    public static TechnicianSetupFieldRequirements For(TechnicianSetupProduct product) => product switch
    {
        TechnicianSetupProduct.Sh => new TechnicianSetupFieldRequirements(true, true, false, false),
        TechnicianSetupProduct.SjCal => new TechnicianSetupFieldRequirements(false, false, true, false),
        TechnicianSetupProduct.SjMsb => new TechnicianSetupFieldRequirements(false, false, true, true),
        TechnicianSetupProduct.DdhCal => new TechnicianSetupFieldRequirements(false, false, false, false),
        TechnicianSetupProduct.DdhMsb => new TechnicianSetupFieldRequirements(false, false, false, true),
        _ => default
    };

    public static bool TryParseProductLabel(string? label, out TechnicianSetupProduct product)
    {
        // Null, blank or unknown labels return false and leave product as Sh.
        product = TechnicianSetupProduct.Sh;
        if (string.IsNullOrWhiteSpace(label)) return false;

        // Matching is exact and case-sensitive after trimming, so " SJ-Cal " parses but "SJ-CAL"
        // and "sh" do not.
        return label.Trim() switch
        {
            "SH" => Assign(TechnicianSetupProduct.Sh, out product),
            "SJ-Cal" => Assign(TechnicianSetupProduct.SjCal, out product),
            "SJ-MSB" => Assign(TechnicianSetupProduct.SjMsb, out product),
            "DDH-CAL" => Assign(TechnicianSetupProduct.DdhCal, out product),
            "DDH-MSB" => Assign(TechnicianSetupProduct.DdhMsb, out product),
            _ => false
        };
    }

    /// <summary>
    /// Every defined product round-trips through TryParseProductLabel, and undefined values fall
    /// back to "SH".
    /// </summary>
    public static string GetProductLabel(TechnicianSetupProduct product) => product switch
    {
        TechnicianSetupProduct.Sh => "SH",
        TechnicianSetupProduct.SjCal => "SJ-Cal",
        TechnicianSetupProduct.SjMsb => "SJ-MSB",
        TechnicianSetupProduct.DdhCal => "DDH-CAL",
        TechnicianSetupProduct.DdhMsb => "DDH-MSB",
        _ => "SH"
    };

    /// <summary>
    /// Lets a switch arm set the out parameter and yield true in one expression.
    /// </summary>
    private static bool Assign(TechnicianSetupProduct value, out TechnicianSetupProduct product)
    {
        product = value;
        return true;
    }
}
