using System.Collections.ObjectModel;
using MeldeRix.Graphics.OpenGL;

namespace UBVS.WpfUtils.Collections
{
    /// <summary>
    /// A mouse gesture (buttons, modifiers and keys held) and the viewer action it starts.
    /// </summary>
    public class ViewerMouseBinding
    {
        public ViewerMouseBinding()
        {
        }

        public ViewerMouseBinding(OpenGLViewer.MouseMoveInteraction gesture, ViewerMouseAction action)
        {
            Gesture = gesture;
            Action = action;
        }

        public OpenGLViewer.MouseMoveInteraction Gesture { get; set; }

        public ViewerMouseAction Action { get; set; }
    }

    /// <summary>
    /// The viewer's bindings for moving the mouse.
    /// </summary>
    public class MouseMoveBindingCollection : ObservableCollection<ViewerMouseBinding>
    {
    }
}
