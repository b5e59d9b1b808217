// Stand-in for the vendor viewer's mouse actions, the values its mouse bindings map gestures to.
namespace MeldeRix.Graphics.OpenGL
{
    /// <summary>What the viewer does while a bound mouse gesture moves or wheels.</summary>
    public enum ViewerMouseAction
    {
        Pan,
        Rotate,
        RotateAxis,
        RotateX,
        RotateY,
        RotateZ,
        Zoom,
        ZoomInvert,
    }
}
