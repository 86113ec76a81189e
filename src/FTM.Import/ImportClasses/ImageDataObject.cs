/*
 * Carries one media file name together with its raw image bytes, both taken from the constructor.
 */
using FTM.Data.DB;

namespace FTM.Import
{
    class ImageDataObject
    {
        public string fileName;
        public byte[] imageData;

        public ImageDataObject(string fname, byte[] imgData)
        {
            fileName = fname;
            imageData = imgData;
        }
        ~ImageDataObject()
        {
            imageData = null;
        }
    }
}
