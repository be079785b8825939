using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Syncfusion.DocIO;
using Syncfusion.DocIO.DLS;

namespace ValreDor.Helpers
{
    /// <summary>
    /// Captured layout of a picture before it was swapped for a MERGEFIELD,
    /// so it can be restored on the merged image.
    /// </summary>
    public class SavedPictureLayout
    {
        public float Width { get; set; }
        public float Height { get; set; }
        public HorizontalOrigin HorizontalOrigin { get; set; }
        public VerticalOrigin VerticalOrigin { get; set; }
        public float HorizontalPosition { get; set; }
        public float VerticalPosition { get; set; }
        public TextWrappingStyle TextWrappingStyle { get; set; }
        public int Rotation { get; set; }
    }

    /// <summary>
    /// Dynamic image substitution: a placeholder picture whose alternative text starts
    /// with the dynamic prefix is replaced by an Image: MERGEFIELD for its column, carrying
    /// a GUID marker in TextBefore. The merge handler supplies the per-record image and tags
    /// the merged picture with the marker; the restore pass then reapplies the placeholder's
    /// saved size, position, wrapping and rotation.
    /// </summary>
    public static class DynamicImageSubstitution
    {
        /// <summary>
        /// Matched with ordinal, case-sensitive comparison. The text after the prefix holds an
        /// optional rotation token and the column name.
        /// </summary>
        public const string DynamicPrefix = "ixnenex:dynamic:";
        /// <summary>
        /// This does not start with DynamicPrefix, so a picture tagged after the merge is not
        /// matched again by PrepareDocument.
        /// </summary>
        public const string RestoredPrefix = "ixnenex:restored:";

        // Replaces each matched picture with an Image: MERGEFIELD in the same position.
        // Returns key = GUID marker, value = captured layout of the replaced picture.
        public static Dictionary<string, SavedPictureLayout> PrepareDocument(WordDocument doc, List<string> warnings = null)
        {
            var saved = new Dictionary<string, SavedPictureLayout>();
            // ToList materialises the matches before the loop removes pictures from their
            // paragraphs, so the traversal is not altered while it is being enumerated.
            var matches = PictureTraversal.CollectAllPictures(doc)
                .Where(p => p.AlternativeText != null && p.AlternativeText.StartsWith(DynamicPrefix, StringComparison.Ordinal))
                .ToList();
            foreach (var pic in matches)
            {
                string raw = pic.AlternativeText.Substring(DynamicPrefix.Length).Trim();
                // The rotation goes into the saved layout. Only the remaining column name reaches
                // the field code.
                int rotation = PictureRotation.ParseRotationToken(raw, out string colName);
                string safe = colName.Trim();
                // A blank column name leaves the placeholder picture in place, with no warning.
                if (string.IsNullOrEmpty(safe)) continue;

                // The name is written into the field code unescaped, so quotes, backslashes and
                // control characters are rejected rather than escaped.
                if (ContainsFieldCodeBreakingChars(safe))
                {
                    warnings?.Add($"Dynamic image column name '{safe}' contains unsupported characters and was skipped");
                    continue;
                }

                // Each placeholder gets its own key, so two placeholders for the same column keep
                // separate layouts. The "N" format is 32 hex digits without hyphens.
                string id = Guid.NewGuid().ToString("N");
                saved[id] = new SavedPictureLayout
                {
                    Width = pic.Width,
                    Height = pic.Height,
                    HorizontalOrigin = pic.HorizontalOrigin,
                    VerticalOrigin = pic.VerticalOrigin,
                    HorizontalPosition = pic.HorizontalPosition,
                    VerticalPosition = pic.VerticalPosition,
                    TextWrappingStyle = pic.TextWrappingStyle,
                    Rotation = rotation
                };
                var paragraph = pic.OwnerParagraph;
                // Read before removal. Later siblings shift down by one, so inserting at slot puts
                // the field exactly where the picture was.
                int slot = paragraph.ChildEntities.IndexOf(pic);
                paragraph.ChildEntities.Remove(pic);
                // AppendField may add more than one entity, so the added block is measured by the
                // change in count.
                int countBefore = paragraph.ChildEntities.Count;
                var field = (WMergeField)paragraph.AppendField("Image:" + safe, FieldType.FieldMergeField);
                // Carries the marker through the merge to the MergeImageField handler.
                field.TextBefore = id;
                // Move every entity the append added so the field sits in the old
                // picture's slot, not at the end of the paragraph.
                int appended = paragraph.ChildEntities.Count - countBefore;
                // Example: [A, pic, B] gives slot 1. After removal and append this is [A, B, f1,
                // f2, f3], and it becomes [A, f1, f2, f3, B]. If the picture was last, slot equals
                // countBefore and the block is already in place. If it was not found, slot is -1.
                if (appended > 0 && slot >= 0 && slot < countBefore)
                {
                    var block = new List<Entity>(appended);
                    for (int i = 0; i < appended; i++)
                    {
                        block.Add(paragraph.ChildEntities[countBefore + i]);
                    }
                    // Removing from the end keeps the lower indices valid.
                    for (int i = paragraph.ChildEntities.Count - 1; i >= countBefore; i--)
                    {
                        paragraph.ChildEntities.RemoveAt(i);
                    }
                    for (int i = 0; i < block.Count; i++)
                    {
                        paragraph.ChildEntities.Insert(slot + i, block[i]);
                    }
                }
            }
            return saved;
        }

        private static bool ContainsFieldCodeBreakingChars(string colName)
        {
            foreach (char c in colName)
            {
                // Below 0x20 covers tab, newline and the other control characters.
                if (c == '"' || c == '\\' || c < 0x20)
                {
                    return true;
                }
            }
            return false;
        }

        // Per-record image resolution from the supplied image library; a missing or
        // failing image is replaced by a transparent pixel and reported in warnings.
        // The GUID marker from the field's TextBefore is moved to the picture's
        // AlternativeText for the restore pass.
        public static MergeImageFieldEventHandler WireImageEvent(WordDocument doc, IReadOnlyDictionary<string, byte[]> imagesDict, List<string> warnings)
        {
            MergeImageFieldEventHandler handler = (sender, args) =>
            {
                // Trimmed so surrounding whitespace in the data does not miss a library key. A
                // null or blank value gets a transparent pixel with no warning.
                string key = args.FieldValue?.ToString()?.Trim();
                try
                {
                    if (string.IsNullOrEmpty(key))
                    {
                        args.ImageStream = TransparentPixel.NewStream();
                    }
                    else if (!imagesDict.TryGetValue(key, out var imgBytes))
                    {
                        args.ImageStream = TransparentPixel.NewStream();
                        warnings.Add($"Image '{key}' not found in template library");
                    }
                    else
                    {
                        args.ImageStream = new MemoryStream(imgBytes);
                    }
                }
                catch (Exception ex)
                {
                    args.ImageStream = TransparentPixel.NewStream();
                    warnings.Add($"Image '{key}' failed to load: {ex.Message}");
                }

                // Runs whichever branch supplied the image, so pictures that received a
                // transparent pixel still get their saved layout back.
                string marker = args.CurrentMergeField?.TextBefore;
                if (!string.IsNullOrEmpty(marker) && args.Picture != null)
                {
                    args.Picture.AlternativeText = RestoredPrefix + marker;
                }
                // Clear the marker once it has been consumed.
                if (args.CurrentMergeField != null)
                {
                    args.CurrentMergeField.TextBefore = string.Empty;
                }
            };
            doc.MailMerge.MergeImageField += handler;
            // Returned so the caller can detach it with -= once the merge is done.
            return handler;
        }

        // Restore stage: reapply each picture's saved layout to the merged picture,
        // matching by the RestoredPrefix-tagged GUID marker in AlternativeText
        // (set by the merge handler above). The marker is consumed by clearing AlternativeText.
        public static void RestoreLayoutFromMarkers(WordDocument doc, Dictionary<string, SavedPictureLayout> saved)
        {
            foreach (var pic in PictureTraversal.CollectAllPictures(doc))
            {
                string alt = pic.AlternativeText;
                if (string.IsNullOrEmpty(alt) || !alt.StartsWith(RestoredPrefix, StringComparison.Ordinal))
                {
                    continue;
                }
                string id = alt.Substring(RestoredPrefix.Length);
                // Ids absent from saved, such as those from another PrepareDocument call, keep
                // their alternative text.
                if (saved.TryGetValue(id, out var sl))
                {
                    ApplySizeWithinBoxPreservingAspectRatio(pic, sl.Width, sl.Height);
                    pic.HorizontalOrigin = sl.HorizontalOrigin;
                    pic.VerticalOrigin = sl.VerticalOrigin;
                    pic.HorizontalPosition = sl.HorizontalPosition;
                    pic.VerticalPosition = sl.VerticalPosition;
                    pic.TextWrappingStyle = sl.TextWrappingStyle;
                    // A rotation of 0 leaves the merged picture's own rotation as it is instead of
                    // resetting it.
                    if (sl.Rotation != 0)
                    {
                        pic.Rotation = sl.Rotation;
                    }
                    // Marker consumed.
                    pic.AlternativeText = string.Empty;
                }
            }
        }

        // Uniformly scales the merged image to fit within the frame recorded from the
        // original placeholder, keeping its aspect ratio. Without a usable box or
        // natural size, the picture is set to the box size directly.
        public static void ApplySizeWithinBoxPreservingAspectRatio(WPicture pic, float boxWidth, float boxHeight)
        {
            // A degenerate box is copied through as is, even when it is zero or negative.
            if (boxWidth <= 0f || boxHeight <= 0f)
            {
                pic.Width = boxWidth;
                pic.Height = boxHeight;
                return;
            }

            float naturalWidth = pic.Width;
            float naturalHeight = pic.Height;
            if (naturalWidth <= 0f || naturalHeight <= 0f)
            {
                pic.Width = boxWidth;
                pic.Height = boxHeight;
                return;
            }

            // Example: box 200×100 with natural size 400×400 gives scale min(0.5, 0.25) = 0.25, so
            // 100×100. The scale can exceed 1, so small images are enlarged.
            float scale = Math.Min(boxWidth / naturalWidth, boxHeight / naturalHeight);
            pic.Width = naturalWidth * scale;
            pic.Height = naturalHeight * scale;
        }
    }
}
