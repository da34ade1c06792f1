using System.Drawing;
using System.Drawing.Imaging;

namespace Studio.Imaging;

// <summary>
// One page of an image, as a picture you can draw on.
//
// <para>It only holds the bitmap and remembers whether the source was bitonal.</para>
// </summary>
public sealed class PagePicture : IDisposable
{
    // <summary>
    // Wraps <paramref name="bitmap" />, remembering whether the source was bitonal.
    // </summary>
    public PagePicture(Bitmap bitmap, bool bilevel)
    {
        // The picture takes ownership of the bitmap and disposes it along with itself.
        Bitmap = bitmap;
        Bilevel = bilevel;
    }

    // <summary>
    // The pixels.
    // </summary>
    public Bitmap Bitmap { get; }

    // <summary>
    // Whether the source was one bit per pixel.
    // </summary>
    public bool Bilevel { get; }

    // <summary>
    // Releases the bitmap.
    // </summary>
    public void Dispose()
    {
        // After this call, Bitmap still refers to the disposed object, so callers must not use it.
        Bitmap.Dispose();
    }
}
