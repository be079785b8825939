using Syncfusion.DocIO.DLS;

namespace ValreDor.Helpers;

/// <summary>
/// Shared traversal of every picture in a document's section bodies and all
/// header/footer variants.
/// </summary>
public static class PictureTraversal
{
    /// <summary>
    /// Every <see cref="WPicture"/> in every section's body and header/footer variants,
    /// including pictures nested in composite entities.
    /// </summary>
    public static IEnumerable<WPicture> CollectAllPictures(WordDocument doc)
    {
        // The walk is lazy: the document is read only as the caller enumerates.
        foreach (WSection section in doc.Sections)
        {
            foreach (WPicture picture in WalkBody(section.Body))
                yield return picture;

            WHeadersFooters hf = section.HeadersFooters;
            // All six header/footer variants are visited, and any that are null are skipped.
            HeaderFooter?[] parts = { hf.Header, hf.Footer, hf.FirstPageHeader,
                                      hf.FirstPageFooter, hf.EvenHeader, hf.EvenFooter };
            foreach (HeaderFooter? part in parts)
            {
                if (part is null) continue;
                foreach (WPicture picture in WalkBody(part))
                    yield return picture;
            }
        }
    }

    private static IEnumerable<WPicture> WalkBody(WTextBody? body)
    {
        if (body is null) yield break;
        foreach (Entity entity in body.ChildEntities)
            foreach (WPicture picture in WalkEntity(entity))
                yield return picture;
    }

    private static IEnumerable<WPicture> WalkEntity(Entity entity)
    {
        // A picture is returned without looking inside it.
        if (entity is WPicture direct)
        {
            yield return direct;
            yield break;
        }
        // Composite entities are walked recursively, and any entity that is neither a picture nor
        // composite yields nothing.
        if (entity is ICompositeEntity composite)
        {
            foreach (Entity child in composite.ChildEntities)
                foreach (WPicture picture in WalkEntity(child))
                    yield return picture;
        }
    }
}
