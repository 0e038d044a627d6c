/*
 * Supplies one shared image list, built once on first use, whose indexes match the named
 * constants.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PELDEBEX.Client.Icon
{
    /// <summary>The program's icons by index: blank placeholder images, each of its own flat shade.</summary>
    public static class ControlIconList
    {
        public const int Open = 0, Assign = 1, Find = 2, Filter = 3, Copy = 4, Paste = 5, Delete = 6, Opportunity = 7, Sales = 8, Lead = 9;

        public static ImageList ImageList { get; } = Create();

        private static ImageList Create()
        {
            var list = new ImageList { ColorDepth = ColorDepth.Depth32Bit };
            // Makes one image per constant, from 0 to Lead. The grey level rises by 16 per index:
            // index 0 is 60 and Lead (9) is 204. A constant added after Lead needs this loop bound
            // moved.
            for (int i = 0; i <= Lead; i++)
            {
                var image = new Bitmap(16, 16);
                using (var graphics = Graphics.FromImage(image))
                    graphics.Clear(Color.FromArgb(60 + 16 * i, 60 + 16 * i, 60 + 16 * i));
                list.Images.Add(image);
            }
            return list;
        }
    }
}
