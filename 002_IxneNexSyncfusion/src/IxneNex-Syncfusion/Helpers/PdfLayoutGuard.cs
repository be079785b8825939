using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Syncfusion.DocIO.DLS;
using Syncfusion.Pdf.Parsing;

namespace ValreDor.Helpers;

/// <summary>
/// Detects floating pictures whose text wrapping can make the PDF output draw the body
/// text more than once, checks a rendered PDF for such duplication, and rewrites the
/// wrapping of offending pictures in an SFDT document.
/// </summary>
public static class PdfLayoutGuard
{
    /// <summary>Whitespace-normalised probe length. Long enough to be unique, short
    /// enough to survive paragraph wrapping and run-splitting.</summary>
    private const int ProbeChars = 60;

    /// <summary>Bodies shorter than this carry no usable probe (empty, placeholder-only).</summary>
    private const int MinBodyChars = 40;

    /// <summary>
    /// True when any picture in the document's sections uses Square, InFrontOfText or
    /// Behind wrapping. Also true when the model cannot be read.
    /// </summary>
    public static bool HasTextWrappedPicture(WordDocument doc)
    {
        try
        {
            // This wrap set (Square, InFrontOfText, Behind) differs from OffendingWraps (Square,
            // InFrontOfText, Tight). This walker does not follow TextBody or TextBoxBody.
            return doc.Sections.Cast<WSection>()
                      .SelectMany(s => s.ChildEntities.Cast<Entity>())
                      .SelectMany(Walk)
                      .OfType<WPicture>()
                      .Any(p => p.TextWrappingStyle is
                          TextWrappingStyle.Square or
                          TextWrappingStyle.InFrontOfText or
                          TextWrappingStyle.Behind);
        }
        catch
        {
            return true;   // fail closed: an unreadable model is treated as affected
        }
    }

    /// <summary>Collapses whitespace runs to single spaces and trims the end.</summary>
    private static string Normalize(string? s)
    {
        if (string.IsNullOrEmpty(s)) return string.Empty;
        var sb = new StringBuilder(s.Length);
        // Leading whitespace is dropped by the Length check and trailing whitespace by TrimEnd: "
        // a \n\t b  " becomes "a b".
        bool pendingSpace = false;
        foreach (char ch in s)
        {
            if (char.IsWhiteSpace(ch))
            {
                if (!pendingSpace && sb.Length > 0) sb.Append(' ');
                pendingSpace = true;
            }
            else
            {
                sb.Append(ch);
                pendingSpace = false;
            }
        }
        return sb.ToString().TrimEnd();
    }
    private static int CountOccurrences(string haystack, string needle)
    {
        // An empty needle would make IndexOf match at the same index forever.
        if (needle.Length == 0) return 0;
        int n = 0, at = 0;
        // Counts non-overlapping ordinal matches: "aa" in "aaaa" gives 2.
        while ((at = haystack.IndexOf(needle, at, StringComparison.Ordinal)) >= 0)
        {
            n++;
            at += needle.Length;
        }
        return n;
    }
    private static string BodyText(WordDocument doc)
    {
        var sb = new StringBuilder();
        foreach (WSection section in doc.Sections)
        {
            // Only top-level body paragraphs, so tables, headers and text boxes do not contribute
            // to the probe.
            foreach (WParagraph paragraph in section.Body.ChildEntities.OfType<WParagraph>())
                sb.Append(paragraph.Text).Append(' ');
        }
        return Normalize(sb.ToString());
    }
    private static string PdfText(byte[] pdfBytes)
    {
        using var stream = new MemoryStream(pdfBytes);
        using var pdf = new PdfLoadedDocument(stream);
        var sb = new StringBuilder();
        // Pages are joined with a space, and both sides are normalised the same way, so line
        // breaks in extracted text do not split the probe.
        foreach (Syncfusion.Pdf.PdfPageBase page in pdf.Pages)
            sb.Append(page.ExtractText()).Append(' ');
        return Normalize(sb.ToString());
    }

    /// <summary>
    /// Enumerates <paramref name="entity"/> and all of its composite descendants.
    /// </summary>
    private static IEnumerable<Entity> Walk(Entity entity)
    {
        yield return entity;
        if (entity is ICompositeEntity composite)
        {
            foreach (Entity child in composite.ChildEntities)
                foreach (Entity e in Walk(child)) yield return e;
        }
    }

    /// <summary>
    /// True when the start of the body text occurs more often in the rendered PDF than it
    /// does in the source document. Only checked when the document has a text-wrapped
    /// picture and enough body text; any failure yields <c>false</c>.
    /// </summary>
    public static bool IsBodyRenderedMoreThanOnce(WordDocument doc, byte[] pdfBytes)
    {
        try
        {
            if (!HasTextWrappedPicture(doc)) return false;

            string bodyText = BodyText(doc);
            // Example: a 35-character body gives false before any PDF is parsed.
            if (bodyText.Length < MinBodyChars) return false;

            // Math.Min covers bodies of 40 to 59 characters, where the probe is the whole body. A
            // 200-character body gives its first 60.
            string probe = bodyText[..Math.Min(ProbeChars, bodyText.Length)];
            // The baseline comes from the whole document text, which can hold the probe more than
            // once. If it is not found there at all, the check gives up with false.
            int inDocument = CountOccurrences(Normalize(doc.GetText()), probe);
            if (inDocument < 1) return false;

            // Example: probe once in the document and twice in the PDF gives true. Equal counts
            // give false.
            return CountOccurrences(PdfText(pdfBytes), probe) > inDocument;
        }
        catch
        {
            return false;
        }
    }

    // ---- SFDT coercion ---------------------------------------------------------------
    //
    // A picture's wrap appears either as the numeric `tws` or as the named
    // `textWrappingStyle`; both spellings are coerced.
    private static readonly int[] OffendingWraps = { (int)TextWrappingStyle.Square, (int)TextWrappingStyle.InFrontOfText, (int)TextWrappingStyle.Tight };

    /// <summary>Replacement wraps in order of preference.</summary>
    public static readonly (int Wrap, string Name)[] RemediationOrder =
    {
        ((int)TextWrappingStyle.Behind,        "Behind"),
        ((int)TextWrappingStyle.TopAndBottom,  "TopAndBottom"),
        ((int)TextWrappingStyle.Inline,        "Inline"),
    };

    /// <summary>
    /// Case-insensitive, so "square" in the SFDT is also rewritten.
    /// </summary>
    private static readonly HashSet<string> OffendingWrapNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Square",
        "Tight",
        "InFrontOfText",
    };

    /// <summary>
    /// Replaces every Square, Tight or InFrontOfText wrap in <paramref name="sfdt"/> with
    /// <paramref name="wrap"/> (numeric form) or <paramref name="wrapName"/> (named form).
    /// Returns the coerced SFDT, or <c>null</c> when nothing needed coercing — including the
    /// case where the SFDT cannot be parsed.
    /// </summary>
    public static string? CoerceWrappedPictures(string sfdt, int wrap, string wrapName)
    {
        JObject root;
        try { root = JObject.Parse(sfdt); }
        catch { return null; }

        int coerced = 0;
        // Every JSON object carrying either key is rewritten, not only pictures.
        foreach (JObject picture in root.Descendants().OfType<JObject>())
        {
            // When the numeric form is present and offending, the named form on the same object is
            // left unchanged.
            if (picture["tws"] is JValue { Type: JTokenType.Integer } tws
                && OffendingWraps.Contains(tws.Value<int>()))
            {
                picture["tws"] = wrap;
                coerced++;
            }
            else if (picture["textWrappingStyle"] is JValue { Type: JTokenType.String } name
                && OffendingWrapNames.Contains(name.Value<string>() ?? string.Empty))
            {
                picture["textWrappingStyle"] = wrapName;
                coerced++;
            }
        }
        // A parse failure and "nothing to coerce" both return null. Output is compact JSON.
        return coerced == 0 ? null : root.ToString(Formatting.None);
    }
}
