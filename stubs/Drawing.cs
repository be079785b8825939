// Stand-in for Syncfusion.Drawing: the colour and image types that the XlsIO stand-in
// hands on to EPPlus (System.Drawing underneath).
namespace Syncfusion.Drawing;

public readonly struct Color
{
    internal Color(System.Drawing.Color value)
    {
        Value = value;
    }

    internal System.Drawing.Color Value { get; }

    public bool IsEmpty => Value.IsEmpty;

    public byte A => Value.A;

    public byte R => Value.R;

    public byte G => Value.G;

    public byte B => Value.B;

    // A colour that matches a named one reads by its name, as "Color [Red]".
    public override string ToString()
    {
        int argb = Value.ToArgb();
        var named = Enum.GetValues<System.Drawing.KnownColor>().Select(System.Drawing.Color.FromKnownColor)
            .FirstOrDefault(known => !known.IsSystemColor && known.ToArgb() == argb);
        return (named.IsEmpty || Value.IsEmpty ? Value : named).ToString();
    }
}

public sealed class Image
{
    private Image(System.Drawing.Image picture)
    {
        Picture = picture;
    }

    internal System.Drawing.Image Picture { get; }

    public static Image FromStream(Stream stream) => new(System.Drawing.Image.FromStream(stream));
}
