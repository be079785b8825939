using Syncfusion.DocIO.DLS;

namespace ValreDor.Helpers;

/// <summary>
/// Substitutes a caller-supplied logo image for a design-time <c>ixnenex:logo</c> placeholder
/// picture, identified by its alternative text.
/// </summary>
public static class LogoImageSubstitution
{
    /// <summary>Alt-text marker identifying a logo placeholder picture.</summary>
    public const string LogoTag = "ixnenex:logo";

    /// <summary>
    /// Loads <paramref name="logoBytes"/> into every <c>ixnenex:logo</c> picture in
    /// <paramref name="doc"/>, including markers that carry a rotation suffix.
    /// Returns the number of pictures loaded.
    /// </summary>
    public static int ApplyLogo(WordDocument doc, byte[] logoBytes)
    {
        // With no logo bytes, placeholders keep their design image and 0 is returned.
        if (logoBytes == null || logoBytes.Length == 0)
        {
            return 0;
        }

        // Materialised first, so every match is found before any picture is changed during the
        // lazy traversal.
        List<WPicture> logoPictures = PictureTraversal.CollectAllPictures(doc)
            .Where(p => IsLogoMarker(p.AlternativeText))
            .ToList();

        foreach (WPicture picture in logoPictures)
        {
            picture.LoadImage(logoBytes);
        }

        return logoPictures.Count;
    }

    /// <summary>
    /// The comparison ignores case and surrounding whitespace, and any text after the "#rot="
    /// prefix still counts as a logo marker.
    /// </summary>
    private static bool IsLogoMarker(string? alt) =>
        !string.IsNullOrEmpty(alt)
        && (string.Equals(alt.Trim(), LogoTag, StringComparison.OrdinalIgnoreCase)
            || alt.Trim().StartsWith("ixnenex:logo#rot=", StringComparison.OrdinalIgnoreCase));
}
