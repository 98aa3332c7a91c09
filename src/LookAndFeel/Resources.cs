using System;
using System.Drawing;

namespace Renmeza.Torridon.LookAndFeel
{
    /// <summary>
    /// The grid's images. The art is missing, so each one is a blank 16x16 placeholder, made once
    /// so that a cell's value can be compared with the image it was given.
    /// </summary>
    internal static class Resources
    {
        private static readonly Bitmap mFavourite = new Bitmap(16, 16);
        private static readonly Bitmap mNotFavourite = new Bitmap(16, 16);
        private static readonly Bitmap mBlank = new Bitmap(16, 16);
        private static readonly Bitmap mLocked = new Bitmap(16, 16);
        private static readonly Bitmap mError = new Bitmap(16, 16);
        private static readonly Bitmap mUpdateIcon = new Bitmap(16, 16);
        private static readonly Bitmap mIncompleteDevice = new Bitmap(16, 16);

        internal static Bitmap Favourite { get { return mFavourite; } }
        internal static Bitmap NotFavourite { get { return mNotFavourite; } }
        internal static Bitmap Blank { get { return mBlank; } }
        internal static Bitmap Locked { get { return mLocked; } }
        internal static Bitmap Error { get { return mError; } }
        internal static Bitmap UpdateIcon { get { return mUpdateIcon; } }
        internal static Bitmap IncompleteDevice { get { return mIncompleteDevice; } }
    }
}
