// Stand-in for Syncfusion's XlsIO library: the font-substitution event that the
// XlsIORenderer stand-in raises for each font it does not have.
namespace Syncfusion.XlsIO.Implementation;

public delegate void SubstituteFontEventHandler(object sender, SubstituteFontEventArgs args);

public class SubstituteFontEventArgs : EventArgs
{
    internal SubstituteFontEventArgs(string originalFontName)
    {
        OriginalFontName = originalFontName;
    }

    public string OriginalFontName { get; }

    public string? AlternateFontName { get; set; }

    public Stream? AlternateFontStream { get; set; }
}
