using System.Drawing;

namespace Renmeza.Torridon.LookAndFeel
{
    /// <summary>
    /// The grid's images. The art is missing, so each one is a blank 16x16 placeholder, made once
    /// so that a cell's value can be compared with the image it was given.
    /// </summary>
    internal static class Resources
    {
        internal static readonly Bitmap Favourite = new Bitmap(16, 16);
        internal static readonly Bitmap NotFavourite = new Bitmap(16, 16);
        internal static readonly Bitmap Blank = new Bitmap(16, 16);
        internal static readonly Bitmap Locked = new Bitmap(16, 16);
        internal static readonly Bitmap Error = new Bitmap(16, 16);
        internal static readonly Bitmap UpdateIcon = new Bitmap(16, 16);
        internal static readonly Bitmap IncompleteDevice = new Bitmap(16, 16);
    }
}
