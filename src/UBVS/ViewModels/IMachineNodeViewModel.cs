/*
 * Machine-tree node view model that joins tree navigation, display attributes and cloning, wraps a
 * Node, exposes a redraw broadcaster, and can reset its visibility from an IMachineVisibilities.
 */
using System;
using MeldeRix;
using MeldeRix.Graphics;
using MeldeRix.Streaming.Model.MachineTree;

namespace UBVS.ViewModels
{
  /// <summary>
  /// Event signature shared with INodeDisplayAttributesChangedNotifier.
  /// </summary>
  public delegate void NodeDisplayAttributesChangedDelegate(object sender, NodeDisplayAttributesChangedEventArgs e);
  public interface IMachineNodeViewModel : ITreeNodeViewModel, INodeDisplayAttributes, ICloneable
  {
    event NodeDisplayAttributesChangedDelegate DisplayAttributesChanged;
    Node Node { get; }
    IRedrawRequiredBroadcaster RedrawRequiredBroadcaster { get; }
    bool CanBeUsedInEditCollisionChecking { get; }
    void RefreshDisplayAttributes();
    void ResetVisibility(IMachineVisibilities settings);
  }
}
