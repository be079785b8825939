using Syncfusion.DocIO.DLS;
using Syncfusion.EJ2.DocumentEditor;
using Microsoft.AspNetCore.Http;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System;
using SkiaSharp;
using BitMiracle.LibTiff.Classic;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Threading.Tasks;
using System.Reflection;

namespace ValreDor.Helpers
{
    /// <summary>
    /// Static helpers shared by the document and spreadsheet endpoints. The font caches and the
    /// logged-message set are static, so they are process-wide, shared across threads and never
    /// emptied.
    /// </summary>
    public class DocumentMethods
    {
        // Static HttpClient for font downloads
        private static readonly HttpClient HttpClient = new HttpClient();
        
        // Cache for downloaded fonts
        private static readonly ConcurrentDictionary<string, byte[]> FontCache = new ConcurrentDictionary<string, byte[]>();
        
        // Cache of font names that failed to resolve — avoid re-attempting downloads
        private static readonly ConcurrentDictionary<string, bool> UnresolvableFonts = new ConcurrentDictionary<string, bool>();
        
        // Map of font names to download URLs
        private static readonly Dictionary<string, string> FontUrlMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Anton"] = "https://raw.githubusercontent.com/google/fonts/main/ofl/anton/Anton-Regular.ttf",
            ["Arimo"] = "https://raw.githubusercontent.com/google/fonts/main/ofl/arimo/Arimo%5Bwght%5D.ttf",
            ["Caladea"] = "https://raw.githubusercontent.com/google/fonts/main/ofl/caladea/Caladea-Regular.ttf",
            ["Cantarell"] = "https://raw.githubusercontent.com/google/fonts/main/ofl/cantarell/Cantarell-Regular.ttf",
            ["Carlito"] = "https://raw.githubusercontent.com/google/fonts/main/ofl/carlito/Carlito-Regular.ttf",
            ["Caveat"] = "https://raw.githubusercontent.com/google/fonts/main/ofl/caveat/Caveat%5Bwght%5D.ttf",
            ["Cousine"] = "https://raw.githubusercontent.com/google/fonts/main/ofl/cousine/Cousine-Regular.ttf",
            ["Gelasio"] = "https://raw.githubusercontent.com/google/fonts/main/ofl/gelasio/Gelasio%5Bwght%5D.ttf",
            ["Playfair Display SC"] = "https://raw.githubusercontent.com/google/fonts/main/ofl/playfairdisplaysc/PlayfairDisplaySC-Regular.ttf",
            ["Tinos"] = "https://raw.githubusercontent.com/google/fonts/main/ofl/tinos/Tinos-Regular.ttf",
            ["DejaVu Sans"] = "https://unpkg.com/dejavu-fonts-ttf@2.37.3/ttf/DejaVuSans.ttf",
            
        };

        // Maps common proprietary fonts to freely available substitutes
        private static readonly Dictionary<string, string> FontFallbackMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Arial"] = "Arimo",
            ["ArialMT"] = "Arimo",
            ["Arial Narrow"] = "Liberation Sans Narrow",
            ["Verdana"] = "DejaVu Sans",
            ["Calibri"] = "Carlito",
            ["Cambria"] = "Caladea",
            ["Candara"] = "Cantarell",
            ["Georgia"] = "Gelasio",
            ["Impact"] = "Anton",
            ["Times New Roman"] = "Tinos",
            ["Aptos"] = "Carlito",
            ["Aptos Display"] = "Carlito",
            ["Aptos Narrow"] = "Liberation Sans Narrow",
            ["Aptos Serif"] = "Tinos",
            ["Aptos Mono"] = "Cousine",
            ["Algerian"] = "Playfair Display SC",
            ["Courier New"] = "Cousine",
            ["Segoe Script"] = "Caveat",
            ["Segoe UI"] = "Carlito",
            ["Ubuntu"] = "Carlito",
            ["CarolinaBar-B39"] = "Libre Barcode 39"
        };

        // One-shot guard for console font substitution messages.
        private static readonly ConcurrentDictionary<string, byte> LoggedFontSubstitutions = new ConcurrentDictionary<string, byte>();

        // Default families for names that no explicit mapping matched.
        private const string DefaultSansFallback = "Carlito";
        /// <summary>
        /// All three defaults are keys of FontUrlMap, so GetFontData can download them when the
        /// font directory lacks the file.
        /// </summary>
        private const string DefaultSerifFallback = "Tinos";
        private const string DefaultMonospaceFallback = "Cousine";

        /// <summary>
        /// Substring hints matched against the lower-cased name. They are consulted only after the
        /// monospace hints and the "sans" check.
        /// </summary>
        private static readonly string[] SerifNameHints = new[]
        {
            "serif", "times", "roman", "georgia", "garamond", "cambria", "palatino", "antiqua",
            "baskerville", "caslon", "bodoni", "didot", "minion", "slab", "book antiqua",
            "bookman", "schoolbook", "cochin", "utopia", "sabon"
        };

        /// <summary>
        /// Substring hints, so "consol" also matches "Consolas" and "mono" matches any name
        /// containing it.
        /// </summary>
        private static readonly string[] MonospaceNameHints = new[]
        {
            "mono", "consol", "courier", "typewriter"
        };

        // Families known to resolve; the name-family fallback below leaves them alone.
        private static readonly string[] InstalledFamilies = new[]
        {
            "arimo", "tinos", "cousine", "carlito", "caladea", "cantarell", "gelasio",
            "anton", "caveat", "playfair display", "dejavu", "liberation", "libre barcode"
        };

        // Symbol-font name markers excluded from the fallback -- substituting a text
        // font for a symbol font would replace its symbols with letters.
        private static readonly string[] SymbolFamilyHints = new[]
        {
            "wingding", "webding", "symbol", "marlett", "dingbat", "monotype sorts",
            "mdl2", "fluent icons", "material icons", "font awesome"
        };

        /// <summary>
        /// Every non-metafile image that reaches this handler goes through the TIFF decoder.
        /// </summary>
        public static void OnMetafileImageParsed(object sender, MetafileImageParsedEventArgs args)
        {
            //Handled the metafile images.
            if (args.IsMetafile)
            {
                //Converts the Metafile to raster image.                 
                args.ImageStream = ConvertMetafileToRasterImage(args.MetafileStream);
            }
            else
            {               
                // If user has the tiff images, convert to corresponding png images because png image can be directly rendered into the pdf.
                args.ImageStream = TiffToPNG(args.MetafileStream);
            }
        }

        // Converts path with file name to Formattype
        public static FormatType GetFormatType(string fileName)
        {
            // Takes the text after the last dot: "a.b.docx" gives "docx". A name with no dot, or
            // one ending in a dot, gives "" and throws.
            int index = fileName.LastIndexOf('.');  
            string type = index > -1 && index < fileName.Length - 1 ?   
                fileName.Substring(index + 1) : "";
            if (string.IsNullOrEmpty(type))
            {
                throw new NotSupportedException("EJ2 Document editor does not support this file format.");
            }
            // Templates and macro-enabled variants all load as plain Docx in the editor, so that
            // distinction is lost here.
            switch (type.ToLower())
                {
                    case "dotx":
                    case "dotm":
                    case "docx":
                    case "docm":
                        return FormatType.Docx;
                    case "dot":
                    case "doc":
                        return FormatType.Doc;
                    case "rtf":
                        return FormatType.Rtf;
                    case "txt":
                        return FormatType.Txt;
                    case "xml":
                        return FormatType.WordML;
                    case "html":
                        return FormatType.Html;
                    default:
                        throw new NotSupportedException("EJ2 Document editor does not support this file format.");
                }
        }

        //Converts the path with file name to Formattype
        public static Syncfusion.DocIO.FormatType GetWFormatType(string fileName)
        {
            // Unlike GetFormatType, this keeps dot, docm, dotx and dotm distinct and also accepts
            // md and odt.
            int index = fileName.LastIndexOf('.');
            string type = index > -1 && index < fileName.Length - 1 ? 
                fileName.Substring(index + 1) : "";
            if (string.IsNullOrEmpty(type))
            {
                throw new NotSupportedException("EJ2 Document editor does not support this file format.");
            }
            switch (type.ToLower())
            {
                case "md":
                    return Syncfusion.DocIO.FormatType.Markdown;
                case "dot":
                    return Syncfusion.DocIO.FormatType.Word6;
                case "doc":
                    return Syncfusion.DocIO.FormatType.Doc;
                case "odt":
                    return Syncfusion.DocIO.FormatType.ODT;
                case "rtf":
                    return Syncfusion.DocIO.FormatType.Rtf;
                case "txt":
                    return Syncfusion.DocIO.FormatType.Txt;
                case "xml":
                    return Syncfusion.DocIO.FormatType.WordML;
                case "docx":
                    return Syncfusion.DocIO.FormatType.Docx;
                case "docm":
                    return Syncfusion.DocIO.FormatType.Word2007Macro;
                case "html":
                    return Syncfusion.DocIO.FormatType.Html;
                case "dotx":
                    return Syncfusion.DocIO.FormatType.Dotx;
                case "dotm":
                    return Syncfusion.DocIO.FormatType.WordTemplate;
                default:
                    throw new NotSupportedException("EJ2 Document editor does not support this file format.");
            }
        }

        //Converts to Document as Docio format
        public static Syncfusion.DocIO.FormatType GetDocIoFormatType(Syncfusion.EJ2.DocumentEditor.FormatType type)
        {
            // Only these five formats map. Html and every other editor format throw.
            switch (type)
            {
                case Syncfusion.EJ2.DocumentEditor.FormatType.Docx:
                    return Syncfusion.DocIO.FormatType.Docx;
                case Syncfusion.EJ2.DocumentEditor.FormatType.Doc:
                    return Syncfusion.DocIO.FormatType.Doc;
                case Syncfusion.EJ2.DocumentEditor.FormatType.Rtf:
                    return Syncfusion.DocIO.FormatType.Rtf;
                case Syncfusion.EJ2.DocumentEditor.FormatType.Txt:
                    return Syncfusion.DocIO.FormatType.Txt;
                case Syncfusion.EJ2.DocumentEditor.FormatType.WordML:
                    return Syncfusion.DocIO.FormatType.WordML;
                default:
                    throw new NotSupportedException("DocIO does not support this file format.");
            }
        }
        
        //Gets the string value from the key
        public static string GetValue(IFormCollection data, string key)
        {
            // Returns the first value for the key, or "" when the key is absent or has no values.
            if (data.ContainsKey(key))
            {
                string[] values = (string[])data[key];
                if (values.Length > 0)
                {
                    return values[0];
                }
            }
            return "";
        }

        //Imports the document
        public static Syncfusion.DocIO.DLS.WordDocument GetDocument(IFormCollection data)
        {
            // Requires at least one uploaded file. Only the first file is read.
            Stream inputStream = new MemoryStream();
            data.Files[0].CopyTo(inputStream);
            inputStream.Position = 0;
            // The upload is always parsed as Docx, whatever its file name says.
            Syncfusion.DocIO.DLS.WordDocument document = new Syncfusion.DocIO.DLS.WordDocument(inputStream, Syncfusion.DocIO.FormatType.Docx);
            //Close the input stream
            inputStream.Dispose();
            return document;
        }

        private static void LogFontSubstitutionOnce(string message)
        {
            // TryAdd succeeds only for the first thread to add a given message, so each distinct
            // text is printed once per process.
            if (LoggedFontSubstitutions.TryAdd(message, 0))
            {
                Console.WriteLine(message);
            }
        }

        //Event handler for substituting missing fonts.
        public static void FontSettings_SubstituteFont(object sender, Syncfusion.DocIO.DLS.SubstituteFontEventArgs args)
        {
            // Trimmed here so that the logged name and the lookups see the same text.
            string originalFontName = args.OriginalFontName?.Trim();
            string alternateFontName = ResolveMissingFontFallback(originalFontName);
            // With no fallback the args stay untouched and DocIO keeps its own substitution.
            if (alternateFontName == null)
            {
                return;
            }

            args.AlternateFontName = alternateFontName;

            // The name is set first, so a failed stream lookup still leaves a usable substitute
            // name.
            TrySetAlternateFontStream(args, alternateFontName);

            LogFontSubstitutionOnce("[FontSubstitution] " + originalFontName + " -> " + alternateFontName);
        }

        /// <summary>
        /// Returns the mapped replacement family for <paramref name="originalFontName"/>,
        /// matching the whole name first and then the longest mapped prefix, or null
        /// if no mapping applies.
        /// </summary>
        public static string ResolveFallbackFont(string originalFontName)
        {
            string name = originalFontName?.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            if (FontFallbackMap.TryGetValue(name, out string global))
            {
                return global;
            }

            // Longest key first, so that "Arial Narrow Bold" matches "Arial Narrow" (Liberation
            // Sans Narrow) rather than "Arial" (Arimo).
            foreach (var kv in FontFallbackMap.OrderByDescending(e => e.Key.Length))
            {
                if (name.StartsWith(kv.Key, StringComparison.OrdinalIgnoreCase))
                {
                    return kv.Value;
                }
            }

            return null;
        }

        /// <summary>
        /// Computes the fallback family for a missing font. Mapped names use the
        /// explicit map; installed and symbol families are left alone; other names
        /// get a monospace, sans or serif default based on hints in their name, with
        /// sans as the default. Returns null when no fallback applies.
        /// </summary>
        public static string ResolveMissingFontFallback(string originalFontName)
        {
            // Order matters: explicit map, then installed, symbol, monospace, "sans" and serif
            // checks, then sans. ResolveFallbackFont already returns null for a blank name.
            string name = originalFontName?.Trim();
            string fallback = ResolveFallbackFont(name);
            if (fallback != null)
            {
                return fallback;
            }

            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            // Example: "Arimo Bold" starts with "arimo" and gets null, and so does "Wingdings 2",
            // which contains "wingding".
            string lower = name.ToLowerInvariant();

            // Installed families resolve fine; skip them.
            if (InstalledFamilies.Any(family => lower.StartsWith(family, StringComparison.Ordinal)))
            {
                return null;
            }

            // Symbol/dingbat families (substring match, so suffixed variants still qualify).
            if (SymbolFamilyHints.Any(hint => lower.Contains(hint)))
            {
                return null;
            }

            // Monospace before the serif hints.
            if (MonospaceNameHints.Any(hint => lower.Contains(hint)))
            {
                // "Lucida Sans Typewriter" lands here, not on sans, because the monospace check
                // runs first.
                return DefaultMonospaceFallback;
            }

            // Checked before the serif hints so that "sans-serif" stays sans.
            if (lower.Contains("sans"))
            {
                return DefaultSansFallback;
            }

            // Example: "Noto Serif" gives Tinos, while "Noto Sans" was already caught by the
            // "sans" check.
            if (SerifNameHints.Any(hint => lower.Contains(hint)))
            {
                return DefaultSerifFallback;
            }

            // Everything else falls back to sans.
            return DefaultSansFallback;
        }

        /// <summary>
        /// XlsIO counterpart of the DocIO font-substitution handler, running the same
        /// fallback chain. The alternate stream comes from the IXNENEX_FONT_DIR
        /// directory when the font file is present there.
        /// </summary>
        public static void Spreadsheet_SubstituteFont(object sender, Syncfusion.XlsIO.Implementation.SubstituteFontEventArgs args)
        {
            // Same fallback chain as the DocIO handler, but the stream comes only from the font
            // directory. There is no download and no cache, so the file is read again on every
            // call.
            string alternateFontName = ResolveMissingFontFallback(args.OriginalFontName);
            if (alternateFontName == null)
            {
                return;
            }

            args.AlternateFontName = alternateFontName;

            var fontDir = Environment.GetEnvironmentVariable("IXNENEX_FONT_DIR");
            byte[] fontData = LoadFontFromDirectory(fontDir, alternateFontName);
            if (fontData != null)
            {
                args.AlternateFontStream = new MemoryStream(fontData);
            }

            LogFontSubstitutionOnce("[FontSubstitution:xls] " + args.OriginalFontName + " -> " + alternateFontName);
        }

        /// <summary>
        /// Returns silently when no font directory is configured, so downloads happen only when a
        /// directory is set but lacks the file.
        /// </summary>
        private static void TrySetAlternateFontStream(Syncfusion.DocIO.DLS.SubstituteFontEventArgs args, string fontName)
        {
            // The font stream is only supplied when a local font directory is configured.
            if (!ShouldSupplyFontStream())
            {
                return;
            }

            try
            {
                // Looked up by reflection. If the args type has no writable AlternateFontStream,
                // nothing is set and nothing is logged.
                var prop = args.GetType().GetProperty("AlternateFontStream");
                if (prop != null && prop.CanWrite)
                {
                    byte[] fontData = GetFontData(fontName);
                    if (fontData != null)
                    {
                        prop.SetValue(args, new MemoryStream(fontData));
                    }
                    else
                    {
                        LogFontSubstitutionOnce("[FontSubstitution] Failed to download font data for " + fontName);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are swallowed so that the substitute name set earlier still applies.
                LogFontSubstitutionOnce("[FontSubstitution] Error setting AlternateFontStream: " + ex.Message);
            }
        }

        /// <summary>
        /// Attempts to load font data from a local directory.
        /// </summary>
        public static byte[] LoadFontFromDirectory(string fontDir, string fontName)
        {
            if (string.IsNullOrEmpty(fontDir)) return null;
            // Expects "<dir>/<family>.ttf", e.g. "/fonts" and "Tinos" give "/fonts/Tinos.ttf". The
            // family name must match the file name.
            string fontPath = System.IO.Path.Combine(fontDir, fontName + ".ttf");
            if (!System.IO.File.Exists(fontPath)) return null;
            return System.IO.File.ReadAllBytes(fontPath);
        }

        private static bool ShouldSupplyFontStream()
        {
            return !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("IXNENEX_FONT_DIR"));
        }

        /// <summary>
        /// Lookup order is cache, known failures, font directory, then download. FontCache and
        /// UnresolvableFonts use case-sensitive keys.
        /// </summary>
        private static byte[] GetFontData(string fontName)
        {
            // Check cache first
            if (FontCache.TryGetValue(fontName, out byte[] cachedData))
            {
                return cachedData;
            }

            // Don't re-attempt a font that already failed to resolve.
            if (UnresolvableFonts.ContainsKey(fontName))
            {
                return null;
            }

            // Check environment variable for local fonts directory first
            byte[] localFontData = LoadFontFromDirectory(Environment.GetEnvironmentVariable("IXNENEX_FONT_DIR"), fontName);
            if (localFontData != null)
            {
                FontCache[fontName] = localFontData;
                return localFontData;
            }

            // Download from the mapped URL
            if (FontUrlMap.TryGetValue(fontName, out string url))
            {
                try
                {
                    // Concurrent callers for the same font can each download it; the last write to
                    // the cache wins.
                    Console.WriteLine($"[FontDownload] Downloading {fontName} from {url}...");
                    
                    // Use Task.Run to avoid deadlock in async scenarios
                    byte[] data = Task.Run(async () =>
                    {
                        using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(30)))
                        {
                            // The 30-second token cancels the request. The cancellation is thrown
                            // and handled like any other download error.
                            return await HttpClient.GetByteArrayAsync(url, cts.Token);
                        }
                    }).GetAwaiter().GetResult();
                    
                    // Cache the downloaded font
                    FontCache[fontName] = data;
                    Console.WriteLine($"[FontDownload] Successfully downloaded {fontName}");
                    return data;
                }
                catch (Exception ex)
                {
                    // Every failure, including a timeout, falls through to the UnresolvableFonts
                    // entry. Later calls then return null even if the file appears in the
                    // directory afterwards.
                    Console.WriteLine($"[FontDownload] Error downloading {fontName}: {ex.Message}");
                }
            }
            else
            {
                // Mapped names without a URL, such as "Liberation Sans Narrow" or "Libre Barcode
                // 39", end up here.
                Console.WriteLine($"[FontDownload] No URL mapped for {fontName}");
            }

            // Remember the failure so we never re-download this font again in-process.
            UnresolvableFonts[fontName] = true;
            return null;
        }

        /// <summary>
        /// Converting tiff to PNG format because some unsupported image format will throw the exception while exporting from this library.
        /// </summary>
        /// <param name="tiffStream">The tiff stream</param>
        /// <returns></returns>
        private static MemoryStream TiffToPNG(Stream tiffStream)
        {
            // The returned stream is owned by the caller.
            MemoryStream dataStream = new MemoryStream();
            using (Tiff image = Tiff.ClientOpen("in-memory", "r", tiffStream, new TiffStream()))
            {
                // Only the first TIFF directory is read, so a multi-page TIFF yields its first
                // page.
                FieldValue[] widthField = image.GetField(TiffTag.IMAGEWIDTH);
                int width = widthField[0].ToInt();
                FieldValue[] heightField = image.GetField(TiffTag.IMAGELENGTH);
                int height = heightField[0].ToInt();
                int[] raster = new int[height * width];
                // ReadRGBAImage fills the raster with packed ABGR values (R in the low byte)
                // starting at the bottom-left corner.
                if (!image.ReadRGBAImage(width, height, raster))
                {
                    throw new Exception("Could not read image");
                }
                using (var bitmap = new SKBitmap(width, height, SKImageInfo.PlatformColorType, SKAlphaType.Premul))
                {
                    // Write the raster rows bottom-up into a BGRA byte buffer.
                    var pixelBytes = new byte[bitmap.RowBytes * bitmap.Height];
                    for (int y = 0; y < bitmap.Height; y++)
                    {
                        int srcIndex = y * bitmap.Width;
                        // Flips the rows: with height 2, source row 0 goes to destination row 1.
                        int dstIndex = ((bitmap.Height - y - 1) * bitmap.RowBytes);
                        for (int x = 0; x < bitmap.Width; x++)
                        {
                            int pixel = raster[srcIndex++];
                            // Reorders each packed value into B, G, R, A bytes.
                            pixelBytes[dstIndex++] = (byte)((pixel >> 16) & 0xff);
                            pixelBytes[dstIndex++] = (byte)((pixel >> 8) & 0xff);
                            pixelBytes[dstIndex++] = (byte)((pixel >> 0) & 0xff);
                            pixelBytes[dstIndex++] = (byte)((pixel >> 24) & 0xff);
                        }
                    }
                    var colors = new SKColor[pixelBytes.Length / 4];
                    int index = 0;
                    for (int i = 0; i < pixelBytes.Length; i += 4)
                    {
                        // Reads the B, G, R, A bytes back as SKColor(R, G, B, A).
                        colors[index] = new SKColor(pixelBytes[i + 2], pixelBytes[i + 1], pixelBytes[i], pixelBytes[i + 3]);
                        index++;
                    }
                    bitmap.Pixels = colors;
                    //Loads into the stream.
                    bitmap.Encode(SKEncodedImageFormat.Png, 100).SaveTo(dataStream);
                    dataStream.Flush();
                }
            }
            return dataStream;
        }

        private static Stream ConvertMetafileToRasterImage(Stream imageStream)
        {
            // Metafiles (*.wmf or *.emf) are not supported by the cross-platform PDF library, so a placeholder image is returned instead.
            return GetManifestResourceStream("ImageNotFound.jpg");
        }

        private static Stream GetManifestResourceStream(string fileName)
        {
            // Searches the embedded resources of the DocIO assembly for a name ending in "." plus
            // the file name.
            Assembly assembly = typeof(Syncfusion.DocIO.DLS.WordDocument).Assembly;
            string[] fileNames = assembly.GetManifestResourceNames();
            foreach (string name in fileNames)
            {
                if (name.EndsWith("." + fileName))
                {
                    fileName = name;
                    break;
                }
            }
            // When no resource matches, the bare file name is passed through, and
            // GetManifestResourceStream returns null for an unknown name.
            return assembly.GetManifestResourceStream(fileName);
        }
    }
}
