/*
 * Converts GDI+ bitmaps into frozen WPF images and crops them to a centred aspect ratio or a given
 * rectangle. CropCenter works out the largest centred region with the requested width-to-height
 * ratio, and both of its cases end in the rectangle Crop, which clips the region to the bitmap's
 * bounds before cloning it.
 */
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media.Imaging;

namespace SoldeNia.Core.Desktop.Extensions;

public static class BitmapExtensions
{
    /// <summary>
    /// Round-trips the bitmap through an in-memory PNG so WPF can decode it; the result is
    /// independent of the source bitmap.
    /// </summary>
    public static BitmapImage ToBitmapImage(this System.Drawing.Bitmap bitmap)
    {
        using MemoryStream memory = new();
        bitmap.Save(memory, ImageFormat.Png);
        // Rewinds the stream after Save; otherwise the decoder would start reading at the end of
        // the stream.
        memory.Position = 0;
        BitmapImage bitmapImage = new();
        bitmapImage.BeginInit();
        bitmapImage.StreamSource = memory;
        // OnLoad decodes every pixel during EndInit, which is what allows the using block to
        // dispose the stream when the method returns.
        bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
        bitmapImage.EndInit();
        // Freezing makes the image read-only, so it can be used on threads other than the one that
        // created it.
        bitmapImage.Freeze();

        return bitmapImage;
    }

    /// <summary>
    /// Returns null for a null bitmap. For example, a 200x100 bitmap with ratio 1.0 has 2.0 &gt;=
    /// 1.0, so it yields a 100x100 region at (50,0); a 100x200 bitmap takes the second branch and
    /// yields 100x100 at (0,50).
    /// </summary>
    public static System.Drawing.Bitmap CropCenter(this System.Drawing.Bitmap bitmap, double aspectRatio = 1.0)
    {
        if (bitmap == null)
        {
            return null;
        }

        if ((double)bitmap.Width / bitmap.Height >= aspectRatio)
        {
            System.Drawing.Size size = new System.Drawing.Size((int)(bitmap.Height * aspectRatio), bitmap.Height);
            return Crop(bitmap, new System.Drawing.Point((bitmap.Width - size.Width) / 2, 0), size);
        }

        {
            System.Drawing.Size size2 = new System.Drawing.Size(bitmap.Width, (int)(bitmap.Width / aspectRatio));
            return Crop(bitmap, new System.Drawing.Point(0, (bitmap.Height - size2.Height) / 2), size2);
        }
    }

    public static System.Drawing.Bitmap Crop(this System.Drawing.Bitmap bitmap, System.Drawing.Size size)
    {
        return Crop(bitmap, new System.Drawing.Point(0, 0), size);
    }

    /// <summary>
    /// A region that only partly overlaps is clipped: a 100x50 bitmap with corner (80,0) and size
    /// 40x50 becomes (80,0,20,50). A region with no overlap intersects to Empty and falls back to
    /// the whole bitmap.
    /// </summary>
    public static System.Drawing.Bitmap Crop(this System.Drawing.Bitmap bitmap, System.Drawing.Point corner, System.Drawing.Size size)
    {
        System.Drawing.Rectangle rectangle = new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height);
        System.Drawing.Rectangle rect = new System.Drawing.Rectangle(corner, size);
        if (!rectangle.Contains(rect))
        {
            rect.Intersect(rectangle);
            if (rect.Equals(System.Drawing.Rectangle.Empty))
            {
                rect = rectangle;
            }
        }

        // Clone returns a new bitmap, so the caller owns and disposes both it and the source.
        return bitmap.Clone(rect, bitmap.PixelFormat);
    }
}
