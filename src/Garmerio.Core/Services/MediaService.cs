/*
 * Stores uploaded media files on disk, one folder per media id under the application root, and
 * then persists the Media record through the base data service. On save, raster images with an
 * ImageSharp encoder are auto-oriented, optionally cropped and re-encoded. Other files get a MIME
 * type from their extension. Zip archives are unpacked next to the archive, with an index.html
 * that redirects to a detected entry file. Reads resolve the same path from the media id; resized
 * or re-quality image requests are rendered with System.Drawing and cached beside the stored file,
 * so a repeated request is served from disk.
 */
using Garmerio.Core.Models;
using Garmerio.Core.Models.Attributes;
using Halide;
using System;
using System.IO.Compression;
using System.Xml.Linq;
using System.Text;
using System.Net.Http;
using System.IO;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Formats.Bmp;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading.Tasks;

namespace Garmerio.Core.Services
{
    public class MediaService : DataService<Media>, IMediaService
    {
        private readonly ISqlService sql;
        /// <summary>
        /// Supplies MediaDirectory, the folder name placed between the application root and each
        /// per-id folder.
        /// </summary>
        private readonly ISettingsService settings;

        public MediaService(ICacheService cacheService, ISqlService sql, ISettingsService settings) : base(cacheService, sql)
        {
            this.sql = sql;
            this.settings = settings;
        }

        /// <summary>
        /// Builds the absolute disk path of the stored file: root, media directory, a folder named
        /// by the id without hyphens, and a file of that same name plus the extension of Filename.
        /// For an id 1234abcd-... and Filename photo.JPG the path ends in
        /// media/1234abcd.../1234abcd....JPG. media.Id must have a value; Save assigns one before
        /// it writes.
        /// </summary>
        public async Task<string> GetPath(Media media)
        {
            // Generate file path from id
            string folder = media.Id.Value.ToString().Replace("-", string.Empty);
            string file = media.Id.Value.ToString().Replace("-", string.Empty);
            // GetExtension keeps the leading dot and the original case, so the file name matches
            // the one Save wrote.
            string extension = Path.GetExtension(media.Filename);

            string appRoot = await GetApplicationRoot();

            return appRoot + Path.DirectorySeparatorChar + settings.MediaDirectory + Path.DirectorySeparatorChar + folder + Path.DirectorySeparatorChar + file + extension;
        }

        /// <summary>
        /// The same folder GetPath uses, without the file name; GetImageContents lists files in it
        /// to find the stored file.
        /// </summary>
        public async Task<string> GetDirectory(Guid id)
        {
            string folder = id.ToString().Replace("-", string.Empty);

            string appRoot = await GetApplicationRoot();

            return appRoot + Path.DirectorySeparatorChar + settings.MediaDirectory + Path.DirectorySeparatorChar + folder;
        }

        /// <summary>
        /// CodeBase is a file: URI, so GetDirectoryName returns text such as
        /// file:\C:\app\bin\Debug. Right keeps the last Length-5 characters to drop the file:
        /// prefix, and TrimStart removes the separator left in front. The result never ends in a
        /// separator, so callers add Path.DirectorySeparatorChar themselves.
        /// </summary>
        public async static Task<string> GetApplicationRoot()
        {
            string exePath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().CodeBase);
            string appRoot = exePath;

            // if running in release mode, there's a relative path issue
            if (exePath.Length > 5 && exePath.StartsWith("file:" + Path.DirectorySeparatorChar))
            {
                appRoot = Halide.Strings.Right(exePath, exePath.Length - 5);
                appRoot = appRoot.TrimStart('\\');

                // if running on a local dev instance from a published folder, appRoot will come out like
                // C:\app\bin\debug\yyy\bin\Debug (see: \app\bin\debug\yyy... vs \bin\Debug)
                if (appRoot.Contains(Path.DirectorySeparatorChar + "bin" + Path.DirectorySeparatorChar))
                {
                    appRoot = Halide.Strings.Left(appRoot, Path.DirectorySeparatorChar + "bin" + Path.DirectorySeparatorChar);
                }
            }

            return await Task.Run(() => { return appRoot.TrimEnd(Path.DirectorySeparatorChar); });
        }

        /// <summary>
        /// Same conversion as GetApplicationRoot without shortening at the bin segment, so it
        /// yields the folder that holds the assembly.
        /// </summary>
        public async static Task<string> GetExecutablePath()
        {
            string exePath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().CodeBase);
            string appRoot = exePath;

            // if running in release mode, there's a relative path issue
            if (exePath.Length > 5 && exePath.StartsWith("file:" + Path.DirectorySeparatorChar))
            {
                appRoot = Halide.Strings.Right(exePath, exePath.Length - 5);
                appRoot = appRoot.TrimStart('\\');
            }

            return await Task.Run(() => { return appRoot.TrimEnd(Path.DirectorySeparatorChar); });
        }

        /// <summary>
        /// Returns null instead of throwing when System.Drawing cannot decode the bytes, which it
        /// reports with ArgumentException; other exceptions still propagate.
        /// </summary>
        public async Task<System.Drawing.Image> GetImage(byte[] fileData)
        {
            // try to open as an image
            System.Drawing.Image img = null;
            // the stream is left open: GDI+ reads from it for the image's lifetime
            var ms = new MemoryStream(fileData);
            try
            {
                img = System.Drawing.Image.FromStream(ms);
            }
            catch (ArgumentException)
            {
            }

            return await Task.Run(() => { return img; });
        }

        /// <summary>
        /// Accepts a file name, a bare extension or a MIME type. A string with a dot is reduced to
        /// its extension; a string without one is used whole, so image/png reaches its own arm.
        /// Unknown or empty input gives null. Only jpeg, gif, png and bmp get an Encoder, which
        /// decides whether Save re-encodes; Format is the System.Drawing format used when re-saving
        /// variants.
        /// </summary>
        public ImageType GetImageType(string filename)
        {
            ImageType imageType = null;
            string extension;

            if (filename.IndexOf(".") > -1)
            {
                string ext = Path.GetExtension(filename);
                // Drops the leading dot: .JPG becomes JPG, which the switch lowercases.
                extension = ext.Substring(1, ext.Length-1);
            }
            else
            {
                extension = filename;
            }

            if (Strings.HasValue(extension))
            {
                imageType = extension.ToLower() switch
                {
                    "jpg" or "jpeg" or "image/jpeg" => new ImageType { Format = ImageFormat.Jpeg, Encoder = new JpegEncoder(), MimeType = "image/jpeg" },
                    "gif" or "image/gif" => new ImageType { Format = ImageFormat.Gif, Encoder = new GifEncoder(), MimeType = "image/gif" },
                    "png" or "image/png" => new ImageType { Format = ImageFormat.Png, Encoder = new PngEncoder(), MimeType = "image/png" },
                    "svg" or "image/svg" => new ImageType { Format = null, Encoder = null, MimeType = "image/svg" },
                    "bmp" or "image/bmp" => new ImageType { Format = ImageFormat.Bmp, Encoder = new BmpEncoder(), MimeType = "image/bmp" },
                    "ico" or "image/ico" => new ImageType { Format = ImageFormat.Icon, Encoder = null, MimeType = "image/ico" },
                    "tif" or "tiff" or "image/tiff" => new ImageType { Format = ImageFormat.Tiff, Encoder = null, MimeType = "image/tiff" },
                    "emf" or "image/emf" => new ImageType { Format = ImageFormat.Emf, Encoder = null, MimeType = "image/emf" },
                    "wmf" or "image/wmf" => new ImageType { Format = ImageFormat.Wmf, Encoder = null, MimeType = "image/wmf" },
                    _ => null
                };
            }

            return imageType;
        }

        /// <summary>
        /// Entities that carry FileData go through the file-writing overload with their own crop;
        /// otherwise only the record is saved and stored files are left as they are.
        /// </summary>
        public async Task Save<T>(T entity, int levels = 0, Guid? userId = null, Guid? parentId = null, string parentProperty = null, RelationshipType parentRelationship = RelationshipType.None) where T : Media
        {
            if (entity.FileData != null && entity.FileData.Length > 0)
            {
                // Save files
                await Save(entity, entity.FileData, entity.ImageCrop, levels, userId, parentId, parentProperty, parentRelationship);
                return;
            }

            await base.Save(entity, levels, userId, parentId, parentProperty, parentRelationship);
        }

        /// <summary>
        /// The order matters: MimeType, Id, FileSize and Url must be set on the entity before
        /// base.Save stores it at the end. A missing Filename returns early with nothing written or
        /// saved.
        /// </summary>
        public async Task Save<T>(T entity, byte[] fileData, int[] crop = null, int levels = 0, Guid? userId = null, Guid? parentId = null, string parentProperty = null, RelationshipType parentRelationship = RelationshipType.None) where T : Media
        {
            // don't save if the media has no name
            if (string.IsNullOrEmpty(entity.Filename))
            {
                return;
            }

            // Save file and update reference on object
            Guid id = entity.Id ?? Guid.NewGuid();
            string folder = id.ToString().Replace("-", string.Empty);
            string file = id.ToString().Replace("-", string.Empty);
            string extension = Path.GetExtension(entity.Filename);
            // The stored Url is site-relative with forward slashes, such as /media/<id>/<id>.png,
            // unlike the OS path built below.
            string fullPath = $"/{settings.MediaDirectory}/{folder}/{file}{extension}";

            string appRoot = await GetApplicationRoot();

            string directory = appRoot + Path.DirectorySeparatorChar + settings.MediaDirectory;
            string serverPath = directory + Path.DirectorySeparatorChar + folder;
            string fullServerPath = serverPath + Path.DirectorySeparatorChar + file + extension;

            // create directory for media
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // create subdirectory
            Directory.CreateDirectory(serverPath);

            // delete existing files in directory if object is being saved with the same id
            foreach (string f in Directory.GetFiles(serverPath, "*", SearchOption.AllDirectories))
            {
                File.Delete(f);
            }

            // get the image format, if known
            ImageType imageType = GetImageType(entity.Filename);

            if (imageType != null)
            {
                // Set for every recognised image type, including those without an encoder that are
                // stored unchanged.
                entity.MimeType = imageType.MimeType;

                // only manipulate the image if there's an encoder for its type (not SVG, ICO, TIFF, EMF or WMF)
                if (imageType.Encoder != null)
                {
                    // manipulate image
                    using (var image = SixLabors.ImageSharp.Image.Load(fileData))
                    {
                        // if there's image data
                        if (image != null)
                        {
                            // Autorotate
                            image.Mutate(i => i.AutoOrient());

                            // A crop is applied only with exactly four values, read as x, y, width
                            // and height in pixels of the auto-oriented image, and with a positive
                            // width and height. For example {10, 20, 300, 200} keeps a 300x200
                            // area whose top-left corner is at (10, 20).
                            if (crop != null && crop.Length == 4 && crop[2] > 0 && crop[3] > 0)
                            {
                                // original image to save in the original folder
                                File.WriteAllBytes(serverPath + Path.DirectorySeparatorChar + file + "_original" + extension, fileData);

                                // save crop (as it was valid)
                                entity.ImageCrop = crop;

                                // full image data to return to requester should be cropped
                                image.Mutate(i => i.Crop(new SixLabors.ImageSharp.Rectangle(crop[0], crop[1], crop[2], crop[3])));
                            }
                            else
                            {
                                // make sure imageData is not being duped across instances
                                // model crop data is saved as a relative measurement
                                entity.ImageCrop = null;
                            }

                            // The stored bytes are the re-encoded output, so FileSize below
                            // reflects ImageSharp's encoding and not the upload.
                            using (var stream = new MemoryStream())
                            {
                                // Save with previously determined codec
                                await image.SaveAsync(stream, imageType.Encoder);
                                fileData = stream.ToArray();
                            }

                            // Determine dimensions
                            entity.Width = image.Width;
                            entity.Height = image.Height;
                            // Measured after the crop; for example 1200x800 gives 1.5.
                            entity.AspectRatio = (double)image.Width / image.Height;
                        }
                    }
                }
            }
            else
            {
                // Non-image extensions are matched in lowercase; anything unlisted, including a
                // name with no extension, becomes application/octet-stream.
                entity.MimeType = Path.GetExtension(entity.Filename).ToLower() switch
                {
                    ".zip" => "application/zip",
                    ".pdf" => "application/pdf",
                    ".txt" => "text/plain",
                    ".docm" => "application/vnd.ms-word.document.macroEnabled.12",
                    ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
                    ".dotx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.template",
                    ".potm" => "application/vnd.ms-powerpoint.template.macroEnabled.12",
                    ".potx" => "application/vnd.openxmlformats-officedocument.presentationml.template",
                    ".ppam" => "application/vnd.ms-powerpoint.addin.macroEnabled.12",
                    ".ppsm" => "application/vnd.ms-powerpoint.slideshow.macroEnabled.12",
                    ".ppsx" => "application/vnd.openxmlformats-officedocument.presentationml.slideshow",
                    ".pptm" => "application/vnd.ms-powerpoint.presentation.macroEnabled.12",
                    ".pptx" => "application/vnd.openxmlformats-officedocument.presentationml.presentation",
                    ".xlam" => "application/vnd.ms-excel.addin.macroEnabled.12",
                    ".xlsb" => "application/vnd.ms-excel.sheet.binary.macroEnabled.12",
                    ".xlsm" => "application/vnd.ms-excel.sheet.macroEnabled.12",
                    ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                    ".xltm" => "application/vnd.ms-excel.template.macroEnabled.12",
                    ".xltx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.template",
                    _ => "application/octet-stream"
                };
            }

            // Written after any re-encoding, so for images the file on disk is the processed
            // version.
            File.WriteAllBytes(fullServerPath, fileData);

            entity.Id = id;
            entity.FileSize = fileData.Length;
            entity.Url = fullPath;
            // Cleared so the bytes are not stored by base.Save, and so a later Save of the same
            // entity does not rewrite the file.
            entity.FileData = null;

            // name should default to filename
            if (string.IsNullOrEmpty(entity.Name))
            {
                entity.Name = entity.Filename;
            }

            // examine zip for certain files to enhance the media properties
            if (entity.MimeType == "application/zip")
            {
                // Unpacks into the per-id folder, which the loop above emptied except for the
                // archive just written.
                ZipFile.ExtractToDirectory(fullServerPath, serverPath);

                // check for imsmanifest.xml
                string weblink = null;

                // see if entry point file is found in imsmanifest.xml
                if (File.Exists(serverPath + Path.DirectorySeparatorChar + "imsmanifest.xml"))
                {
                    var imsManifest = XElement.Load(serverPath + Path.DirectorySeparatorChar + "imsmanifest.xml");
                    // Takes the first element in the manifest whose local name is resource, in any
                    // namespace, and uses its href as written as the entry point.
                    var resource = imsManifest.Descendants().FirstOrDefault(d => d.Name.LocalName == "resource");
                    if (resource != null)
                    {
                        weblink = resource.Attribute("href")?.Value;
                    }
                }

                // if there's no index, see if we can find one
                if (weblink == null)
                {
                    if (!File.Exists(serverPath + Path.DirectorySeparatorChar + "index.html"))
                    {
                        weblink = await FindFile(serverPath, "index.html");
                        if (weblink != null)
                        {
                            // Turns the disk path into a URL: for <serverPath>\site\index.html the
                            // relative part becomes /site/index.html, and the result is
                            // /external/<folder>/site/index.html.
                            weblink = "/external/" + folder + weblink.Replace(serverPath, "").Replace(Path.DirectorySeparatorChar, '/');
                        }
                    }
                }

                // an entry that is index.html itself keeps its own content
                if (weblink != null && weblink.ToLower() != "index.html")
                {
                    // copy the content to index.html
                    string weblinkContent = $@"
                                <html>
                                    <head>
                                        <script type=""text/javascript"">
                                            location.href = '{weblink}';
                                        </script>
                                    </head>
                                    <body></body>
                                </html>
                                ";
                    File.WriteAllText(serverPath + Path.DirectorySeparatorChar + "index.html", weblinkContent);
                }
            }

            // Runs for every Save that gets past the Filename check, whether or not the file was
            // an image or an archive.
            await base.Save(entity, levels, userId, parentId, parentProperty, parentRelationship);
        }

        /// <summary>
        /// Depth-first and case-insensitive: the files of a directory are checked before its
        /// subdirectories are entered, in enumeration order. Returns the first full path found, or
        /// null. Only the recursion is awaited.
        /// </summary>
        private async Task<string> FindFile(string directory, string filename)
        {
            // First, search for the file in the current directory
            string path = Directory.EnumerateFiles(directory).FirstOrDefault(f => Path.GetFileName(f).ToLower() == filename.ToLower());

            if (path != null) return path;
            // Not found, search each subdirectory
            foreach (string subdir in Directory.EnumerateDirectories(directory))
            {
                path = await FindFile(subdir, filename);
                if (path != null) return path;
            }

            return null;
        }

        public enum ColorOption
        {
            Original,
            BlackAndWhite,
            Sepia
        }

        /// <summary>
        /// True for any name GetImageType recognises, including svg, ico, tiff, emf and wmf, which
        /// Save stores without re-encoding.
        /// </summary>
        public bool IsImage(Media media)
        {
            return GetImageType(media.Filename) != null;
        }

        public async Task<System.Drawing.Image> GetImageById(Guid id, ColorOption color = ColorOption.Original)
        {
            var media = await GetById<Media>(id);
            return await GetImage(media, color);
        }

        /// <summary>
        /// Image.FromFile keeps the file locked until the returned image is disposed, so the caller
        /// must dispose it. Returns null when media is null or the file is missing.
        /// </summary>
        public async Task<System.Drawing.Image> GetImage(Media media, ColorOption color = ColorOption.Original)
        {
            System.Drawing.Image ret = null;
            if (media != null)
            {
                string filePath = await GetPath(media);
                if (File.Exists(filePath))
                {
                    ret = System.Drawing.Image.FromFile(filePath);
                }
            }
            return ret;
        }

        /// <summary>
        /// With neither size nor quality the stored bytes are returned unchanged; otherwise the
        /// request takes the resize-and-cache path in GetImageContents.
        /// </summary>
        public async Task<byte[]> GetImageContentsById(Guid id, int? size = null, int? quality = null)
        {
            if (size == null && quality == null)
            {
                return await GetFileContentsById(id);
            }

            var media = await GetById<Media>(id);
            return await GetImageContents(media, size, quality);
        }

        public async Task<byte[]> GetImageContents(Media media, int? size = null, int? quality = null)
        {
            if (size == null && quality == null)
            {
                return await GetFileContents(media);
            }

            if (media == null)
            {
                return null;
            }

            // The pattern <id>.* matches only the stored file. Variants such as <id>_s200_q80.jpg
            // or <id>_original.jpg are skipped because an underscore follows the id.
            string file = Directory.GetFiles(await GetDirectory(media.Id.Value), media.Id.ToString().Replace("-", string.Empty) + ".*").FirstOrDefault();
            if (string.IsNullOrEmpty(file))
            {
                return null;
            }

            string extension = Path.GetExtension(file);

            // The cache name encodes the request. Size null gives s-default, 0 gives original with
            // no quality part, and any other value gives s<size>. Quality null gives q-default,
            // otherwise q<quality>. Size 200 with quality 80 on <id>.jpg gives <id>_s200_q80.jpg.
            // Size 0 gives <id>_original.jpg, the same name under which Save keeps the uncropped
            // upload, so a cropped image returns its uncropped bytes.
            string alteredFile = file.Replace(extension, "_" + (size == null ? "s-default" : (size == 0 ? "original" : "s" + size)) + ((size == null || size != 0) ? "_" + (quality == null ? "q-default" : "q" + quality) : "") + extension);

            // check to see if result is already on server
            if (File.Exists(alteredFile))
            {
                return File.ReadAllBytes(alteredFile);
            }

            byte[] ret = null;
            // get media from object
            System.Drawing.Image img = await GetImage(media);
            if (img != null)
            {
                try
                {
                    // resize
                    if (size != null)
                    {
                        var original = img;
                        // The pre-resize image is disposed at once, because only the resized one
                        // is encoded and released in the finally block.
                        img = Images.ResizeImage(original, (int)size, 0);
                        original.Dispose();
                    }

                    using (MemoryStream ms = new MemoryStream())
                    {
                        // With a quality value, the image is saved through the codec
                        // Images.GetCodecInfo picks for the file name, with a Quality encoder
                        // parameter. Without one, it is re-saved in the System.Drawing format that
                        // GetImageType maps from MimeType, or from Filename when MimeType is null.
                        if (quality != null)
                        {
                            // get codec info
                            var encoderParameters = new EncoderParameters(1);
                            encoderParameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)quality);
                            img.Save(ms, Images.GetCodecInfo(media.Filename), encoderParameters);
                        }
                        else
                        {
                            img.Save(ms, GetImageType(media.MimeType ?? media.Filename ?? "image/jpeg").Format);
                        }

                        ret = ms.ToArray();
                    }

                    // cache result on disk for next time
                    File.WriteAllBytes(alteredFile, ret);
                }
                finally
                {
                    img.Dispose();
                }
            }

            return ret;
        }

        public async Task<byte[]> GetFileContentsById(Guid id)
        {
            var media = await GetById<Media>(id);
            return await GetFileContents(media);
        }

        /// <summary>
        /// Returns null when media is null or nothing exists at the path GetPath computes.
        /// </summary>
        public async Task<byte[]> GetFileContents(Media media)
        {
            byte[] ret = null;
            if (media != null)
            {
                string filePath = await GetPath(media);
                if (File.Exists(filePath))
                {
                    ret = File.ReadAllBytes(filePath);
                }
            }
            return ret;
        }
    }
}
