/*
 * Templated control that shows two pieces of content, one large and one small, and swaps them
 * between the "PrimaryIsLarge" and "SecondaryIsLarge" visual states of the "PictureInPicture"
 * group on the template's layout root. OnApplyTemplate wires the toggle and show/hide buttons,
 * caches that state group and applies the starting sizes with the primary content large. Each
 * later state change re-runs the adjustments. The large content's visual tree gets bindings from
 * every LargeAdjustments collection attached inside it, and the small content's tree gets them
 * from SmallAdjustments, so an element can carry both sets and takes whichever matches its current
 * size.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows.Data;
using System.Windows.Media;

namespace Galroza.Controls
{
    [TemplatePart(Name = "PART_ToggleButton", Type = typeof(Button))]
    [TemplatePart(Name = "PART_LayoutRoot", Type = typeof(Panel))]
    [TemplatePart(Name = "PART_ShowHidePipButton", Type = typeof(Button))]
    [TemplateVisualState(Name = "PrimaryIsLarge", GroupName = "PictureInPicture")]
    [TemplateVisualState(Name = "SecondaryIsLarge", GroupName = "PictureInPicture")]
    public class PictureInPictureContainer : Control
    {
        #region PrimaryContent Property

        public static readonly DependencyProperty PrimaryContentProperty =
            DependencyProperty.Register("PrimaryContent", typeof(object), typeof(PictureInPictureContainer), new PropertyMetadata(null));

        /// <summary>
        /// Gets or sets the primary content.
        /// </summary>
        /// <value>The primary content.</value>
        public object PrimaryContent
        {
            get { return GetValue(PrimaryContentProperty); }
            set { SetValue(PrimaryContentProperty, value); }
        }

        #endregion

        #region SecondaryContent Property

        public static readonly DependencyProperty SecondaryContentProperty =
            DependencyProperty.Register("SecondaryContent", typeof(object), typeof(PictureInPictureContainer), new PropertyMetadata(null));

        /// <summary>
        /// Gets or sets the secondary content.
        /// </summary>
        /// <value>The secondary content.</value>
        public object SecondaryContent
        {
            get { return GetValue(SecondaryContentProperty); }
            set { SetValue(SecondaryContentProperty, value); }
        }

        #endregion

        #region ToggleButtonStyle Property

        /// <summary>
        /// The toggle button style dependency property.
        /// </summary>
        public static readonly DependencyProperty ToggleButtonStyleProperty =
            DependencyProperty.Register("ToggleButtonStyle", typeof(Style), typeof(PictureInPictureContainer), new PropertyMetadata(null));

        /// <summary>
        /// Gets or sets the style for the toggle button.
        /// </summary>
        /// <value>The style for the toggle button.</value>
        public Style ToggleButtonStyle
        {
            get { return (Style)GetValue(ToggleButtonStyleProperty); }
            set { SetValue(ToggleButtonStyleProperty, value); }
        }

        #endregion

        #region ShowPip Property

        /// <summary>
        /// Defaults to true, and in this class only the show/hide template button flips it. How a
        /// false value is shown is left to the template.
        /// </summary>
        public static readonly DependencyProperty PipShowingProperty =
            DependencyProperty.Register("PipShowing", typeof(bool), typeof(PictureInPictureContainer), new PropertyMetadata(true));

        /// <summary>
        /// Gets or sets a value indicating the PiP is showing
        /// </summary>
        /// <value>A value indicating whether the PiP is showing.</value>
        [Bindable(true), Category("Appearance"), Description("Shows the PiP")]
        public bool PipShowing
        {
            get { return (bool)GetValue(PipShowingProperty); }
            set { SetValue(PipShowingProperty, value); }
        }
        #endregion

        ////VISUAL STATE CONTROL
        #region PrimaryIsLarge Property

        /// <summary>
        /// Gets or sets a value indicating whether [primary is large].
        /// </summary>
        /// <value><c>true</c> if [primary is large]; otherwise, <c>false</c>.</value>
        public static readonly DependencyProperty PrimaryIsLargeProperty =
            DependencyProperty.Register("PrimaryIsLarge", typeof(bool), typeof(PictureInPictureContainer), new PropertyMetadata(true));

        /// <summary>
        /// PrimaryIsLarge and SecondaryIsLarge mirror the current visual state so they can be
        /// bound. The GoTo methods write them, but they have no change callback, so setting them
        /// directly does not change the state.
        /// </summary>
        [Bindable(true), Category("Appearance"), Description("Is the Primary Content Large")]
        public bool PrimaryIsLarge
        {
            get { return (bool)GetValue(PrimaryIsLargeProperty); }
            set { SetValue(PrimaryIsLargeProperty, value); }
        }

        #endregion

        #region SecondaryIsLarge Property

        /// <summary>
        /// The secondary is large dependency property.
        /// </summary>
        public static readonly DependencyProperty SecondaryIsLargeProperty =
            DependencyProperty.Register("SecondaryIsLarge", typeof(bool), typeof(PictureInPictureContainer), new PropertyMetadata(false));

        [Bindable(true), Category("Appearance"), Description("Is the Secondary Content Large")]
        public bool SecondaryIsLarge
        {
            get { return (bool)GetValue(SecondaryIsLargeProperty); }
            set { SetValue(SecondaryIsLargeProperty, value); }
        }

        #endregion

        #region LargeAdjustments Property

        /// <summary>
        /// Attached property set on elements inside either content. ApplyAdjustments reads it from
        /// each element in the tree of whichever content is currently large.
        /// </summary>
        public static readonly DependencyProperty LargeAdjustmentsProperty = DependencyProperty.RegisterAttached("LargeAdjustments", typeof(AdjustablePropertyCollection), typeof(PictureInPictureContainer), new PropertyMetadata(null));

        public static void SetLargeAdjustments(DependencyObject element, AdjustablePropertyCollection value)
        {
            element.SetValue(LargeAdjustmentsProperty, value);
        }

        public static AdjustablePropertyCollection GetLargeAdjustments(DependencyObject element)
        {
            return (AdjustablePropertyCollection)element.GetValue(LargeAdjustmentsProperty);
        }
        #endregion

        #region SmallAdjustments Property

        /// <summary>
        /// Works the same way for the content that is currently small. One element may hold both
        /// collections.
        /// </summary>
        public static readonly DependencyProperty SmallAdjustmentsProperty = DependencyProperty.RegisterAttached("SmallAdjustments", typeof(AdjustablePropertyCollection), typeof(PictureInPictureContainer), new PropertyMetadata(null));

        public static void SetSmallAdjustments(DependencyObject element, AdjustablePropertyCollection value)
        {
            element.SetValue(SmallAdjustmentsProperty, value);
        }

        public static AdjustablePropertyCollection GetSmallAdjustments(DependencyObject element)
        {
            return (AdjustablePropertyCollection)element.GetValue(SmallAdjustmentsProperty);
        }
        #endregion

        #region AdditionalButtons Property

        public static readonly DependencyProperty AdditionalButtonsProperty =
            DependencyProperty.Register("AdditionalButtons", typeof(object), typeof(PictureInPictureContainer), new PropertyMetadata(null));

        public object AdditionalButtons
        {
            get { return GetValue(AdditionalButtonsProperty); }
            set { SetValue(AdditionalButtonsProperty, value); }
        }

        #endregion

        #region TemplateInteraction

        /// <summary>
        /// Template parts are found in OnApplyTemplate. _pipStateGroup is looked up from
        /// _layoutRoot and stays null until that panel carries a group named "PictureInPicture".
        /// </summary>
        private Panel _layoutRoot;
        private VisualStateGroup _pipStateGroup;
        private Button _showHidePipButton;
        private Button _toggleButton;

        /// <summary>
        /// Applies the template.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Handlers are detached from the previous template's buttons before the references are
            // replaced, so a re-applied template leaves no click handlers on old parts.
            if (_toggleButton != null)
            {
                _toggleButton.Click -= SwapPicture;
            }

            _toggleButton = GetTemplateChild("PART_ToggleButton") as Button;
            if (_toggleButton != null)
            {
                _toggleButton.Click += SwapPicture;
            }

            if (_showHidePipButton != null)
            {
                _showHidePipButton.Click -= ShowHidePictureInPicture;
            }

            _showHidePipButton = GetTemplateChild("PART_ShowHidePipButton") as Button;
            if (_showHidePipButton != null)
            {
                _showHidePipButton.Click += ShowHidePictureInPicture;
            }

            _layoutRoot = GetTemplateChild("PART_LayoutRoot") as Panel;
            // Without a layout root there is no state group, so swapping and EnforcePrimaryIsLarge
            // do nothing and no adjustments are applied.
            if (_layoutRoot == null) return;

            SetupStateGroup();

            // Applies the starting sizes with the primary content large, matching PrimaryIsLarge's
            // default of true, even though no visual state has been entered yet.
            BindActualContentProperties(PrimaryContent, SecondaryContent);
        }

        private void ShowHidePictureInPicture(object sender, RoutedEventArgs e)
        {
            PipShowing = !PipShowing;
        }

        /// <summary>
        /// Swaps the picture.
        /// </summary>
        private void SwapPicture(object sender, RoutedEventArgs e)
        {
            var stateGroup = GetStateGroup();
            if (stateGroup == null) return;

            // No visual state has been entered until the first GoToState, so a null current state
            // is treated as primary large and the swap goes to secondary. Any other state name in
            // the group throws.
            VisualState currentState = stateGroup.CurrentState;
            if (currentState == null)
            {
                GoToSecondaryIsLarge();
                return;
            }

            switch (currentState.Name)
            {
                case "PrimaryIsLarge":
                    GoToSecondaryIsLarge();
                    break;

                case "SecondaryIsLarge":
                    GoToPrimaryIsLarge();
                    break;

                default:
                    throw new Exception("Don't know which state to transition to!");
            }
        }

        /// <summary>
        /// Goes to secondary is large.
        /// </summary>
        private void GoToSecondaryIsLarge()
        {
            // When the state exists, the group's CurrentStateChanged handler re-binds the
            // adjustments for the new sizes. The two flags are set afterwards, regardless of
            // GoToState's result.
            VisualStateManager.GoToState(this, "SecondaryIsLarge", true);
            SecondaryIsLarge = true;
            PrimaryIsLarge = false;
        }

        /// <summary>
        /// Public way to force the primary content large. It calls GoToPrimaryIsLarge when the
        /// current state is null or anything other than "PrimaryIsLarge", and does nothing when no
        /// state group is found.
        /// </summary>
        public void EnforcePrimaryIsLarge()
        {
            var stateGroup = GetStateGroup();
            if (stateGroup == null) return;

            VisualState currentState = stateGroup.CurrentState;
            if (currentState == null)
            {
                GoToPrimaryIsLarge();
                return;
            }

            switch (currentState.Name)
            {
                case "PrimaryIsLarge":
                    return;
                default:
                    GoToPrimaryIsLarge();
                    return;
            }
        }

        /// <summary>
        /// Goes to primary is large.
        /// </summary>
        private void GoToPrimaryIsLarge()
        {
            VisualStateManager.GoToState(this, "PrimaryIsLarge", true);
            PrimaryIsLarge = true;
            SecondaryIsLarge = false;
        }

        /// <summary>
        /// Finds the group lazily when OnApplyTemplate has not found it yet. It still returns null
        /// when there is no layout root or no matching group.
        /// </summary>
        private VisualStateGroup GetStateGroup()
        {
            if (_pipStateGroup == null)
            {
                SetupStateGroup();
            }
            return _pipStateGroup;
        }

        /// <summary>
        /// Sets up the image state group.
        /// </summary>
        private void SetupStateGroup()
        {
            if (_layoutRoot == null) return;

            VisualStateGroup stateGroup = VisualStateManager.GetVisualStateGroups(_layoutRoot)?
                .OfType<VisualStateGroup>()
                .FirstOrDefault(g => g.Name == "PictureInPicture");

            // Each successful call subscribes ApplyTheProperAdjustments to the group it finds, so
            // state changes drive the re-binding.
            if (stateGroup != null)
            {
                _pipStateGroup = stateGroup;
                _pipStateGroup.CurrentStateChanged += ApplyTheProperAdjustments;
            }
        }

        private void ApplyTheProperAdjustments(object sender, VisualStateChangedEventArgs e)
        {
            // Maps the new state to which content is large. In "SecondaryIsLarge" the secondary
            // content receives the large adjustments and the primary content the small ones. Any
            // other state name throws.
            switch (e.NewState.Name)
            {
                case "PrimaryIsLarge":
                    BindActualContentProperties(PrimaryContent, SecondaryContent);
                    return;

                case "SecondaryIsLarge":
                    BindActualContentProperties(SecondaryContent, PrimaryContent);
                    return;
            }

            throw new Exception($"Unknown state: {e.NewState.Name}");
        }

        private void BindActualContentProperties(object largeContent, object smallContent)
        {
            // Large first, then small. Each content's tree is walked with its own getter, so only
            // the matching collection is read.
            ApplyTemplateAndAdjustments(largeContent, GetLargeAdjustments);
            ApplyTemplateAndAdjustments(smallContent, GetSmallAdjustments);
        }

        private static void ApplyTemplateAndAdjustments(object content, Func<DependencyObject, AdjustablePropertyCollection> adjustmentsGetter)
        {
            // Only Control content is walked. Plain objects such as strings, and elements that are
            // not Controls, get no adjustments.
            if (content is Control c)
            {
                ApplyAdjustments(c, adjustmentsGetter);
            }
        }

        /// <summary>
        /// Recursively binds every element in the tree under depObject. Example: a TextBlock inside
        /// the primary content has a LargeAdjustments entry with FontSize, BindableBit DoubleValue
        /// and DoubleValue 24, and a SmallAdjustments entry with the same but DoubleValue 12. It
        /// gets FontSize bound to 24 while the primary is large and to 12 after a swap, because
        /// SetBinding replaces the earlier binding.
        /// </summary>
        private static void ApplyAdjustments(DependencyObject depObject, Func<DependencyObject, AdjustablePropertyCollection> adjustmentsGetter)
        {
            AdjustablePropertyCollection adjustments = adjustmentsGetter.Invoke(depObject);
            if (adjustments != null)
            {
                foreach (PipAdjustableProperty adjustment in adjustments)
                {
                    // The property is looked up by name on the element's runtime type. A name that
                    // is not a dependency property of that type throws rather than being skipped.
                    var descriptor = DependencyPropertyDescriptor.FromName(adjustment.PropertyName, depObject.GetType(), depObject.GetType());

                    if (descriptor == null)
                    {
                        throw new Exception($"Cannot get property: {adjustment.PropertyName} on type: {depObject.GetType().Name}");
                    }
                    BindingOperations.SetBinding(depObject, descriptor.DependencyProperty, adjustment.MakeBinding());
                }
            }

            if (depObject is FrameworkElement fe)
            {
                // Forces the template so that template-generated children exist before the walk
                // below. Without it, an element not yet templated would have no visual children to
                // adjust.
                fe.ApplyTemplate();
            }

            // Recurses into each visual child with the same getter, so nested elements anywhere in
            // the content are reached.
            if (depObject is Visual)
            {
                //Find every child and apply it
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObject); i++)
                {
                    ApplyAdjustments(VisualTreeHelper.GetChild(depObject, i), adjustmentsGetter);
                }
            }
        }

        #endregion

        /// <summary>
        /// Initializes static members of the <see cref="PictureInPictureContainer"/> class.
        /// </summary>
        static PictureInPictureContainer()
        {
            // Points the default style key at this type, so the theme style for
            // PictureInPictureContainer supplies the template and its named parts.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(PictureInPictureContainer), new FrameworkPropertyMetadata(typeof(PictureInPictureContainer)));
        }
    }
}
