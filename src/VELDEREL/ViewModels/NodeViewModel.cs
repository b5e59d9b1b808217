using System;
using System.Collections.ObjectModel;
using MeldeRix;
using MeldeRix.Core.Graphics;
using MeldeRix.Graphics;
using MeldeRix.Util;
using VELDEREL.Common;
using VELDEREL.Util;

namespace VELDEREL.ViewModels
{
  /// <summary>
  /// Base class for each child node in the CollisionsTreeView
  /// </summary>
  public class NodeViewModel : BaseNodeViewModel, INodeViewModel
  {
    private float _opacity;
    private ComponentVisibility _visibility;

    /// <summary>
    /// Constructor for a node with a specified parent and RedrawRequiredBroadcaster.
    /// </summary>
    public NodeViewModel(INodeViewModel parent, IRedrawRequiredBroadcaster redrawRequiredBroadcaster) :
      base(redrawRequiredBroadcaster)
    {
      Parent        = parent;
      Children      = new ObservableCollection<INodeViewModel>();
      // New nodes start hidden at half opacity until ResetVisibility or a setter changes them.
      _opacity      = 0.5f;
      _visibility   = ComponentVisibility.HIDDEN;
    }

    /// <summary>
    /// Constructor for a node with a specified parent. The RedrawRequiredBroadcaster is copied from
    /// the parent.
    /// </summary>
    public NodeViewModel(INodeViewModel parent) : this(parent, parent.RedrawRequiredBroadcaster) { }

    /// <summary>
    /// Creates a new node with the same parent and RedrawRequiredBroadcaster.
    /// </summary>
    public override object Clone()
    {
      // Children and display state are not copied; the clone starts empty with the default opacity
      // and visibility.
      return new NodeViewModel(Parent, RedrawRequiredBroadcaster);
    }

    public float Opacity
    {
      get => _opacity;
      set
      {
        SetOpacity(value);
        // A redraw is requested even if the value did not change.
        RedrawRequiredBroadcaster.TriggerRedrawRequired();
      }
    }

    public ComponentVisibility Visibility
    {
      get => _visibility;
      set
      {
        SetVisibility(value);
        RedrawRequiredBroadcaster.TriggerRedrawRequired();
      }
    }

    public ObservableCollection<INodeViewModel> Children { get; }

    public INodeViewModel           Parent        { get; }

    /// <summary>
    /// Checks, if any parent node is highlighted.
    /// </summary>
    public bool IsAnyParentHighlighted()
    {
      // Walks up to the root, which is the node whose Parent is null.
      for( INodeViewModel parent = Parent; parent != null; parent = parent.Parent )
      {
        if( parent.IsHighlighted )
          return true;
      }

      return false;
    }

    /// <summary>
    /// Iterates over all child nodes to execute the specified action and/or returns the first matching node according
    /// to the specified predicate. If both the action and the predicate are specified, then the predicate first
    /// determines matching nodes for the action. If only the action is specified, it is executed for each child node.
    /// If only the predicate is specified, the first matching node is returned.
    /// </summary>
    public void DoForEachBelow<TNode>(Action<TNode> action, Predicate<TNode> predicate = null) where TNode : INodeViewModel
    {
      foreach (var child in Children)
      {
        if (child is TNode)
        {
          var nodeChild = (TNode) child;
          if (predicate == null || predicate(nodeChild))
            action(nodeChild);
        }
        
        // Recursion is unconditional, so children of a non-matching or differently typed node are
        // still visited and the whole subtree is walked.
        child.DoForEachBelow(action, predicate);
      }
    }

    /// <summary>
    /// Returns the first child node that satisfies the specified predicate.
    /// </summary>
    public TNode FindFirstBelow<TNode>(Predicate<TNode> predicate = null) where TNode : INodeViewModel
    {
      foreach (var child in Children)
      {
        if (child is TNode)
        {
          var nodeChild = (TNode)child;
          if (predicate == null || predicate(nodeChild))
            return nodeChild;
        }

        // A match in a deeper subtree is returned before any later sibling is checked, so the
        // search is depth-first in child order.
        var childResult = child.FindFirstBelow(predicate);
        if (childResult != null)
          return childResult;
      }

      // For a reference TNode this is null, which is also what the caller's null check above
      // relies on to keep searching.
      return default;
    }

    /// <summary>
    /// Method to notify the main user control that the display attributes may have changed outside this user control.
    /// </summary>
    public void RefreshDisplayAttributes()
    {
      OnDisplayAttributesChanged();
    }

    public void ResetVisibility(IMachineVisibilities settings)
    {
      ComponentVisibility visibility = GetNodeVisibilityFromSettings(settings);

      // Only this node is updated here; children are not touched, so the caller must reset each
      // node in the tree itself.
      SetVisibility(visibility, doRefresh: false);
      // Opacity is reset only for transparent nodes; other visibilities keep whatever opacity the
      // node had before.
      if (visibility == ComponentVisibility.TRANSPARENT)
        SetOpacity(0.5f, doRefresh: false);
    }

    protected void OnDisplayAttributesChanged()
    {
      DisplayAttributesChanged?.Invoke(this, new NodeDisplayAttributesChangedEventArgs(Id, this));
    }

    public event NodeDisplayAttributesChangedDelegate DisplayAttributesChanged;

    /// <summary>
    /// Type checks run in order, so a node matching several checks gets the first rule; machine
    /// components are whatever remains.
    /// </summary>
    private ComponentVisibility GetNodeVisibilityFromSettings(IMachineVisibilities settings)
    {
      // collision elements are always hidden
      if (this is CollisionNodeViewModel || this is CollisionsRootNodeViewModel)
        return ComponentVisibility.HIDDEN;

      if (this is ToolNodeViewModel)
        return settings.ToolVisibility;

      if (this is FixtureNodeViewModel)
        return settings.FixtureVisibility;

      if (this is TailStockNodeViewModel)
        return settings.FixtureVisibility; //Use fixture settings for tailstock to make the visibility dependent on the current fixture

      if (this is WorkpieceNodeViewModel)
        return settings.WorkpieceVisibility;

      // With the default simulation type the stock is always shown colored, ignoring the stock
      // setting.
      if (this is StockNodeViewModel)
        return settings.CurrentSimType != default(SimulationType) ? settings.StockVisibility : ComponentVisibility.COLORED;

      // machine components
      if (settings.CurrentSimType == SimulationType.MachineAxisSimulation || settings.CurrentSimType == SimulationType.MachineDynamicSimulation)
      {
        // hide machine housing, if machine is hidden
        if (this.Id.StartsWith("mh_"))
          return MinVisibility(settings.MachineHousingVisibility, settings.MachineVisibility);

        return settings.MachineVisibility;
      }

      return ComponentVisibility.COLORED;
    }

    /// <summary>
    /// Hidden when either is hidden, colored only when both are colored, otherwise transparent; for
    /// example HIDDEN and TRANSPARENT gives HIDDEN.
    /// </summary>
    private static ComponentVisibility MinVisibility(ComponentVisibility v1, ComponentVisibility v2)
    {
      if (v1 == ComponentVisibility.HIDDEN || v2 == ComponentVisibility.HIDDEN)
        return ComponentVisibility.HIDDEN;

      if (v1 == ComponentVisibility.COLORED && v2 == ComponentVisibility.COLORED)
        return ComponentVisibility.COLORED;

      return ComponentVisibility.TRANSPARENT;
    }

    private void SetOpacity(float value, bool doRefresh = true)
    {
      // The change events fire only on an actual change, but the push to children below still
      // runs, so children that differ are brought in line.
      if( _opacity != value )
      {
        _opacity = value;
        OnPropertyChanged(nameof(Opacity));
        // Trigger DisplayAttributesChanged event, so the MainViewModel can set the color in its CollisionColorsDictionary.
        OnDisplayAttributesChanged();
      }

      // Each child call also recurses, and this call already walks the whole subtree, so deeper
      // nodes are set more than once; the equality check keeps the repeats from raising events.
      if (doRefresh) 
        // Change opacity of all children nodes as well, regardless of their type.
        this.DoForEachBelow<NodeViewModel>(child => child.SetOpacity(value, doRefresh));
    }

    /// <summary>
    /// Same pattern as SetOpacity: events only on change, propagation to the whole subtree whenever
    /// doRefresh is true.
    /// </summary>
    private void SetVisibility(ComponentVisibility value, bool doRefresh = true)
    {
      if (_visibility != value)
      {
        _visibility = value;
        OnPropertyChanged(nameof(Visibility));
        // Trigger DisplayAttributesChanged event, so the MainViewModel can set the color in its CollisionColorsDictionary.
        OnDisplayAttributesChanged();
      }

      if (doRefresh)
        // Change visibility of all children nodes as well, regardless of their type.
        this.DoForEachBelow<NodeViewModel>(child => child.SetVisibility(value, doRefresh));
    }
  }

  /// <summary>
  /// <para>Generic ViewModel interface for NodeViewModel and LeafViewModel.</para><para />
  /// <para>Windows Presentation Foundation's TreeView cannot handle different types directly,
  /// so ViewModel defines an interface and both types of child nodes implement this interface.</para><para />
  /// <para>For further details see in general:<para />
  /// http://msdn.microsoft.com/en-us/magazine/dd419663.aspx. </para>
  /// </summary>
  public interface IBaseNodeViewModel : ICloneable
  {
    /// <summary>
    /// UnitStructure Id of the node.
    /// </summary>
    string                                    Id                                 { get; set; }

    /// <summary>
    /// Flag, if the node can be part of the edit collision check.
    /// </summary>
    bool                                      CanBeUsedInEditCollisionChecking   { get; }

    /// <summary>
    /// Is this node selected in the TreeView?
    /// </summary>
    bool                                      IsSelected                         { get; set; }

    /// <summary>
    /// Is this node highlighted in the TreeView?
    /// </summary>
    bool                                      IsHighlighted                      { get; set; }

    /// <summary>
    /// Is the node expanded in the TreeView?
    /// </summary>
    bool                                      IsExpanded                         { get; set; }

    /// <summary>
    /// Flag if the component has been modified by user.
    /// </summary>
    bool                                      IsDirty                            { get; }

    /// <summary>
    /// The event is raised when data inside of this node is changed.
    /// </summary>
    event EventHandler                        DataChanged;

    /// <summary>
    /// The event is raised when IsHighlighted is changed.
    /// </summary>
    event EventHandler                        IsHighlightedChanged;

    IRedrawRequiredBroadcaster                RedrawRequiredBroadcaster          { get; }
  }

  public interface INodeViewModel : IBaseNodeViewModel, ICloneable, INodeDisplayAttributes
  {
    ObservableCollection<INodeViewModel>      Children                  { get; }
    INodeViewModel                            Parent                    { get; }

    void DoForEachBelow<TNode>( Action<TNode> action, Predicate<TNode> predicate = null) where TNode : INodeViewModel;
    TNode FindFirstBelow<TNode>(Predicate<TNode> predicate = null) where TNode : INodeViewModel;
    bool IsAnyParentHighlighted();

    void RefreshDisplayAttributes();

    event NodeDisplayAttributesChangedDelegate DisplayAttributesChanged;
  }
}
