using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;

namespace ValreDor.Helpers;

/// <summary>
/// Repairs a style defect in EJ2's XLSX save so a conditional-formatting (CF) rule keeps its text
/// colour. Pure file-in/file-out — it only rewrites <c>xl/styles.xml</c> and never touches the
/// worksheet cells.
///
/// <para><b>The defect.</b> EJ2 serialises a CF rule's text colour into its differential
/// format record (dxf), but writes it as the dxf FILL rather than the dxf FONT:</para>
/// <code>
///   &lt;dxf&gt;&lt;fill&gt;&lt;patternFill&gt;&lt;fgColor rgb="FFRRGGBB"/&gt;&lt;bgColor .../&gt;...&lt;/dxf&gt;
/// </code>
/// <para>Excel reads the text colour from the <c>&lt;font&gt;</c> child, never from a solid fill, so
/// rule-matched text falls back to black.</para>
///
/// <para><b>The rewrite.</b> For every dxf of <c>xl/styles.xml</c> that has a font and a pattern
/// fill, and whose font carries no colour of its own: copy the fill's foreground colour into a font
/// <c>&lt;color&gt;</c> child. When <c>bgColor</c> is a real colour, the fill is flattened —
/// <c>bgColor</c> copied over the foreground with a <c>solid</c> pattern; a missing or white
/// <c>bgColor</c> drops the fill entirely. Fonts with their own colour, dxfs without a pattern fill
/// or without an rgb foreground colour, and dxfs without a fill are untouched.</para>
/// </summary>
public static class SaveXlsxDxfFixer
{
    // Fallback for a styles part that declares no default namespace.
    private const string SpreadsheetMlNs = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

    /// <summary>
    /// Returns the workbook with its dxf records repaired, or <paramref name="xlsxBytes"/> itself
    /// when styles.xml is absent/unparseable or no dxf needs repair (fix-or-noop).
    /// </summary>
    public static byte[] FixDxfShape(byte[] xlsxBytes, ILogger? logger = null)
    {
        if (xlsxBytes == null || xlsxBytes.Length == 0) return xlsxBytes ?? Array.Empty<byte>();

        // Update mode needs a writable, seekable and growable stream, so the bytes are copied into
        // an expandable MemoryStream. This also leaves xlsxBytes untouched for every fallback
        // return.
        using var src = new MemoryStream();
        src.Write(xlsxBytes, 0, xlsxBytes.Length);
        src.Position = 0;

        int fixedCount;
        try
        {
            // The archive is disposed at the end of this try block, which writes the rebuilt
            // central directory into src. That must happen before src.ToArray() below, and
            // leaveOpen keeps src usable afterwards.
            using var archive = new ZipArchive(src, ZipArchiveMode.Update, leaveOpen: true);
            var entry = archive.GetEntry("xl/styles.xml");
            if (entry == null) return xlsxBytes; // not an xlsx this step recognises

            XDocument styles;
            using (var s = entry.Open())
                styles = XDocument.Load(s);

            XNamespace ns = styles.Root?.GetDefaultNamespace() ?? SpreadsheetMlNs;
            XElement? dxfs = styles.Root?.Element(ns + "dxfs");
            if (dxfs == null) return xlsxBytes;

            fixedCount = 0;
            foreach (var dxf in dxfs.Elements(ns + "dxf").ToList())
            {
                if (FixOneDxf(dxf, ns))
                    fixedCount++;
            }
            // Returning here discards whatever the archive writes into src on disposal.
            if (fixedCount == 0) return xlsxBytes;

            // The entry is deleted and recreated instead of rewritten in place, so a shorter new
            // styles.xml cannot leave stale trailing bytes from the old one.
            entry.Delete();
            var replacement = archive.CreateEntry("xl/styles.xml");
            using var outStream = replacement.Open();
            // This writes no added indentation or line breaks into the saved part.
            styles.Save(outStream, SaveOptions.DisableFormatting);
        }
        catch (Exception ex)
        {
            // A malformed zip or malformed XML lands here, and the caller gets the input bytes
            // unchanged.
            logger?.LogWarning(ex, "[SAVE FIX] dxf shape repair failed; returning EJ2 output as-is");
            return xlsxBytes;
        }

        if (fixedCount > 0)
            logger?.LogInformation("[SAVE FIX] repaired {Count} dxf(s) with EJ2-misplaced font color",
                fixedCount);
        // src is read only after the archive above has been disposed.
        return src.ToArray();
    }

    /// <summary>
    /// True when this dxf had its fill colour moved into the font (and its fill flattened or dropped);
    /// false for a dxf that was deliberately left alone.
    /// </summary>
    private static bool FixOneDxf(XElement dxf, XNamespace ns)
    {
        var font = dxf.Element(ns + "font");
        var fill = dxf.Element(ns + "fill");
        if (font == null || fill == null)
            return false; // not a text-colour dxf: no font to receive a colour / no fill to move or drop
        if (font.Element(ns + "color") != null)
            return false; // the font already states its colour

        var patternFill = fill.Element(ns + "patternFill");
        if (patternFill == null)
            return false; // a gradient fill is not the defect shape; leave it alone

        var fgColor = patternFill.Element(ns + "fgColor");
        if (fgColor == null)
            return false; // nothing to move

        string? rgb = fgColor.Attribute("rgb")?.Value;
        if (string.IsNullOrEmpty(rgb))
            return false; // theme/indexed colour refs carry no rgb; moving one is not this defect

        // 1. The font gets the text colour EJ2 meant, appended as the font's <color> child.
        font.Add(new XElement(ns + "color", new XAttribute("rgb", rgb)));

        // 2. The fill is flattened or dropped. A missing or white bgColor carries no band, so the
        //    fill is removed entirely; a real bgColor is mirrored onto fgColor with a solid pattern.
        var bgColor = patternFill.Element(ns + "bgColor");
        // A bgColor that has only a theme or indexed reference yields no rgb and is treated like a
        // missing one, so the fill is dropped.
        string? bg = bgColor?.Attribute("rgb")?.Value;
        if (string.IsNullOrEmpty(bg) || IsEffectivelyWhite(bg))
            fill.Remove();
        else
        {
            // Example: fgColor FFFF0000 with bgColor FFFFFF00 gives font colour FFFF0000 and a
            // solid FFFFFF00 fill.
            patternFill.SetAttributeValue("patternType", "solid");
            fgColor.SetAttributeValue("rgb", bg);
        }
        return true;
    }

    /// <summary>
    /// True when an ARGB value reads as white — each RGB channel > 240. Accepts 6-hex (RGB) or
    /// 8-hex (ARGB, alpha ignored); a malformed value is NOT white (the caller keeps the fill).
    /// </summary>
    private static bool IsEffectivelyWhite(string rgb)
    {
        // Example: "FFF5F5F5" becomes "F5F5F5", and 245 > 240 on every channel, so it counts as
        // white. "FFF0F0F0" does not, because 240 is not above 240.
        if (rgb.Length == 8) rgb = rgb.Substring(2); // drop the alpha pair; keep RGB
        if (rgb.Length != 6) return false;
        // Non-hex characters make TryParse fail, so the method returns false.
        return byte.TryParse(rgb.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte r)
            && byte.TryParse(rgb.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte g)
            && byte.TryParse(rgb.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte b)
            && r > 240 && g > 240 && b > 240;
    }
}
