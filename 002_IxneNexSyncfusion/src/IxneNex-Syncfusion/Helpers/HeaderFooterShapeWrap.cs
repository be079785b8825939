using System.Collections.Generic;
using Syncfusion.DocIO.DLS;

namespace ValreDor.Helpers;

/// <summary>
/// Sets floating text boxes, shapes and pictures in the footers of each section to
/// in-front-of-text wrapping when their current wrapping reserves layout space.
/// </summary>
public static class HeaderFooterShapeWrap
{
    /// <returns>The number of header/footer objects rewritten.</returns>
    public static int RelaxHeaderFooterShapes(WordDocument doc)
    {
        // Only the three footer kinds of each section are visited; headers are left as they are.
        if (doc is null) return 0;

        var changed = 0;
        // Reference identity, so an entity reached twice, once through a text body and once
        // through composite children, is handled only once.
        var seen    = new HashSet<Entity>(ReferenceEqualityComparer.Instance);

        foreach (WSection section in doc.Sections)
        {
            WHeadersFooters hf = section.HeadersFooters;
            HeaderFooter[] parts = { hf.Footer, hf.FirstPageFooter, hf.EvenFooter };

            foreach (HeaderFooter part in parts)
            {
                if (part is null) continue;
                foreach (Entity entity in Walk(part))
                {
                    if (seen.Add(entity)) changed += Relax(entity);
                }
            }
        }
        return changed;
    }

    private static int Relax(Entity entity)
    {
        // Only the first matching case applies. Any other entity type, or a wrap that reserves no
        // space, counts 0.
        switch (entity)
        {
            case WTextBox     tb when ReservesSpace(tb.TextBoxFormat.TextWrappingStyle):
                tb.TextBoxFormat.TextWrappingStyle = TextWrappingStyle.InFrontOfText;
                return 1;

            case Shape         sh when ReservesSpace(sh.WrapFormat.TextWrappingStyle):
                sh.WrapFormat.TextWrappingStyle = TextWrappingStyle.InFrontOfText;
                return 1;

            case WPicture      pic when ReservesSpace(pic.TextWrappingStyle):
                pic.TextWrappingStyle = TextWrappingStyle.InFrontOfText;
                return 1;

            default:
                return 0;
        }
    }

    /// <summary>
    /// These four wraps make body text flow around the object. Inline, InFrontOfText and Behind do
    /// not.
    /// </summary>
    private static bool ReservesSpace(TextWrappingStyle style) => style is
        TextWrappingStyle.Square  or TextWrappingStyle.Tight   or
        TextWrappingStyle.TopAndBottom or TextWrappingStyle.Through;

    /// <summary>
    /// Enumerates <paramref name="entity"/> and everything nested below it, including
    /// the bodies of shapes and text boxes.
    /// </summary>
    private static IEnumerable<Entity> Walk(Entity entity)
    {
        // The parent is yielded before its children. The walk is lazy and only changes wrap
        // styles, so the tree stays stable while it is enumerated.
        yield return entity;

        // Text boxes / shapes own a TextBody of their own.
        WTextBody? textBody = entity switch { Shape sh => sh.TextBody, WTextBox tb => tb.TextBoxBody, _ => null };
        if (textBody is not null)
        {
            foreach (Entity child in textBody.ChildEntities)
                foreach (Entity e in Walk(child)) yield return e;
        }

        if (entity is ICompositeEntity composite)
        {
            foreach (Entity child in composite.ChildEntities)
                foreach (Entity e in Walk(child)) yield return e;
        }
    }
}
