/*
 * Hands PDFsharp's core build, which has no fonts of its own, the font behind the family that
 * PdfService draws with: Segoe UI where the machine has it, else DejaVu Sans.
 */
using PdfSharp.Fonts;

namespace DocumentScanner.Services;

public class PdfFontResolver : IFontResolver
{
    private static readonly string[] FontFiles =
    {
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "segoeui.ttf"),
        "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf"
    };

    /// <summary>
    /// Every family and style resolves to the first font file present, whose path names the face.
    /// </summary>
    public FontResolverInfo? ResolveTypeface(string familyName, bool isBold, bool isItalic)
    {
        return new FontResolverInfo(FontFiles.FirstOrDefault(File.Exists) ?? FontFiles[^1]);
    }

    public byte[]? GetFont(string faceName) => File.ReadAllBytes(faceName);
}
