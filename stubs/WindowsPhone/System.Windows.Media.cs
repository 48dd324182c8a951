// Stand-in for the Windows Phone platform: System.Windows.Media, .Animation and .Imaging (data only, no drawing).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows.Controls;

namespace System.Windows.Media
{
    public struct Color
    {
        public byte A { get; set; }

        public byte R { get; set; }

        public byte G { get; set; }

        public byte B { get; set; }

        public static Color FromArgb(byte a, byte r, byte g, byte b)
        {
            Color c = new Color();
            c.A = a;
            c.R = r;
            c.G = g;
            c.B = b;
            return c;
        }

        // "#AARRGGBB", "#RRGGBB", "#ARGB", "#RGB" or a name of Colors; null when not a colour.
        internal static Color? Parse(string s)
        {
            s = s.Trim();
            if (s.StartsWith("#"))
            {
                string h = s.Substring(1);
                uint v;
                if (!uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v))
                {
                    return null;
                }
                switch (h.Length)
                {
                    case 8:
                        return FromArgb((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
                    case 6:
                        return FromArgb(255, (byte)(v >> 16), (byte)(v >> 8), (byte)v);
                    case 4:
                        return FromArgb((byte)(((v >> 12) & 15) * 17), (byte)(((v >> 8) & 15) * 17), (byte)(((v >> 4) & 15) * 17), (byte)((v & 15) * 17));
                    case 3:
                        return FromArgb(255, (byte)(((v >> 8) & 15) * 17), (byte)(((v >> 4) & 15) * 17), (byte)((v & 15) * 17));
                }
                return null;
            }
            PropertyInfo pi = typeof(Colors).GetProperty(s, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
            if (pi != null)
            {
                return (Color)pi.GetValue(null, null);
            }
            return null;
        }
    }

    /// <summary>
    /// Only five named colours exist in this stub, so Color.Parse by name finds only these. The
    /// platform's Colors also has Blue, Green, Gray, Yellow and more.
    /// </summary>
    public sealed class Colors
    {
        public static Color Black { get { return Color.FromArgb(255, 0, 0, 0); } }

        public static Color White { get { return Color.FromArgb(255, 255, 255, 255); } }

        public static Color Transparent { get { return Color.FromArgb(0, 255, 255, 255); } }

        public static Color Red { get { return Color.FromArgb(255, 255, 0, 0); } }

        public static Color Orange { get { return Color.FromArgb(255, 255, 165, 0); } }
    }

    public abstract class Brush : DependencyObject
    {
    }

    public sealed class SolidColorBrush : Brush
    {
        public SolidColorBrush()
        {
        }

        public SolidColorBrush(Color color)
        {
            this.Color = color;
        }

        public Color Color { get; set; }
    }

    public sealed class FontFamily
    {
        public FontFamily(string familyName)
        {
            this.Source = familyName;
        }

        public string Source { get; private set; }
    }

    public abstract class ImageSource : DependencyObject
    {
    }

    public abstract class Projection : DependencyObject
    {
    }

    public sealed class PlaneProjection : Projection
    {
        public static readonly DependencyProperty RotationXProperty = DependencyProperty.Register("RotationX", typeof(double), typeof(PlaneProjection), null);
    }

    /// <summary>
    /// Fill (value 1) is missing from this stub. The platform's Stretch has it between None and
    /// Uniform.
    /// </summary>
    public enum Stretch
    {
        None = 0,
        Uniform = 2,
        UniformToFill = 3
    }

    public static class VisualTreeHelper
    {
        // No visual tree: the logical children stand in for it; null when there is none.
        public static DependencyObject GetChild(DependencyObject reference, int childIndex)
        {
            FrameworkElement fe = reference as FrameworkElement;
            if (fe == null || childIndex < 0)
            {
                return null;
            }
            int i = 0;
            foreach (FrameworkElement c in fe.LogicalChildren())
            {
                if (i++ == childIndex)
                {
                    return c;
                }
            }
            return null;
        }
    }
}

namespace System.Windows.Media.Imaging
{
    public abstract class BitmapSource : ImageSource
    {
        // Keeps the stream's bytes (no decoding).
        public void SetSource(Stream streamSource)
        {
            MemoryStream ms = new MemoryStream();
            streamSource.CopyTo(ms);
            this.Data = ms.ToArray();
        }

        public byte[] Data { get; private set; }
    }

    public sealed class BitmapImage : BitmapSource
    {
        public BitmapImage()
        {
        }

        public BitmapImage(Uri uriSource)
        {
            this.UriSource = uriSource;
        }

        public Uri UriSource { get; set; }
    }
}

namespace System.Windows.Media.Animation
{
    public abstract class Timeline : DependencyObject
    {
        public event EventHandler Completed;

        internal DependencyObject Target { get; set; }

        internal PropertyPath TargetProperty { get; set; }

        internal void RaiseCompleted()
        {
            if (this.Completed != null)
            {
                this.Completed(this, EventArgs.Empty);
            }
        }
    }

    public sealed class TimelineCollection : Collection<Timeline>
    {
    }

    public sealed class Storyboard : Timeline
    {
        private readonly TimelineCollection children = new TimelineCollection();

        public TimelineCollection Children
        {
            get { return this.children; }
        }

        public static void SetTarget(Timeline timeline, DependencyObject target)
        {
            timeline.Target = target;
        }

        public static void SetTargetProperty(Timeline element, PropertyPath path)
        {
            element.TargetProperty = path;
        }

        // No animation: jumps to the end values and raises Completed through the dispatcher.
        public void Begin()
        {
            foreach (Timeline t in this.children)
            {
                DoubleAnimationUsingKeyFrames d = t as DoubleAnimationUsingKeyFrames;
                // Only DoubleAnimationUsingKeyFrames children get a value, and key times and
                // easing are ignored. A target property given as a PropertyPath built from a
                // string is skipped, because its Parameter is not a DependencyProperty. The
                // platform resolves string paths and animates the other timeline types too.
                if (d != null && d.Target != null && d.KeyFrames.Count > 0 && d.TargetProperty != null)
                {
                    DependencyProperty dp = d.TargetProperty.Parameter as DependencyProperty;
                    if (dp != null)
                    {
                        d.Target.SetValue(dp, d.KeyFrames[d.KeyFrames.Count - 1].Value);
                    }
                }
            }
            System.Windows.Threading.Dispatcher.Current.BeginInvoke(delegate
            {
                foreach (Timeline t in this.children)
                {
                    t.RaiseCompleted();
                }
                this.RaiseCompleted();
            });
        }
    }

    public sealed class DoubleAnimationUsingKeyFrames : Timeline
    {
        private readonly DoubleKeyFrameCollection keyFrames = new DoubleKeyFrameCollection();

        public DoubleKeyFrameCollection KeyFrames
        {
            get { return this.keyFrames; }
        }
    }

    public abstract class DoubleKeyFrame : DependencyObject
    {
        public KeyTime KeyTime { get; set; }

        public double Value { get; set; }
    }

    public sealed class DoubleKeyFrameCollection : Collection<DoubleKeyFrame>
    {
    }

    public sealed class EasingDoubleKeyFrame : DoubleKeyFrame
    {
        public IEasingFunction EasingFunction { get; set; }
    }

    public interface IEasingFunction
    {
    }

    public enum EasingMode
    {
        EaseOut = 0,
        EaseIn = 1
    }

    public abstract class EasingFunctionBase : DependencyObject, IEasingFunction
    {
        public EasingMode EasingMode { get; set; }
    }

    public sealed class QuadraticEase : EasingFunctionBase
    {
    }

    public struct KeyTime
    {
        public TimeSpan TimeSpan { get; private set; }

        public static KeyTime FromTimeSpan(TimeSpan timeSpan)
        {
            KeyTime k = new KeyTime();
            k.TimeSpan = timeSpan;
            return k;
        }

        public static implicit operator KeyTime(TimeSpan timeSpan)
        {
            return FromTimeSpan(timeSpan);
        }
    }
}
