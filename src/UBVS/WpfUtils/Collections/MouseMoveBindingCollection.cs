using System.Collections.ObjectModel;
using MeldeRix.Graphics.OpenGL;

namespace UBVS.WpfUtils.Collections {
  /// <summary>A mouse gesture of the viewer and the action it is bound to.</summary>
  public class ViewerMouseBinding<TAction> {
    public OpenGLViewer.MouseMoveInteraction Gesture { get; set; }

    public TAction Action { get; set; }
  }

  public class MouseMoveBindingCollection : ObservableCollection<ViewerMouseBinding<OpenGLViewer.MouseMoveAction>> {
  }
}
