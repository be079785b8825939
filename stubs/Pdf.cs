// Stand-in for Syncfusion.Pdf: the document that the XlsIORenderer stand-in lays out.
namespace Syncfusion.Pdf;

public class PdfDocument
{
    private byte[] content;

    internal PdfDocument(byte[] content)
    {
        this.content = content;
    }

    public void Save(Stream stream) => stream.Write(content);

    public void Close() => content = Array.Empty<byte>();
}
