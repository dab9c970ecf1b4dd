using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace Halide
{
    public static class Images
    {
        // the image drawn at the given size; a size of 0 follows the other one's aspect ratio, both 0 keep the image's own size
        public static Image ResizeImage(Image image, int width, int height)
        {
            // Both sizes zero keeps the original size.
            if (width == 0 && height == 0)
            {
                width = image.Width;
                height = image.Height;
            }
            if (width == 0)
            {
                // For example, 800x600 with height 300 gives width 400. Fractions are truncated.
                width = (int)((double)image.Width * height / image.Height);
            }
            if (height == 0)
            {
                height = (int)((double)image.Height * width / image.Width);
            }
            // A new Bitmap is 32bpp ARGB whatever the source format.
            var resized = new Bitmap(width, height);
            using (var graphics = Graphics.FromImage(resized))
            {
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.DrawImage(image, 0, 0, width, height);
            }
            return resized;
        }

        // the encoder for the file's extension
        public static ImageCodecInfo GetCodecInfo(string filename)
        {
            string extension = "*" + Path.GetExtension(filename).ToUpperInvariant();
            // Encoders list patterns such as "*.JPG;*.JPEG", so ".jpg" becomes "*.JPG". An unknown
            // extension gives null.
            return ImageCodecInfo.GetImageEncoders().FirstOrDefault(c => c.FilenameExtension.Split(';').Contains(extension));
        }
    }
}
