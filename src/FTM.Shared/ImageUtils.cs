using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using FTM.Shared.Controls.ImageProcessing;
using MyFamily.Shared;

namespace FTM.Shared
{
    public static class ImageUtils
    {
        private const int ThumbnailSize = 96;
        private static readonly string[] ImageExtensions = { ".bmp", ".gif", ".jpg", ".jpeg", ".png", ".tif", ".tiff", ".j2k", ".jp2", ".ico", ".pcx" };
        private static readonly string[] VideoExtensions = { ".avi", ".flv", ".m4v", ".mov", ".mp4", ".mpg", ".mpeg", ".rm", ".wmv" };

        /// <summary>Whether the file is a picture, by its extension.</summary>
        public static bool IsImage(System.IO.FileInfo file) => ImageExtensions.Contains(file.Extension.ToLowerInvariant());

        /// <summary>Whether the file is a video, by its extension.</summary>
        public static bool IsVideo(System.IO.FileInfo file) => VideoExtensions.Contains(file.Extension.ToLowerInvariant());

        /// <summary>A thumbnail of the image file, no larger than 96 pixels either way.</summary>
        public static Image CreateThumbnail(string fileName)
        {
            using (var image = Image.FromFile(fileName))
                return Resize(image, new Rectangle(0, 0, image.Width, image.Height), ThumbnailSize);
        }

        /// <summary>A thumbnail of the cropped part of the image file.</summary>
        public static Image CreateThumbnail(string fileName, CropRect crop) =>
            GetProfileBitmap(fileName, new Rectangle(crop.X, crop.Y, crop.Width, crop.Height));

        /// <summary>A person's picture: the cropped part of the image file, no larger than 96 pixels either way.</summary>
        public static Image GetProfileBitmap(string fileName, Rectangle crop)
        {
            using (var image = Image.FromFile(fileName))
                return Resize(image, crop, ThumbnailSize);
        }

        /// <summary>The image of the file, read into memory (the file is not kept open).</summary>
        public static Bitmap GdiImageFromFile(string fileName)
        {
            using (var image = Image.FromFile(fileName))
                return new Bitmap(image);
        }

        public static Image ImageFromFile(string fileName) => GdiImageFromFile(fileName);

        /// <summary>The image drawn at the new size, on the background color.</summary>
        public static Image Resize(Bitmap image, Size size, Color background)
        {
            var resized = new Bitmap(size.Width, size.Height);
            if (image.HorizontalResolution > 0 && image.VerticalResolution > 0)
                resized.SetResolution(image.HorizontalResolution, image.VerticalResolution);
            using (var graphics = Graphics.FromImage(resized))
            {
                graphics.Clear(background);
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.DrawImage(image, new Rectangle(0, 0, size.Width, size.Height));
            }
            return resized;
        }

        /// <summary>Saves the image in the format; JPEG with the quality (0-100).</summary>
        public static void Save(Bitmap image, ImageFormat format, long quality, string fileName)
        {
            ImageCodecInfo codec = ImageCodecInfo.GetImageEncoders().FirstOrDefault(c => c.FormatID == format.Guid);
            if (codec == null)
            {
                image.Save(fileName, format);
                return;
            }
            using (var parameters = new EncoderParameters(1))
            {
                parameters.Param[0] = new EncoderParameter(Encoder.Quality, quality);
                image.Save(fileName, codec, parameters);
            }
        }

        /// <summary>A copy of the image with the watermark's text written in its lower right corner.</summary>
        public static Image SetWatermark(WatermarkOptions options, Image image)
        {
            var marked = new Bitmap(image);
            if (!string.IsNullOrEmpty(options?.Text))
            {
                using (var graphics = Graphics.FromImage(marked))
                using (var font = new Font(FontFamily.GenericSansSerif, Math.Max(8, marked.Height / 20f), GraphicsUnit.Pixel))
                using (var brush = new SolidBrush(Color.FromArgb(128, Color.White)))
                {
                    SizeF size = graphics.MeasureString(options.Text, font);
                    graphics.DrawString(options.Text, font, brush, marked.Width - size.Width, marked.Height - size.Height);
                }
            }
            return marked;
        }

        public static Bitmap BitmapSourceToBitmap(Image image) => image as Bitmap ?? new Bitmap(image);

        private static Image Resize(Image image, Rectangle source, int maxSize)
        {
            double factor = Math.Min(1.0, (double)maxSize / Math.Max(source.Width, source.Height));
            var thumbnail = new Bitmap(Math.Max(1, (int)(source.Width * factor)), Math.Max(1, (int)(source.Height * factor)));
            using (var graphics = Graphics.FromImage(thumbnail))
                graphics.DrawImage(image, new Rectangle(0, 0, thumbnail.Width, thumbnail.Height), source, GraphicsUnit.Pixel);
            return thumbnail;
        }
    }
}
