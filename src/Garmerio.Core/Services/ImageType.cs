/*
 * Holds the System.Drawing format, ImageSharp encoder and MIME type for one kind of image, as
 * three settable properties with a parameterless constructor.
 */
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Bmp;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;

namespace Garmerio.Core.Services
{
    public class ImageType
    {
        public System.Drawing.Imaging.ImageFormat Format { get; set; }
        public SixLabors.ImageSharp.Formats.IImageEncoder Encoder { get; set; }
        public string MimeType { get; set; }
        public ImageType()
        {

        }
    }
}
