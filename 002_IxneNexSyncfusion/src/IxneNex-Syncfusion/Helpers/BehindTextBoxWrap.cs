/*
 * Walks every section body and the six header and footer bodies of a Word document, descending
 * into shape and text box bodies and into composite children. Where a text box's own wrapping
 * style is InFrontOfText but its inner shape wraps Behind, it sets the text box's style to Behind.
 * The inner shape is read by reflection from a property named Shape. SyncBehindTextBoxes drives
 * the walk, Walk yields entities lazily, and Sync does the single check and set.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using Syncfusion.DocIO.DLS;

namespace ValreDor.Helpers;

public static class BehindTextBoxWrap
{
    // A text box can report InFrontOfText while its inner shape is Behind.
    // Align the text-box-side style with the inner shape's wrap.

    private static readonly PropertyInfo? InnerShapeProperty =
        typeof(WTextBox).GetProperty("Shape", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

    /// <summary>
    /// Set TextBoxFormat.TextWrappingStyle to Behind whenever it is InFrontOfText
    /// and the inner shape is Behind. Returns the number of WTextBoxes whose style
    /// was corrected.
    /// </summary>
    public static int SyncBehindTextBoxes(WordDocument doc)
    {
        // If the reflected Shape property was not found, the method returns 0 without walking or
        // changing anything.
        if (doc is null || InnerShapeProperty is null) return 0;

        int mismatches = 0;
        // Reference equality keeps one entry per object, so a text box reached twice is synced and
        // counted only once.
        var seen = new HashSet<Entity>(ReferenceEqualityComparer.Instance);
        foreach (WSection section in doc.Sections)
        {
            WHeadersFooters hf = section.HeadersFooters;
            WTextBody[] bodies =
            {
                section.Body,
                hf.Header, hf.Footer,
                hf.FirstPageHeader, hf.FirstPageFooter,
                hf.EvenHeader, hf.EvenFooter
            };

            foreach (WTextBody? body in bodies)
            {
                // Header and footer bodies that are null are skipped.
                if (body is null) continue;
                foreach (Entity entity in Walk(body))
                {
                    if (entity is not WTextBox textBox) continue;
                    if (!seen.Add(textBox)) continue;
                    if (Sync(textBox)) mismatches++;
                }
            }
        }
        return mismatches;
    }

    private static bool Sync(WTextBox textBox)
    {
        if (textBox.TextBoxFormat.TextWrappingStyle != TextWrappingStyle.InFrontOfText)
            return false;
        // A null value, or a value that is not a Shape, leaves the style unchanged.
        if (InnerShapeProperty!.GetValue(textBox) is not Shape inner)
            return false;
        if (inner.WrapFormat.TextWrappingStyle != TextWrappingStyle.Behind)
            return false;

        textBox.TextBoxFormat.TextWrappingStyle = TextWrappingStyle.Behind;
        return true;
    }

    private static IEnumerable<Entity> Walk(Entity entity)
    {
        yield return entity;

        // Shapes and text boxes hold their contents in a text body, which is walked before any
        // composite children. Other entity types have no body here.
        WTextBody? body = entity switch
        {
            Shape shape => shape.TextBody,
            WTextBox tb => tb.TextBoxBody,
            _ => null
        };
        if (body is not null)
        {
            foreach (Entity child in body.ChildEntities)
                foreach (Entity nested in Walk(child))
                    yield return nested;
        }

        if (entity is ICompositeEntity composite)
        {
            foreach (Entity child in composite.ChildEntities)
                foreach (Entity nested in Walk(child))
                    yield return nested;
        }
    }
}
