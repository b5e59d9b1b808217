using System;
using System.Reflection;
using System.Windows.Media;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using MeldeRix;
using MeldeRix.Util;

namespace UBVS.Model
{
    /// <summary>
    /// A wrapper of <see cref="Color"/> of System.Windows.Media.
    /// </summary>
    [Serializable]
    [StopReflectionAndCloneUsingSerializazion(false)]
    public struct MediaColorWrapper:IXmlSerializable
    {
        private DrawingColorWrapper color;

        /// <summary>
        /// Linear reflection scan over all named colors; returns the first name with equal ARGB, or
        /// null.
        /// </summary>
        private static string GetColorName( Color color )
        {
            foreach ( var colorProp in typeof(Colors).GetProperties(BindingFlags.Static|BindingFlags.Public) )
            {
                if ( (Color)colorProp.GetValue(null,null) == color )
                {
                    return colorProp.Name;
                }
            }

            return null;
        }

        /// <summary>
        /// Constructs the wrapper from a windows color.
        /// Because wpf colors (System.Windows.Media.Color) cannot be mapped to drawing colors (System.Drawing.Color)
        /// the deserialized color will be a the drawing color of a known color with the same name, if it exists. Otherwise the deserialized color
        /// will be the exact color passed in the constructor.
        /// </summary>
        public MediaColorWrapper( System.Windows.Media.Color color )
        {
            // Named colors are stored by name so they serialize as the known color; others keep
            // their exact ARGB.
            var knownColorName = GetColorName(color);

            if ( knownColorName != null )
            {
                this.color = System.Drawing.Color.FromName(knownColorName);
            }
            else
            {
                this.color = TypeConverter.CastToDrawing(color);
            }
        }

        /// <summary>
        /// Constructs the instance from a drawing color
        /// </summary>
        public MediaColorWrapper( DrawingColorWrapper color )
        {
            this.color = color;
        }

        /// <summary>
        /// Implicitly converts from a color of System.Drawing
        /// </summary>
        public static implicit operator MediaColorWrapper(DrawingColorWrapper src)
        {
            return new MediaColorWrapper( src );
        }

        /// <summary>
        /// Implicitly converts to a color of System.Drawing
        /// </summary>
        public static implicit operator DrawingColorWrapper(MediaColorWrapper src)
        {
            return src.color;
        }

        /// <summary>
        /// Implicitly converts from a color of System.Windows.Media
        /// </summary>
        public static implicit operator MediaColorWrapper(System.Windows.Media.Color src)
        {
            return new MediaColorWrapper( src );
        }

        /// <summary>
        /// Implicitly converts to a color of System.Windows.Media
        /// </summary>
        public static implicit operator System.Windows.Media.Color(MediaColorWrapper src)
        {
            // Round trip through a named color keeps its ARGB, since the name was chosen by exact
            // equality.
            return System.Windows.Media.Color.FromArgb(src.A, src.R, src.G, src.B);
        }

        /// <summary>
        /// The corresponding drawing color of this instance.
        /// </summary>
        public System.Drawing.Color ToDrawingColor()
        {
            return color;
        }

        /// <summary>
        /// Same as <see cref="System.Windows.Media.Color"/>.A
        /// </summary>
        public byte A
        {
            get
            {
                return color.A;
            }
        }

        /// <summary>
        /// Same as <see cref="System.Windows.Media.Color"/>.R
        /// </summary>
        public byte R
        {
            get
            {
                return color.R;
            }
        }

        /// <summary>
        /// Same as <see cref="System.Windows.Media.Color"/>.G
        /// </summary>
        public byte G
        {
            get
            {
                return color.G;
            }
        }

        /// <summary>
        /// Same as <see cref="System.Windows.Media.Color"/>.B
        /// </summary>
        public byte B
        {
            get
            {
                return color.B;
            }
        }

        public XmlSchema GetSchema()
        {
            return color.GetSchema();
        }

        /// <summary>
        /// XML reading and writing are delegated to the wrapped drawing color, so the format is its
        /// format.
        /// </summary>
        public void ReadXml( XmlReader reader )
        {
            color.ReadXml( reader );
        }

        public void WriteXml( XmlWriter writer )
        {
            color.WriteXml( writer );
        }

        /// <summary>
        /// Compares two instances.
        /// </summary>
        public override bool Equals(object obj)
        {
            // Equality and hash come from the wrapped drawing color, so a named and an unnamed
            // color with equal ARGB may compare unequal.
            return obj != null && obj is MediaColorWrapper && color.Equals(((MediaColorWrapper)obj).color);
        }

        /// <summary>
        /// Calculates the hash of the color.
        /// </summary>
        public override int GetHashCode()
        {
            return color.GetHashCode();
        }
    }
}
