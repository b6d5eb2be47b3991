/*
 * Holds one shared set of WPF colors and brushes as static readonly fields, so views that read the
 * same field paint with the same object. Most entries are brushes ready to assign, while the last
 * few are plain Color values. The fields are initialized in the order they are written when the
 * class is first used, and some of them depend on that order.
 */
using System.Windows.Media;

namespace Galroza.Model.Wpf
{
    public static class GalrozaColors
    {
        /// <summary>
        /// Each SolidColorBrush below is its own instance, even where the colors repeat, so the
        /// several DarkGreen and Black brushes are distinct objects.
        /// </summary>
        public static readonly Brush DefaultTextBrush = new SolidColorBrush(Colors.Black);
        public static readonly Brush SummaryGoodBackgroundBrush = new SolidColorBrush(Colors.DarkGreen);
        /// <summary>
        /// Same RGB bytes as GalrozaLightYellow, but a separate brush object.
        /// </summary>
        public static readonly Brush SummaryBadBackgroundBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0xFF, 0xBB));
        public static readonly Brush SummaryGoodForegroundBrush = new SolidColorBrush(Colors.White);
        public static readonly Brush SummaryBadForegroundBrush = new SolidColorBrush(Colors.Black);
        public static readonly Brush ExerciseFinishedBrush = new SolidColorBrush(Colors.DarkGreen);
        public static readonly Brush ExerciseNormalBrush = new SolidColorBrush(Colors.Black);
        public static readonly Brush ExerciseIndifferentBrush = new SolidColorBrush(Colors.Black);
        public static readonly Brush GoalBackgroundBrush = new SolidColorBrush(Colors.Gray);
        public static readonly Brush GoalForegroundBrush = new SolidColorBrush(Colors.Black);
        public static readonly Brush GoalLineBrush = new SolidColorBrush(Colors.Gold);

        /// <summary>
        /// Must stay above TheEndBrush and GalrozaRed, because static initializers run top to
        /// bottom and a brush built before this field is assigned would read its default value
        /// instead of these bytes.
        /// </summary>
        public static readonly Color GalrozaRedColor = Color.FromRgb(0xDD, 0x13, 0x13);

        /// <summary>
        /// Two brushes are built from one color, so changing one brush's Color later leaves the
        /// other unchanged.
        /// </summary>
        public static readonly Brush TheEndBrush = new SolidColorBrush(GalrozaRedColor);
        public static readonly Brush GalrozaRed = new SolidColorBrush(GalrozaRedColor);

        public static readonly Brush GalrozaPurple = new SolidColorBrush(Color.FromRgb(0x58, 0x39, 0x96));

        /// <summary>
        /// Declared before GalrozaBlack for the same initialization-order reason.
        /// </summary>
        public static readonly Color GalrozaBlackColor = Colors.Black;
        public static readonly Brush GalrozaYellow = new SolidColorBrush(Colors.Yellow);
        public static readonly Brush GalrozaLightYellow = new SolidColorBrush(Color.FromRgb(0xFF, 0xFF, 0xBB));
        public static readonly Brush GalrozaBlack = new SolidColorBrush(GalrozaBlackColor);
        public static readonly Brush GalrozaWhite = new SolidColorBrush(Colors.White);

        public static readonly Brush GalrozaGreen = new SolidColorBrush(Colors.DarkGreen);

        public static readonly Brush GalrozaLightGray = new SolidColorBrush(Color.FromRgb(0xD0, 0xD0, 0xD0));
        /// <summary>
        /// Unlike its neighbours, this reuses the frozen shared brush from Brushes, so any attempt
        /// to modify it throws.
        /// </summary>
        public static readonly Brush GalrozaLightMidGray = Brushes.DarkGray;
        public static readonly Brush GalrozaGray = new SolidColorBrush(Color.FromRgb(0x6E, 0x6E, 0x6E));
        public static readonly Brush GalrozaMidGray = new SolidColorBrush(Color.FromRgb(0x5D, 0x5D, 0x5D));
        public static readonly Brush GalrozaDarkGray = new SolidColorBrush(Color.FromRgb(0x4C, 0x4C, 0x4C));

        /// <summary>
        /// The bytes are written in decimal here: R=48, G=255, B=48.
        /// </summary>
        public static readonly Brush FirstLevelGoodBackground = new SolidColorBrush(Color.FromRgb(48, 255, 48));
        public static readonly Brush FirstLevelGoodForeground = new SolidColorBrush(Colors.Black);
        public static readonly Brush SecondLevelGoodBackground = new SolidColorBrush(Colors.DarkGreen);
        public static readonly Brush SecondLevelGoodForeground = new SolidColorBrush(Colors.White);

        public static readonly Brush FirstLevelBadBackground = new SolidColorBrush(Colors.Yellow);
        public static readonly Brush FirstLevelBadForeground = new SolidColorBrush(Colors.Black);
        public static readonly Brush SecondLevelBadBackground = new SolidColorBrush(Colors.DarkOrange);
        public static readonly Brush SecondLevelBadForeground = new SolidColorBrush(Colors.Black);
        
        /// <summary>
        /// These are Color values rather than brushes, so callers must wrap them in a brush or use
        /// them where a Color is expected.
        /// </summary>
        public static readonly Color Concentric = Colors.Black;
        public static readonly Color Eccentric = Color.FromRgb(0xA3, 0x0E, 0x1E);
        public static readonly Color GhostCar = Colors.DarkGray;
    }
}
