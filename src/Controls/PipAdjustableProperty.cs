/*
 * Describes one property value to push onto an element. PropertyName names the target dependency
 * property, and BindableBit picks which of IntValue, DoubleValue or ObjectValue supplies the
 * value. PictureInPictureContainer resolves the name and binds the target with the binding
 * MakeBinding returns, so the entry itself is the binding source.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Galroza.Controls
{
    public class PipAdjustableProperty : FrameworkElement
    {
        public static readonly DependencyProperty PropertyNameProperty = DependencyProperty.Register("PropertyName", typeof(string), typeof(PipAdjustableProperty), new PropertyMetadata(null));
        public static readonly DependencyProperty IntValueProperty =
            DependencyProperty.Register("IntValue", typeof(int), typeof(PipAdjustableProperty), new PropertyMetadata(0));
        public static readonly DependencyProperty DoubleValueProperty =
            DependencyProperty.Register("DoubleValue", typeof(double), typeof(PipAdjustableProperty), new PropertyMetadata(0.0));
        public static readonly DependencyProperty ObjectValueProperty =
            DependencyProperty.Register("ObjectValue", typeof(object), typeof(PipAdjustableProperty), new PropertyMetadata(null));
        /// <summary>
        /// Defaults to None, so an entry must set it before MakeBinding is called.
        /// </summary>
        public static readonly DependencyProperty BindableBitProperty =
            DependencyProperty.Register("BindableBit", typeof(BindableBit), typeof(PipAdjustableProperty), new PropertyMetadata(BindableBit.None));

        public string PropertyName
        {
            get { return (string)GetValue(PropertyNameProperty); }
            set { SetValue(PropertyNameProperty, value); }
        }
        public int IntValue
        {
            get { return (int)GetValue(IntValueProperty); }
            set { SetValue(IntValueProperty, value); }
        }
        public double DoubleValue
        {
            get { return (double)GetValue(DoubleValueProperty); }
            set { SetValue(DoubleValueProperty, value); }
        }
        public object ObjectValue
        {
            get { return GetValue(ObjectValueProperty); }
            set { SetValue(ObjectValueProperty, value); }
        }
        public BindableBit BindableBit
        {
            get { return (BindableBit)GetValue(BindableBitProperty); }
            set { SetValue(BindableBitProperty, value); }
        }
        /// <summary>
        /// Each call returns a new binding whose source is this instance, so later changes to the
        /// chosen value property reach every target already bound. Example: BindableBit DoubleValue
        /// with DoubleValue 24 binds the target to 24. BindableBit None, the default, throws.
        /// </summary>
        public Binding MakeBinding()
        {
            switch (BindableBit)
            {
                case BindableBit.IntValue:
                    return new Binding { Source = this, Path = new PropertyPath("IntValue") };
                case BindableBit.DoubleValue:
                    return new Binding { Source = this, Path = new PropertyPath("DoubleValue") };
                case BindableBit.ObjectValue:
                    return new Binding { Source = this, Path = new PropertyPath("ObjectValue") };
                default:
                    throw new Exception("Neither IntValue nor DoubleValue not ObjectValue are set!");
            }
        }
    }
}
