// Stand-in for Syncfusion's DocIO and EJ2 DocumentEditor libraries, holding only what
// DocumentMethods uses. DocIO is a whole document engine: WordDocument here is a plain
// stand-in that keeps the document's bytes. The assembly embeds the blank placeholder
// image "ImageNotFound.jpg" that DocumentMethods looks up beside WordDocument.
namespace Syncfusion.DocIO
{
    public enum FormatType
    {
        Doc,
        Docx,
        Dotx,
        Html,
        Markdown,
        ODT,
        Rtf,
        Txt,
        Word2007Macro,
        Word6,
        WordML,
        WordTemplate,
    }
}

namespace Syncfusion.DocIO.DLS
{
    public class WordDocument
    {
        private readonly MemoryStream content = new();

        public WordDocument(Stream stream, FormatType type)
        {
            stream.CopyTo(content);
        }
    }

    public class SubstituteFontEventArgs : EventArgs
    {
        internal SubstituteFontEventArgs(string originalFontName)
        {
            OriginalFontName = originalFontName;
        }

        public string OriginalFontName { get; }

        public string? AlternateFontName { get; set; }
    }
}

namespace Syncfusion.EJ2.DocumentEditor
{
    public enum FormatType
    {
        Doc,
        Docx,
        Html,
        Rtf,
        Txt,
        WordML,
    }

    public class MetafileImageParsedEventArgs : EventArgs
    {
        internal MetafileImageParsedEventArgs(Stream metafileStream, bool isMetafile)
        {
            MetafileStream = metafileStream;
            IsMetafile = isMetafile;
        }

        public bool IsMetafile { get; }

        public Stream MetafileStream { get; }

        public Stream? ImageStream { get; set; }
    }
}
