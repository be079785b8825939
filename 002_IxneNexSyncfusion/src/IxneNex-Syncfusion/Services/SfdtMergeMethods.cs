using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Syncfusion.Drawing;
using Syncfusion.DocIO;
using Syncfusion.DocIO.DLS;
using Syncfusion.DocIORenderer;
using Syncfusion.Pdf;
using Newtonsoft.Json;

namespace ValreDor.Helpers
{
    public static class SfdtMergeMethods
    {
        /// <summary>Builds a test SFDT from (mergefield name, display value) pairs via the DocIO
        /// round-trip: DocIO document → DOCX → EJ2 document → SFDT JSON. Only the field names are
        /// written; each field is preceded by a space.</summary>
        public static string BuildTestSfdt(params (string FieldName, string DisplayText)[] fields)
        {
            using var seed = new WordDocument();
            var section = seed.AddSection();
            var paragraph = section.AddParagraph();
            foreach (var (name, _) in fields)
            {
                paragraph.AppendText(" ");
                paragraph.AppendField(name, FieldType.FieldMergeField);
            }
            using var ms = new MemoryStream();
            seed.Save(ms, FormatType.Docx);
            ms.Position = 0;
            using var ej2 = Syncfusion.EJ2.DocumentEditor.WordDocument.Load(ms, Syncfusion.EJ2.DocumentEditor.FormatType.Docx);
            return JsonConvert.SerializeObject(ej2);
        }

        /// <summary>Builds a test SFDT holding ONE merge field whose text runs are coloured with the
        /// given RGB (default the placeholder teal rgb(6,151,158)) and highlighted turquoise.</summary>
        public static string BuildTealTestSfdt(string fieldName,
            int r = 0x06, int g = 0x97, int b = 0x9E)
        {
            using var seed = new WordDocument();
            var section = seed.AddSection();
            var paragraph = section.AddParagraph();
            paragraph.AppendField(fieldName, FieldType.FieldMergeField);
            // Style the text runs of the paragraph with the teal.
            foreach (var child in ((ICompositeEntity)paragraph).ChildEntities)
            {
                if (child is WTextRange t)
                {
                    t.CharacterFormat.TextColor = Color.FromArgb(r, g, b);
                    t.CharacterFormat.HighlightColor = Color.Turquoise;
                }
            }
            using var ms = new MemoryStream();
            seed.Save(ms, FormatType.Docx);
            ms.Position = 0;
            using var ej2 = Syncfusion.EJ2.DocumentEditor.WordDocument.Load(ms, Syncfusion.EJ2.DocumentEditor.FormatType.Docx);
            return JsonConvert.SerializeObject(ej2);
        }

        // SFDT → DocIO: the SFDT is saved to DOCX by Ej2WordGate and loaded into DocIO.
        public static WordDocument SfdtToDocIo(string sfdt)
        {
            using var ms = Ej2WordGate.SaveToDocx(sfdt);
            return new WordDocument(ms, FormatType.Docx);
        }

        /// <summary>Executes one MailMerge.Execute for a single row (field names vs values), then
        /// updates the IF fields and removes the paragraphs the IF fields left empty.</summary>
        private static void MergeRow(WordDocument doc, Dictionary<string, string> row)
        {
            doc.MailMerge.Execute(row.Keys.ToArray(), row.Values.ToArray());
            UpdateIfFields(doc);
            RemoveParagraphsEmptiedByIfFields(doc);
        }

        // When an IF field lives in its own otherwise-empty paragraph, a merge that empties the field
        // leaves one blank paragraph per row. Such a paragraph is removed when it holds an IF field and
        // nothing visible besides empty runs — unless it is the last child of its text body.
        // A paragraph with NO IF field is never touched — static blank filler paragraphs are
        // deliberate layout and must survive.
        public static void RemoveParagraphsEmptiedByIfFields(WordDocument doc)
        {
            var paragraphs = doc.FindAllItemsByProperty(EntityType.Paragraph, null, null);
            if (paragraphs == null) return;
            foreach (var entity in paragraphs)
            {
                if (!(entity is WParagraph p)) continue;
                if (!IsEmptiedByIfField(p)) continue;
                var owner = p.OwnerTextBody;
                if (owner != null && owner.ChildEntities.Count > 1
                    && !ReferenceEquals(owner.ChildEntities[owner.ChildEntities.Count - 1], p))
                    owner.ChildEntities.Remove(p);
            }
        }

        // True iff the paragraph contains at least one IF field, every field is closed, and its content
        // is exclusively field markers, bookmarks and empty runs. A paragraph with a real (non-empty)
        // range outside a field code stays.
        private static bool IsEmptiedByIfField(WParagraph paragraph)
        {
            bool hasIf = false;
            var stack = new Stack<bool>(); // field nesting; top == true → inside a field code
            foreach (var e in paragraph.ChildEntities)
            {
                if (e is WField f)
                {
                    if (f.FieldType == FieldType.FieldIf) hasIf = true;
                    stack.Push(true);
                    continue;
                }
                if (e is WFieldMark fm)
                {
                    switch (fm.Type)
                    {
                        case FieldMarkType.FieldSeparator:
                            if (stack.Count == 0) return false; // separator outside any field: bail
                            stack.Pop();
                            stack.Push(false); // now reading the field result
                            continue;
                        case FieldMarkType.FieldEnd:
                            if (stack.Count == 0) return false; // end outside any field: bail
                            stack.Pop();
                            continue;
                    }
                    if (!stack.Contains(true)) return false; // any other field mark outside a field code
                    continue;
                }
                if (e is BookmarkStart or BookmarkEnd) continue; // bookmarks are not visible content
                if (e is WTextRange tr)
                {
                    if (stack.Contains(true)) continue; // field code text is not displayed
                    if (string.IsNullOrWhiteSpace(tr.Text)) continue; // leftover/empty run
                    return false; // a real visible range — this paragraph is NOT solely a stripped leftover
                }
                // Anything else outside a field code is content: leave the paragraph alone.
                if (!stack.Contains(true)) return false;
            }
            return hasIf && stack.Count == 0;
        }

        /// <summary>Updates every IF field of the document, best-effort: a field whose update
        /// throws is left as it is.</summary>
        public static void UpdateIfFields(WordDocument doc)
        {
            var fields = doc.FindAllItemsByProperty(EntityType.Field, null, null);
            if (fields == null) return;
            foreach (var entity in fields)
            {
                if (entity is WField field && field.FieldType == FieldType.FieldIf)
                {
                    try { field.Update(); }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>Merges every row into one document: the first row is executed on a clone of the
        /// pristine template, and each further row is executed on its own clone of the pristine
        /// template and appended with ImportContent. The caller owns the returned document.</summary>
        public static WordDocument MergeRows(string sfdt, List<Dictionary<string, string>> rows)
        {
            if (rows == null || rows.Count == 0)
                throw new ArgumentException("MergeRows: 'rows' must contain at least one row.", nameof(rows));

            using var pristine = SfdtToDocIo(sfdt);
            var result = pristine.Clone();
            try
            {
                // First row executes directly on the Clone: result already IS the final document.
                MergeRow(result, rows[0]);

                for (int i = 1; i < rows.Count; i++)
                {
                    // The throwaway clone is disposed deterministically when the using block exits.
                    using (var mergedDelta = pristine.Clone())
                    {
                        MergeRow(mergedDelta, rows[i]);
                        result.ImportContent(mergedDelta, ImportOptions.UseDestinationStyles);
                    }
                }
            }
            catch { result.Dispose(); throw; }

            return result;
        }

        /// <summary>MergeRows with image support, used by MergeAndExport. Each row is merged on its
        /// own clone of the pristine template: the tagged logo is substituted, dynamic images are
        /// prepared and fed through the MergeImageField handler with <paramref name="imagesDict"/>,
        /// and their layout is restored after the merge. Missing markers add to
        /// <paramref name="warnings"/>.</summary>
        private static WordDocument MergeRowsWithImages(
            string sfdt,
            List<Dictionary<string, string>> rows,
            IReadOnlyDictionary<string, byte[]> imagesDict,
            byte[]? logoBytes,
            List<string> warnings)
        {
            if (rows == null || rows.Count == 0)
                throw new ArgumentException("MergeRowsWithImages: 'rows' must contain at least one row.", nameof(rows));

            bool sfdtHasDynamicMarker =
                sfdt.Contains("\"at\":\"ixnenex:dynamic:", StringComparison.Ordinal)
                || sfdt.Contains("\"alternativeText\":\"ixnenex:dynamic:", StringComparison.Ordinal);
            bool sfdtHasLogoMarker = logoBytes?.Length > 0
                && (sfdt.Contains("\"at\":\"ixnenex:logo\"", StringComparison.Ordinal)
                    || sfdt.Contains("\"alternativeText\":\"ixnenex:logo\"", StringComparison.Ordinal));

            var pristine = SfdtToDocIo(sfdt);
            // Logo substitution, PrepareDocument, Execute and RestoreLayoutFromMarkers run on a
            // clone per row.
            WordDocument MergeOneDoc(Dictionary<string, string> row)
            {
                var m = pristine.Clone();
                try
                {
                    int logoCount = 0;
                    if (logoBytes is { Length: > 0 })
                    {
                        logoCount = LogoImageSubstitution.ApplyLogo(m, logoBytes);
                        if (logoCount == 0 && sfdtHasLogoMarker)
                        {
                            warnings.Add("Logo marker is present in the SFDT JSON but no tagged "
                                + "pictures were found after SFDT→DOCX conversion — the user's "
                                + "logo will not be substituted in this row.");
                        }
                    }
                    var layouts = DynamicImageSubstitution.PrepareDocument(m, warnings);
                    if (sfdtHasDynamicMarker && layouts.Count == 0)
                    {
                        warnings.Add("Dynamic image marker is present in the SFDT JSON but no tagged "
                            + "pictures were found after SFDT→DOCX conversion — the placeholder image "
                            + "will appear unchanged in the output. Check v32 SFDT shape (imgs/img/at) "
                            + "or sidecar EJ2 version.");
                    }
                    MergeImageFieldEventHandler? layoutHandler = null;
                    try
                    {
                        if (layouts.Count > 0)
                            layoutHandler = DynamicImageSubstitution.WireImageEvent(m, imagesDict, warnings);
                        MergeRow(m, row);
                    }
                    finally
                    {
                        if (layoutHandler != null) m.MailMerge.MergeImageField -= layoutHandler;
                    }
                    if (layouts.Count > 0) DynamicImageSubstitution.RestoreLayoutFromMarkers(m, layouts);
                    return m;
                }
                catch { m.Dispose(); throw; }
            }

            try
            {
                var result = MergeOneDoc(rows[0]);
                try
                {
                    for (int i = 1; i < rows.Count; i++)
                    {
                        using var d = MergeOneDoc(rows[i]);
                        result.ImportContent(d, ImportOptions.UseDestinationStyles);
                    }
                }
                catch { result.Dispose(); throw; }
                return result;
            }
            finally { pristine.Dispose(); }
        }

        /// <summary>Strips placeholder presentation from a DocIO document: text runs in the
        /// placeholder teal lose their text and highlight colour so they surface in normal body/theme
        /// color. Walks the body AND the header/footer sections.</summary>
        public static void StripPlaceholderStyling(WordDocument doc)
        {
            foreach (WSection section in doc.Sections)
            {
                StripBody(section.Body);
                var hf = section.HeadersFooters;
                foreach (var h in new[] { hf.Header, hf.Footer, hf.EvenHeader, hf.EvenFooter, hf.FirstPageHeader, hf.FirstPageFooter })
                    if (h != null) StripBody(h);
            }
        }

        private static void StripBody(WTextBody body)
        {
            foreach (var e in EnumerateEntities(body))
            {
                if (e is WTextRange tr)
                {
                    var c = tr.CharacterFormat.TextColor;
                    if (IsPlaceholderTeal(c))
                    {
                        tr.CharacterFormat.TextColor = Color.Empty;
                        tr.CharacterFormat.HighlightColor = Color.Empty;
                    }
                }
            }
        }

        // Detects the placeholder teal: #047379 = rgb(4,115,121) or #06979E = rgb(6,151,158).
        private static bool IsPlaceholderTeal(Color c)
        {
            return (c.R == 4 && c.G == 115 && c.B == 121)
                || (c.R == 6 && c.G == 151 && c.B == 158);
        }

        private static IEnumerable<Entity> EnumerateEntities(Entity entity)
        {
            yield return entity;
            if (entity is ICompositeEntity composite)
            {
                foreach (Entity child in composite.ChildEntities)
                {
                    foreach (var nested in EnumerateEntities(child))
                    {
                        yield return nested;
                    }
                }
            }
        }

        /// <summary>End-to-end: merge every row (with logo and dynamic images), then export as DOCX
        /// or PDF. When a PDF render lays the body out more than once, the template is re-merged with
        /// its wrapped pictures coerced to each wrap of PdfLayoutGuard.RemediationOrder in turn; the
        /// first render that is laid out once is returned with a warning. If none is, the original
        /// render is returned with a warning. The merged document MUST contain at least one row.</summary>
        public static byte[] MergeAndExport(string sfdt, List<Dictionary<string, string>> rows,
            string outputFormat, string password, string watermarkText,
            IReadOnlyDictionary<string, byte[]> imagesDict,
            byte[]? logoBytes,
            List<string> warnings)
        {
            using var doc = MergeRowsWithImages(sfdt, rows, imagesDict, logoBytes, warnings);
            var bytes = FinishMergeAndExport(doc, outputFormat, password, watermarkText);
            if (outputFormat == "docx" || !PdfLayoutGuard.IsBodyRenderedMoreThanOnce(doc, bytes))
                return bytes; // docx is not paginated by us, and a single render is left alone

            // Remediation is tiered: each wrap is tried in order and verified before escalating.
            Console.WriteLine("[PdfLayoutGuard] body laid out more than once; attempting remediation");
            foreach (var (wrap, label) in PdfLayoutGuard.RemediationOrder)
            {
                string? coerced = PdfLayoutGuard.CoerceWrappedPictures(sfdt, wrap, label);
                if (coerced == null) break; // nothing left to coerce at this tier — escalating cannot help
                // The failed attempts must not leak their render warnings into the result.
                byte[] retried;
                using var again = MergeRowsWithImages(coerced, rows, imagesDict, logoBytes, new List<string>());
                retried = FinishMergeAndExport(again, outputFormat, password, watermarkText);
                if (!PdfLayoutGuard.IsBodyRenderedMoreThanOnce(again, retried))
                {
                    Console.WriteLine($"[PdfLayoutGuard] remediated with wrap={label}");
                    warnings.Add($"This template hits a known defect in the PDF engine that renders the "
                        + $"page twice. Image text wrapping was changed to \"{label}\" so the document "
                        + "stays readable, which may move images slightly. To keep your exact layout, move "
                        + "text-wrapped images out of any floating table in the template.");
                    return retried;
                }
            }
            Console.WriteLine("[PdfLayoutGuard] remediation failed; returning original render");
            warnings.Add("This document may be rendered incorrectly (the page appears to be laid out "
                + "twice) because of a known defect in the PDF engine. Please check the output and "
                + "contact support if it is unreadable.");
            return bytes;
        }

        public static byte[] MergeAndExport(string sfdt, List<Dictionary<string, string>> rows,
            string outputFormat, string password, string watermarkText)
            => MergeAndExport(sfdt, rows, outputFormat, password, watermarkText,
                new Dictionary<string, byte[]>(), null, new List<string>());

        /// <summary>Everything after the merge: rotations, placeholder styling, watermark, save.
        /// Extracted so the layout guard can re-run it on a coerced copy without duplicating the
        /// export.</summary>
        private static byte[] FinishMergeAndExport(WordDocument doc, string outputFormat,
            string password, string watermarkText)
        {
            PictureRotation.ApplyStandaloneRotations(doc);
            StripPlaceholderStyling(doc);

            if (!string.IsNullOrEmpty(watermarkText))
            {
                var watermark = new TextWatermark(watermarkText, "", 0, 0)
                {
                    Layout = WatermarkLayout.Diagonal,
                    Semitransparent = true
                };
                doc.Watermark = watermark;
            }

            using var ms = new MemoryStream();
            if (outputFormat == "docx")
            {
                if (!string.IsNullOrEmpty(password))
                    doc.Protect(Syncfusion.DocIO.ProtectionType.AllowOnlyReading, password);
                doc.Save(ms, Syncfusion.DocIO.FormatType.Docx);
            }
            else
            {
                BehindTextBoxWrap.SyncBehindTextBoxes(doc);
                HeaderFooterShapeWrap.RelaxHeaderFooterShapes(doc);
                PdfRenderGate.Run<object?>(() =>
                {
                    doc.FontSettings.SubstituteFont += DocumentMethods.FontSettings_SubstituteFont;
                    try
                    {
                        using var renderer = new DocIORenderer();
                        renderer.Settings.EmbedFonts = true;
                        if (renderer.Settings.GetType().GetProperty("EmbedCompleteFonts") is { } embedProp)
                            embedProp.SetValue(renderer.Settings, true);
                        using var pdfDoc = renderer.ConvertToPDF(doc);
                        if (!string.IsNullOrEmpty(password))
                        {
                            // UserPassword is the credential a reader enters; the owner password
                            // is derived from it with an "-owner" suffix.
                            pdfDoc.Security.UserPassword = password;
                            pdfDoc.Security.OwnerPassword = password + "-owner";
                        }
                        pdfDoc.Save(ms);
                    }
                    finally
                    {
                        doc.FontSettings.SubstituteFont -= DocumentMethods.FontSettings_SubstituteFont;
                    }
                    return null;
                }, null);
            }
            return ms.ToArray();
        }

    }
}
