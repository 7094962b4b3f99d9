/*
 * Loads the embedded logo image, in its standard or white variant, as a standalone bitmap that the
 * caller owns and must dispose.
 */
using System.Drawing;

namespace MELDENEX.Branding;

internal static class BrandAssets
{
    internal static Bitmap LoadLogo(bool white = false)
    {
        using Stream stream = typeof(BrandAssets).Assembly.GetManifestResourceStream(white ? "MELDENEX.Branding.logo-white.png" : "MELDENEX.Branding.logo.png")
            ?? throw new InvalidOperationException("O logótipo da aplicação não está disponível.");
        using Image image = Image.FromStream(stream);
        // Copying into a new Bitmap detaches the result from the stream, which Image.FromStream
        // needs to stay open for as long as the image is used.
        return new Bitmap(image);
    }
}
