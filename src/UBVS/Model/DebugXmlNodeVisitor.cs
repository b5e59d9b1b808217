/*
 * Machine-tree visitor that writes debug data into the single XmlElement given at construction.
 * Only transformation nodes write anything: they set a "matrix" attribute, and workpiece transform
 * nodes are sent through the same handler; every other node type is visited without effect.
 */
using System.Xml;
using MeldeRix;
using MeldeRix.Streaming.Model.MachineTree;

namespace UBVS.Model
{
    public class DebugXmlNodeVisitor : INodeVisitor
    {
        private readonly XmlElement xmlElement;

        public DebugXmlNodeVisitor(XmlElement xmlElement)
        {
            this.xmlElement = xmlElement;
        }

        public void Visit(StockNode node)
        {
        }

        public void Visit(RootNode node)
        {
        }

        public void Visit(MagazineNode node)
        {
        }

        public void Visit(HeadNode node)
        {
        }

        public void Visit(AxisNode node)
        {
        }

        public void Visit(GeometryNode node)
        {
        }

        public void Visit(RotationAxisNode node)
        {
        }

        public void Visit(ToolNode node)
        {
        }

        public void Visit(TransformationNode node)
        {
            // SetAttribute overwrites an existing attribute, so if several transformation nodes
            // are visited with one element, only the last matrix is kept.
            xmlElement.SetAttribute("matrix", node.Matrix.Value.ToString());
        }

        public void Visit(WorkpieceTransformNode node)
        {
            // The cast selects the TransformationNode overload, so a workpiece transform is
            // recorded exactly like a plain transformation.
            Visit((TransformationNode)node);
        }

        public void Visit(FixtureNode node)
        {
        }

        public void Visit(TailStockNode node)
        {
        }

        public void Visit(WorkpieceNode node)
        {
        }
    }
}
