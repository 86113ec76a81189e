/*
 * Holds a rectangle within an image together with the image's full size, a hash and a name; each
 * value is set once through the constructor and can only be read afterwards.
 */
namespace MyFamily.Shared
{
    /// <summary>The part of an image shown as a person's picture.</summary>
    public class CropRect : TaldaTor.Shared.ICropShape
    {
        /// <summary>
        /// Leaves every number 0 and Hash and Name null.
        /// </summary>
        public CropRect()
        {
        }

        public CropRect(int x, int y, int width, int height, int imageWidth, int imageHeight, string hash, string name)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
            ImageWidth = imageWidth;
            ImageHeight = imageHeight;
            Hash = hash;
            Name = name;
        }

        public int X { get; }
        public int Y { get; }
        public int Width { get; }
        public int Height { get; }
        public int ImageWidth { get; }
        public int ImageHeight { get; }
        public string Hash { get; }
        public string Name { get; }
    }
}
