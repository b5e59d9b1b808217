/*
 * Draws a scale marker: the measured text centered in a box of ScaleSize, plus three lines of
 * width 2 in the text color. The base class is given a transparent background and centered bold
 * text, so no quad is drawn behind the label.
 */
using System.Windows;
using System.Windows.Media;
using Font = System.Drawing.Font;
using FontStyle = System.Drawing.FontStyle;

namespace UBVS.Controls
{
    public class ScaleDisplayOverlay : OpenGLMessageOverlay
    {
        public Size ScaleSize { get; }

        public ScaleDisplayOverlay(Size scaleSize, Color textColor)
            : base(Colors.Transparent, textColor, new Font("Arial", 9.35f, FontStyle.Bold))
        {
            ScaleSize = scaleSize;
        }

        public override void Overlay(Point location)
        {

            // Places the text box's top-left corner so that TextArea is centered inside ScaleSize.
            // If there are no messages, the base draw returns early, but the lines below are still
            // drawn.
            base.Overlay(new Point(location.X + (ScaleSize.Width - TextArea.Width) / 2,
                location.Y + (ScaleSize.Height - TextArea.Height) / 2));

            OpenTK.Graphics.OpenGL.GL.Color3(MeldeRix.ManagedConverters.Convert(TextColor));
            OpenTK.Graphics.OpenGL.GL.LineWidth(2);
            OpenTK.Graphics.OpenGL.GL.Begin(OpenTK.Graphics.OpenGL.PrimitiveType.Lines);
            // The lines are two verticals at the left and right edges and one horizontal between
            // them, all shifted down by a quarter of the height. Example with a height of 20: the
            // verticals run from y + 5 to y + 25 and the horizontal sits at y + 15.
            OpenTK.Graphics.OpenGL.GL.Vertex3(location.X, location.Y + ScaleSize.Height / 4, 0);
            OpenTK.Graphics.OpenGL.GL.Vertex3(location.X, location.Y + ScaleSize.Height + ScaleSize.Height / 4, 0);
            OpenTK.Graphics.OpenGL.GL.Vertex3(location.X + ScaleSize.Width, location.Y + ScaleSize.Height / 4, 0);
            OpenTK.Graphics.OpenGL.GL.Vertex3(location.X + ScaleSize.Width, location.Y + ScaleSize.Height + ScaleSize.Height / 4, 0);
            OpenTK.Graphics.OpenGL.GL.Vertex3(location.X, location.Y + ScaleSize.Height / 2 + ScaleSize.Height / 4, 0);
            OpenTK.Graphics.OpenGL.GL.Vertex3(location.X + ScaleSize.Width, location.Y + ScaleSize.Height / 2 + ScaleSize.Height / 4, 0);
            OpenTK.Graphics.OpenGL.GL.End();
        }
    }
}
