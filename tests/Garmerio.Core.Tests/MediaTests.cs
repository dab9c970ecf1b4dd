/*
 * Exercises the media service against a shared database fixture. Files go in through Save and come
 * back as records, paths, bytes or decoded images, and resized copies are checked on disk. Draw
 * and Zip build the input bytes in memory, so every test starts from known dimensions or archive
 * entries. Each saved item lands in a folder named by its id under the application root's media
 * folder, and several tests look in that folder to see which originals and cached sizes were
 * written. The URL template test changes a shared setting and restores it in a finally block.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Garmerio.Core.Services;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Metadata.Profiles.Exif;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace Garmerio.Core.Tests
{
    public class MediaTests : IClassFixture<Database>
    {
        /// <summary>
        /// One fixture instance is shared by all tests in this class through IClassFixture, so data
        /// saved by one test stays visible to the others.
        /// </summary>
        private readonly Database db;
        private IMediaService Media => db.Get<IMediaService>();

        public MediaTests(Database db)
        {
            this.db = db;
        }

        /// <summary>
        /// Builds an image of the given size and returns it encoded as PNG, or as JPEG when asked;
        /// a non-zero orientation adds an EXIF profile carrying that tag.
        /// </summary>
        private static byte[] Draw(int width, int height, bool jpeg = false, ushort orientation = 0)
        {
            using var image = new Image<Rgba32>(width, height);
            // Each pixel gets a colour derived from its position, so the image is not flat; for x
            // = 1, y = 1 the channels are (37 ^ 91) = 126, 1 * 1 = 1 and 1 + 7 = 8, and the byte
            // casts keep only the low eight bits of larger products.
            for (int x = 0; x < width; x++)
                for (int y = 0; y < height; y++)
                    image[x, y] = new Rgba32((byte)(x * 37 ^ y * 91), (byte)(x * y), (byte)(x + y * 7));
            // Zero leaves the image without any EXIF profile.
            if (orientation != 0)
            {
                image.Metadata.ExifProfile = new ExifProfile();
                image.Metadata.ExifProfile.SetValue(ExifTag.Orientation, orientation);
            }
            using var ms = new MemoryStream();
            if (jpeg) image.SaveAsJpeg(ms); else image.SaveAsPng(ms);
            return ms.ToArray();
        }

        /// <summary>
        /// Formats an id as 32 hex digits without hyphens, the form used in media folder names,
        /// filenames and URLs; a null id throws InvalidOperationException from Value.
        /// </summary>
        private static string N(Guid? id) => id.Value.ToString("N");

        [Fact]
        public async Task SaveAnImageAndReadItBack()
        {
            var image = new Image { Filename = "red.png", FileData = Draw(40, 20) };
            await Media.Save(image);
            var read = await Media.GetById<Image>(image.Id.Value);
            // The aspect ratio is width over height, 40 / 20 = 2.0, and the name falls back to the
            // filename when none is given.
            Assert.Equal(("red.png", 40, 20, 2.0, "image/png"), (read.Name, read.Width, read.Height, read.AspectRatio, read.MimeType));
            Assert.Equal($"/media/{N(image.Id)}/{N(image.Id)}.png", read.Url);
            // Save clears FileData on the passed item once the bytes are stored.
            Assert.Null(image.FileData);
            var path = await Media.GetPath(read);
            Assert.Equal(Path.Combine(await Media.GetDirectory(image.Id.Value), N(image.Id) + ".png"), path);
            // The item's folder is the application root, then media, then the id in N form; the
            // stored file inside it is the id plus the original extension.
            Assert.Equal(Path.Combine(await MediaService.GetApplicationRoot(), "media", N(image.Id)), await Media.GetDirectory(image.Id.Value));
            var bytes = await Media.GetFileContentsById(image.Id.Value);
            Assert.Equal(File.ReadAllBytes(path), bytes);
            Assert.Equal(read.FileSize, bytes.Length);
            using var drawn = await Media.GetImageById(image.Id.Value);
            Assert.Equal((40, 20), (drawn.Width, drawn.Height));
        }

        [Fact]
        public async Task SaveOrientsAndCropsOnlyWithAValidCrop()
        {
            // EXIF orientation 6: the stored pixels are turned a quarter on save
            var data = Draw(60, 30, jpeg: true, orientation: 6);
            var cropped = new Image { Filename = "photo.JPG" };
            // Bytes and crop are passed separately here; the crop reads as x, y, width, height,
            // since {5, 10, 20, 10} leaves a stored image 20 wide and 10 high.
            await Media.Save(cropped, data, new[] { 5, 10, 20, 10 });
            var read = await Media.GetById<Image>(cropped.Id.Value);
            Assert.Equal((20, 10, 2.0, "image/jpeg"), (read.Width, read.Height, read.AspectRatio, read.MimeType));
            Assert.Equal(new[] { 5, 10, 20, 10 }, read.ImageCrop);
            var dir = await Media.GetDirectory(cropped.Id.Value);
            // The uncropped upload is kept beside the stored file as id_original, byte for byte,
            // with the extension in its original case.
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(dir, N(cropped.Id) + "_original.JPG")));
            using (var stored = await Media.GetImage(read))
                Assert.Equal((20, 10), (stored.Width, stored.Height));
            // size 0 is the original: the uncropped file kept on save
            Assert.Equal(data, await Media.GetImageContents(read, 0));

            // A crop of width 0 is not valid, so the whole image is stored: orientation 6 turns
            // the 60 by 30 drawing into 30 by 60, the crop is dropped and the folder holds a
            // single file.
            var whole = new Image { Filename = "photo.jpg", ImageCrop = new[] { 0, 0, 0, 10 }, FileData = data };
            await Media.Save(whole);
            read = await Media.GetById<Image>(whole.Id.Value);
            Assert.Equal((30, 60), (read.Width, read.Height));
            Assert.Null(read.ImageCrop);
            Assert.Single(Directory.GetFiles(await Media.GetDirectory(whole.Id.Value)));
        }

        [Fact]
        public async Task SaveStoresOtherFilesByTheirType()
        {
            // SVG bytes are stored untouched; the service reports the type as image/svg, a width
            // of 0 and a size equal to the input length.
            var svgData = Encoding.UTF8.GetBytes("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"4\" height=\"4\"/>");
            var svg = new Image { Filename = "logo.svg", Name = "Logo", FileData = svgData };
            await Media.Save(svg);
            var read = await Media.GetById<Image>(svg.Id.Value);
            Assert.Equal(("Logo", "image/svg", 0, svgData.Length), (read.Name, read.MimeType, read.Width, (int)read.FileSize));
            Assert.Equal(svgData, await Media.GetFileContents(read));

            // no encoder for TIFF: stored as it came
            using (var tiff = new MemoryStream())
            {
                using (var drawn = new Image<Rgba32>(3, 2)) drawn.SaveAsTiff(tiff);
                var scan = new Image { Filename = "scan.tif", FileData = tiff.ToArray() };
                await Media.Save(scan);
                Assert.Equal("image/tiff", (await Media.GetById<Image>(scan.Id.Value)).MimeType);
                Assert.Equal(tiff.ToArray(), await Media.GetFileContents(scan));
            }

            // Non-image files get their MIME type from the extension whatever its case, unknown
            // extensions fall back to application/octet-stream, and IsImage is false for all
            // three.
            foreach (var (name, mime) in new[] { ("a.PDF", "application/pdf"), ("b.xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"), ("c.dat", "application/octet-stream") })
            {
                var doc = new Image { Filename = name, FileData = new byte[] { 1, 2, 3 } };
                await Media.Save(doc);
                Assert.Equal(mime, (await Media.GetById<Image>(doc.Id.Value)).MimeType);
                Assert.False(Media.IsImage(doc));
            }

            // Without a filename Save stores nothing, and the id is never assigned.
            var nameless = new Image { FileData = Draw(4, 4) };
            await Media.Save(nameless);
            Assert.Null(nameless.Id);
        }

        /// <summary>
        /// Builds an in-memory zip with one text entry per pair, using each name as the entry path.
        /// </summary>
        private static byte[] Zip(params (string name, string text)[] entries)
        {
            using var ms = new MemoryStream();
            // The archive must be disposed before the bytes are taken, because its central
            // directory is written on dispose; ToArray still works after the archive has closed
            // the memory stream.
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
                foreach (var (name, text) in entries)
                    using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
                        writer.Write(text);
            return ms.ToArray();
        }

        [Fact]
        public async Task SaveUnpacksAZipWithAnIndexToItsEntry()
        {
            // A content-package manifest whose single resource points at course/start.html; the
            // generated index.html redirects there.
            var manifest = "<manifest xmlns=\"http://www.imsglobal.org/xsd/imscp_v1p1\"><resources><resource identifier=\"r\" href=\"course/start.html\"/></resources></manifest>";
            var scorm = new Image { Filename = "course.zip", FileData = Zip(("imsmanifest.xml", manifest), ("course/start.html", "start")) };
            await Media.Save(scorm);
            var dir = await Media.GetDirectory(scorm.Id.Value);
            Assert.Equal("application/zip", (await Media.GetById<Image>(scorm.Id.Value)).MimeType);
            // Entries are unpacked into the item's folder with their folder structure kept.
            Assert.Equal("start", File.ReadAllText(Path.Combine(dir, "course", "start.html")));
            // Without its own index.html, the zip gets a generated one that redirects to the
            // manifest's resource by a path relative to the folder.
            Assert.Contains("location.href = 'course/start.html';", File.ReadAllText(Path.Combine(dir, "index.html")));
            // saved again with the same id over the folders the first zip made
            await Media.Save(scorm, Zip(("course/start.html", "again")));
            Assert.Equal("again", File.ReadAllText(Path.Combine(dir, "course", "start.html")));

            // With no manifest and no top-level index.html, the generated page points at the
            // nested index.html through the absolute /external/{id}/ path.
            var site = new Image { Filename = "site.zip", FileData = Zip(("site/web/index.html", "home")) };
            await Media.Save(site);
            dir = await Media.GetDirectory(site.Id.Value);
            Assert.Contains($"location.href = '/external/{N(site.Id)}/site/web/index.html';", File.ReadAllText(Path.Combine(dir, "index.html")));

            // A zip with its own top-level index.html keeps that file unchanged.
            var plain = new Image { Filename = "plain.zip", FileData = Zip(("index.html", "own"), ("a.txt", "a")) };
            await Media.Save(plain);
            Assert.Equal("own", File.ReadAllText(Path.Combine(await Media.GetDirectory(plain.Id.Value), "index.html")));

            // The manifest here points at index.html itself, and the zip's own file is still not
            // replaced.
            var home = new Image { Filename = "home.zip", FileData = Zip(("imsmanifest.xml", manifest.Replace("course/start", "index")), ("index.html", "own")) };
            await Media.Save(home);
            Assert.Equal("own", File.ReadAllText(Path.Combine(await Media.GetDirectory(home.Id.Value), "index.html")));
        }

        [Fact]
        public async Task ImageTypesByExtensionAndMimeType()
        {
            // GetImageType accepts a filename with an extension in any case, a MIME type or a bare
            // extension; for a name with several dots only the last part counts.
            Assert.Equal("image/jpeg", Media.GetImageType("x.JPEG").MimeType);
            Assert.Equal(System.Drawing.Imaging.ImageFormat.Jpeg, Media.GetImageType("image/jpeg").Format);
            Assert.Equal(System.Drawing.Imaging.ImageFormat.Gif, Media.GetImageType("a.b.gif").Format);
            Assert.IsType<SixLabors.ImageSharp.Formats.Bmp.BmpEncoder>(Media.GetImageType("bmp").Encoder);
            // SVG is known but has no System.Drawing format; an unknown type such as txt gives no
            // entry at all.
            Assert.Null(Media.GetImageType("image/svg").Format);
            Assert.Null(Media.GetImageType("notes.txt"));
            Assert.True(Media.IsImage(new Image { Filename = "x.png" }));
            // Bytes that do not decode as an image give null rather than an exception.
            Assert.Null(await Media.GetImage(Encoding.UTF8.GetBytes("not an image")));
            using var drawn = await Media.GetImage(Draw(7, 3));
            Assert.Equal((7, 3), (drawn.Width, drawn.Height));
        }

        [Fact]
        public async Task ImageContentsAreResizedReencodedAndCached()
        {
            var photo = new Image { Filename = "big.jpg", FileData = Draw(80, 40, jpeg: true) };
            await Media.Save(photo);
            var read = await Media.GetById<Image>(photo.Id.Value);
            var dir = await Media.GetDirectory(photo.Id.Value);
            // With no size or quality the service returns the stored file itself.
            Assert.Equal(File.ReadAllBytes(await Media.GetPath(read)), await Media.GetImageContentsById(photo.Id.Value));
            // An unknown id yields null even when a size is requested.
            Assert.Null(await Media.GetImageContentsById(Guid.NewGuid(), 20));

            // Size sets the width and keeps the aspect ratio: 80 by 40 at size 20 becomes 20 by
            // 10.
            var small = await Media.GetImageContentsById(photo.Id.Value, 20);
            using (var img = await Media.GetImage(small))
                Assert.Equal((20, 10), (img.Width, img.Height));
            // The resized copy is cached beside the original as id_s{size}_q{quality}, with
            // "-default" for a part not given.
            var cached = Path.Combine(dir, N(photo.Id) + "_s20_q-default.jpg");
            Assert.Equal(small, File.ReadAllBytes(cached));

            // A quality alone re-encodes at full size: the quality 10 result stays 80 by 40 and
            // has fewer bytes than the quality 95 one.
            var low = await Media.GetImageContents(read, quality: 10);
            var high = await Media.GetImageContents(read, quality: 95);
            Assert.True(low.Length < high.Length, $"{low.Length} {high.Length}");
            using (var img = await Media.GetImage(low))
                Assert.Equal((80, 40), (img.Width, img.Height));
            Assert.Equal(low, File.ReadAllBytes(Path.Combine(dir, N(photo.Id) + "_s-default_q10.jpg")));

            // the next time the result comes from the file beside the original
            File.WriteAllBytes(cached, new byte[] { 9 });
            // A cache file that exists is returned as it is, even when its contents are no longer
            // an image.
            Assert.Equal(new byte[] { 9 }, await Media.GetImageContents(read, 20));

            var png = new Image { Filename = "small.png", FileData = Draw(30, 60) };
            await Media.Save(png);
            // Size 0 returns the original dimensions, and afterwards an _original file exists in
            // the folder.
            using (var img = await Media.GetImage(await Media.GetImageContents(png, 0)))
                Assert.Equal((30, 60), (img.Width, img.Height));
            Assert.True(File.Exists(Path.Combine(await Media.GetDirectory(png.Id.Value), N(png.Id) + "_original.png")));
            // Size 10 with quality 50 turns 30 by 60 into 10 by 20, cached under a name carrying
            // both values.
            using (var img = await Media.GetImage(await Media.GetImageContents(png, 10, 50)))
                Assert.Equal((10, 20), (img.Width, img.Height));
            Assert.True(File.Exists(Path.Combine(await Media.GetDirectory(png.Id.Value), N(png.Id) + "_s10_q50.png")));
        }

        [Fact]
        public async Task MediaUrlFollowsTheTemplateWhenOneIsSet()
        {
            // The settings object comes from the same fixture as the media service, and the
            // template set here changes the Url built on the next read.
            var settings = db.Get<ISettingsService>();
            var image = new Image { Filename = "u.png", FileData = Draw(2, 2) };
            await Media.Save(image);
            // Only {id} in the template is filled in, with the N-form id.
            settings.MediaUrlTemplate = "https://cdn.example/api/media/{id}";
            // The template is reset in finally so that a failed assertion cannot leave it set for
            // later tests on the same fixture.
            try
            {
                Assert.Equal($"https://cdn.example/api/media/{N(image.Id)}", (await Media.GetById<Image>(image.Id.Value)).Url);
            }
            finally
            {
                settings.MediaUrlTemplate = null;
            }
            // With the template cleared, Url returns to the local /media path form.
            Assert.Equal($"/media/{N(image.Id)}/{N(image.Id)}.png", (await Media.GetById<Image>(image.Id.Value)).Url);
        }
    }
}
