/*
 * An observable list of viewer mouse bindings whose action is the OpenGL viewer's wheel action; it
 * adds no members of its own.
 */
using System.Collections.ObjectModel;
using MeldeRix.Graphics.OpenGL;

namespace UBVS.WpfUtils.Collections {
  public class MouseWheelBindingCollection : ObservableCollection<ViewerMouseBinding<OpenGLViewer.MouseWheelAction>> {
  }
}
