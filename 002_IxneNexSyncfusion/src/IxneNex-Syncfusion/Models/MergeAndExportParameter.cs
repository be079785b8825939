namespace ValreDor.Models;

/// <summary>
/// Request body for the mergeAndExport endpoint, with optional password, watermark
/// (<see cref="WatermarkText"/>), embedded page images (<see cref="Images"/>), and
/// letterhead (<see cref="LogoBase64"/>, <see cref="LogoMimeType"/>).
/// </summary>
public class MergeAndExportParameter
{
    public string Sfdt { get; set; } = string.Empty;
    public List<Dictionary<string, string>> Rows { get; set; } = new();
    public string OutputFormat { get; set; } = "pdf";
    public string FileName { get; set; } = "Document";

    /// <summary>
    /// Optional password for the exported document.
    /// </summary>
    public string? Password { get; set; }

    /// <summary>
    /// Optional watermark text for the exported document.
    /// </summary>
    public string? WatermarkText { get; set; }

    /// <summary>
    /// Optional embedded page images.
    /// </summary>
    public List<TemplateImagePayload>? Images { get; set; }

    /// <summary>
    /// Optional letterhead content (Base64-encoded image) shown as the letter logo.
    /// </summary>
    public string? LogoBase64 { get; set; }

    /// <summary>
    /// Optional letterhead content MIME type (for example <c>image/png</c> or
    /// <c>image/jpeg</c>). Paired with <see cref="LogoBase64"/>.
    /// </summary>
    public string? LogoMimeType { get; set; }
}

/// <summary>
/// One image entry carried with a merge request.
/// </summary>
public class TemplateImagePayload
{
    public string Name { get; set; } = string.Empty;
    public string Base64 { get; set; } = string.Empty;
    public string MimeType { get; set; } = string.Empty;
}
