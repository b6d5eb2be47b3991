/*
 * A ScrollViewer that ignores touch pan steps smaller than AmountRequiredToScroll, so small finger
 * movements do not scroll it. Each manipulation delta reaches the base handler only when
 * ShouldScroll accepts it for the current PanningMode.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Galroza.Util;

namespace Galroza.AppControls
{
    public class GrabbableScrollViewer : ScrollViewer
    {
        /// <summary>
        /// Compared against the absolute translation of a single delta, default 20.0.
        /// DeltaManipulation holds only the change since the previous event, so a slow drag whose
        /// steps never exceed it never scrolls.
        /// </summary>
        public static readonly DependencyProperty AmountRequiredToScrollProperty = DependencyProperty.Register(
            "AmountRequiredToScroll", 
            typeof(double), 
            typeof(GrabbableScrollViewer), 
            new PropertyMetadata(20.0)
            );

        protected override void OnManipulationDelta(ManipulationDeltaEventArgs e)
        {
            if (ShouldScroll(e))
                base.OnManipulationDelta(e);
        }

        public double AmountRequiredToScroll
        {
            get { return (double)GetValue(AmountRequiredToScrollProperty); }
            set { SetValue(AmountRequiredToScrollProperty, value); }
        }

        /// <summary>
        /// None never scrolls, and HorizontalFirst or VerticalFirst always do. Otherwise Both needs
        /// either axis over the threshold, and each Only mode needs its own axis. Example with
        /// threshold 20 and a step of X 25, Y 3: Both and HorizontalOnly scroll, VerticalOnly does
        /// not.
        /// </summary>
        private bool ShouldScroll(ManipulationDeltaEventArgs e)
        {
            var panningMode = PanningMode;
            if (panningMode == PanningMode.None)
                return false;
            if (panningMode == PanningMode.HorizontalFirst || panningMode == PanningMode.VerticalFirst)
                return true;
            
            var translation = e.DeltaManipulation.Translation;

            var greaterThanX = DoubleUtil.GreaterThan(Math.Abs(translation.X), AmountRequiredToScroll);
            var greaterThanY = DoubleUtil.GreaterThan(Math.Abs(translation.Y), AmountRequiredToScroll);

            if (panningMode == PanningMode.Both && (greaterThanX || greaterThanY))
                return true;

            if (panningMode == PanningMode.HorizontalOnly && greaterThanX)
                return true;

            return panningMode == PanningMode.VerticalOnly && greaterThanY;
        }
    }
}
