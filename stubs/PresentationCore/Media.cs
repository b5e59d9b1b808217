// Stand-in for WPF's PresentationCore (System.Windows.Media colours and colour brushes) so that the
// settings, which hold WPF colours, and the collision groups, which hold brushes, can be made under
// Mono when the tests run. The build uses the real assembly.
namespace System.Windows.Media
{
    public struct Color : IEquatable<Color>
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }

        public static Color FromArgb(byte a, byte r, byte g, byte b) => new Color { A = a, R = r, G = g, B = b };
        public static Color FromRgb(byte r, byte g, byte b) => FromArgb(255, r, g, b);

        public bool Equals(Color other) => A == other.A && R == other.R && G == other.G && B == other.B;
        public override bool Equals(object obj) => obj is Color other && Equals(other);
        public override int GetHashCode() => (A << 24) | (R << 16) | (G << 8) | B;
        public override string ToString() => string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", A, R, G, B);

        public static bool operator ==(Color a, Color b) => a.Equals(b);
        public static bool operator !=(Color a, Color b) => !a.Equals(b);
    }

    /// <summary>The named colours the viewer uses, with the values of the known colours of the same name.</summary>
    public static class Colors
    {
        private static Color Named(string name)
        {
            var known = System.Drawing.Color.FromName(name);
            return Color.FromArgb(known.A, known.R, known.G, known.B);
        }

        public static Color Black => Named(nameof(Black));
        public static Color Blue => Named(nameof(Blue));
        public static Color CadetBlue => Named(nameof(CadetBlue));
        public static Color Chocolate => Named(nameof(Chocolate));
        public static Color Cyan => Named(nameof(Cyan));
        public static Color DarkBlue => Named(nameof(DarkBlue));
        public static Color DarkMagenta => Named(nameof(DarkMagenta));
        public static Color DarkRed => Named(nameof(DarkRed));
        public static Color Fuchsia => Named(nameof(Fuchsia));
        public static Color Gold => Named(nameof(Gold));
        public static Color Green => Named(nameof(Green));
        public static Color HotPink => Named(nameof(HotPink));
        public static Color LightBlue => Named(nameof(LightBlue));
        public static Color LightGreen => Named(nameof(LightGreen));
        public static Color LightSalmon => Named(nameof(LightSalmon));
        public static Color Lime => Named(nameof(Lime));
        public static Color LimeGreen => Named(nameof(LimeGreen));
        public static Color Maroon => Named(nameof(Maroon));
        public static Color Navy => Named(nameof(Navy));
        public static Color Orange => Named(nameof(Orange));
        public static Color Pink => Named(nameof(Pink));
        public static Color Red => Named(nameof(Red));
        public static Color Transparent => Named(nameof(Transparent));
        public static Color White => Named(nameof(White));
        public static Color Yellow => Named(nameof(Yellow));
    }

    /// <summary>A brush of one colour, as the collision groups hand their node colour to the views.</summary>
    public class SolidColorBrush
    {
        public SolidColorBrush(Color color)
        {
            Color = color;
        }

        public Color Color { get; set; }
    }

    /// <summary>The named brushes the viewer uses.</summary>
    public static class Brushes
    {
        public static SolidColorBrush Blue => new SolidColorBrush(Colors.Blue);
        public static SolidColorBrush Red => new SolidColorBrush(Colors.Red);
    }
}
