using System.Text.RegularExpressions;
using Syncfusion.DocIO.DLS;

namespace ValreDor.Helpers;

/// <summary>
/// Carries a picture's rotation through its <c>AlternativeText</c> marker
/// (<c>&lt;marker&gt;#rot=&lt;90|180|270&gt;</c>) and applies it to the picture afterwards.
/// </summary>
public static class PictureRotation
{
    /// <summary>
    /// Base marker for static design pictures. When only this base remains after the rotation
    /// token is stripped, the alternative text is cleared.
    /// </summary>
    public const string StaticBase = "ixnenex:img";

    /// <summary>
    /// Trailing rotation token: <c>#rot=</c> followed by one to three digits at the end of
    /// the text.
    /// </summary>
    private static readonly Regex RotToken =
        new(@"#rot=(\d{1,3})$", RegexOptions.Compiled);

    /// <summary>
    /// Splits an <c>AlternativeText</c> marker into its rotation (0 = none) and the remainder.
    /// Only 90, 180 and 270 are recognised; for any other degree value the token is still
    /// stripped from the remainder but 0 is returned.
    /// </summary>
    public static int ParseRotationToken(string? alt, out string withoutToken)
    {
        withoutToken = alt ?? string.Empty;
        if (string.IsNullOrEmpty(alt)) return 0;

        // Anchored at the end, so "x#rot=1234" does not match and the text is left whole.
        Match m = RotToken.Match(alt);
        if (!m.Success) return 0;

        // For example, "ixnenex:img  #rot=90" gives "ixnenex:img" and returns 90.
        withoutToken = alt[..m.Index].TrimEnd();
        // At most three digits are captured, so the value is at most 999 and cannot overflow.
        int degrees = int.Parse(m.Groups[1].Value);
        // Values such as 45 or 360 return 0, even though the token is stripped from the out value.
        return degrees is 90 or 180 or 270 ? degrees : 0;
    }

    /// <summary>
    /// Rotates every picture whose marker carries a recognised rotation token and strips the
    /// token from its alternative text.
    /// </summary>
    public static void ApplyStandaloneRotations(WordDocument doc)
    {
        foreach (WPicture picture in PictureTraversal.CollectAllPictures(doc))
        {
            int degrees = ParseRotationToken(picture.AlternativeText, out string remainder);
            // Unrecognised degree values also land here, so their alternative text keeps the
            // token.
            if (degrees == 0) continue;                 // plain marker or not ours: untouched

            picture.Rotation = degrees;
            // The comparison is ordinal and case-sensitive, so only an exact "ixnenex:img"
            // remainder is cleared.
            picture.AlternativeText = remainder == StaticBase ? string.Empty : remainder;
        }
    }
}
