/*
 * Event data for DisplayAttributesChanged, carrying the Id of the changed node and the node itself
 * as its new display attributes.
 */
using MeldeRix;
using System;

namespace UBVS.ViewModels
{
    public class NodeDisplayAttributesChangedEventArgs : EventArgs
    {
        #region Construction

        public NodeDisplayAttributesChangedEventArgs(string nodeId, INodeDisplayAttributes newDisplayAttributes)
        {
            NodeId = nodeId;
            NewDisplayAttributes = newDisplayAttributes;
        }

        #endregion
        
        #region NodeDisplayAttributesChangedEventArgs Specific Functionalities

        public string NodeId { get; private set; }

        public INodeDisplayAttributes NewDisplayAttributes { get; private set; }

        #endregion
    }
}
