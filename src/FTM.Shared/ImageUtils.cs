using System;
using System.Drawing;
using MyFamily.Shared;

namespace FTM.Shared
{
    public static class ImageUtils
    {
        private const int ThumbnailSize = 96;

        /// <summary>A thumbnail of the image file, no larger than 96 pixels either way.</summary>
        public static object CreateThumbnail(string fileName)
        {
            using (var image = Image.FromFile(fileName))
                return Scale(image, new Rectangle(0, 0, image.Width, image.Height));
        }

        /// <summary>A thumbnail of the cropped part of the image file.</summary>
        public static object CreateThumbnail(string fileName, CropRect crop)
        {
            using (var image = Image.FromFile(fileName))
                return Scale(image, new Rectangle(crop.X, crop.Y, crop.Width, crop.Height));
        }

        private static Image Scale(Image image, Rectangle source)
        {
            double factor = Math.Min(1.0, (double)ThumbnailSize / Math.Max(source.Width, source.Height));
            var thumbnail = new Bitmap(Math.Max(1, (int)(source.Width * factor)), Math.Max(1, (int)(source.Height * factor)));
            using (var graphics = Graphics.FromImage(thumbnail))
                graphics.DrawImage(image, new Rectangle(0, 0, thumbnail.Width, thumbnail.Height), source, GraphicsUnit.Pixel);
            return thumbnail;
        }
    }
}
