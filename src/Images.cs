using System.Drawing;

namespace Agenda
{
    public static class Images
    {
        /// <summary>
        /// Returns the image embedded in the program under strName, scaled to the given size.
        /// </summary>
        public static Image GetImage(string strName, int intHeight, int intWidth)
        {
            using (Image image = Image.FromStream(typeof(Images).Assembly.GetManifestResourceStream(strName)))
            {
                return new Bitmap(image, intWidth, intHeight);
            }
        }
    }
}
