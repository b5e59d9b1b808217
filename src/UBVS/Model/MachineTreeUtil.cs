/*
 * Serializes a machine tree to XML and derives a speed factor from the sizes of its geometry.
 * Write mirrors the node hierarchy depth first, one element per node named after its runtime type
 * with an Id attribute, and adds the collision pairs under the root.
 * CalculateSpeedFactorForLengthBased compares the workpiece bounding box with a box built from
 * fixtures and tailstock-side geometry. It then scales a constant by whichever diagonal dominates.
 */
using System.IO;
using System.Xml;
using MeldeRix;
using MeldeRix.Streaming.Model.MachineTree;


namespace UBVS.Model
{
    public static class MachineTreeUtil
    {
        public static void Write(MachineTree machineTree, TextWriter writer)
        {
            var doc = new XmlDocument();
            var rootElement = CreateXmlElement(machineTree.Root, doc);
            AppendChildren(machineTree.Root, rootElement);
            doc.AppendChild(rootElement);
            var collisionsElement = doc.CreateElement("Collisions");
            // The Collisions element is added after all child nodes, so it ends up as the last
            // child of the root element.
            rootElement.AppendChild(collisionsElement);
            foreach (var collision in machineTree.Collisions)
            {
                var collisionElement = doc.CreateElement("CollisionPair");
                collisionElement.SetAttribute("Group1", collision.First.ToString());
                collisionElement.SetAttribute("Group2", collision.Second.ToString());
                collisionsElement.AppendChild(collisionElement);
            }
            doc.Save(writer);
        }

        private static XmlElement CreateXmlElement(Node node, XmlDocument doc)
        {
            var element = doc.CreateElement(node.GetType().Name);
            element.SetAttribute("Id", node.Id);
            // The visitor is given the element and run on the node, so node-specific data can be
            // written into that element.
            var visitor = new DebugXmlNodeVisitor(element);
            node.AcceptVisitor(visitor);
            return element;
        }

        private static void AppendChildren(Node parentNode, XmlElement parentElement)
        {
            foreach (var node in parentNode.Children)
            {
                var element = CreateXmlElement(node, parentElement.OwnerDocument);
                // Each child is filled recursively before it is attached, so the whole subtree is
                // built depth first.
                AppendChildren(node, element);
                parentElement.AppendChild(element);
            }
        }

        public static float CalculateSpeedFactorForLengthBased(MachineTree machineTree)
        {
            var geometryNodes = machineTree.Root.FindAll<GeometryNode>();
            var workpieceCalc = new BoundingBoxCalculator();
            float workpieceDiag;
            foreach (var geometryNode in geometryNodes)
            {
                workpieceCalc.Add(geometryNode.Mesh.Value?.BoundingBox);
            }
            // If no geometry node contributed a bounding box, the calculator has no box and the
            // factor falls back to 1.
            if (workpieceCalc.BoundingBox == null)
            {
                return 1f;
            }
            workpieceDiag = workpieceCalc.BoundingBox.Diagonal;

            var fixtureNodes = machineTree.Root.FindAll<FixtureNode>();
            var machineCalc = new BoundingBoxCalculator();
            foreach (var fixtureNode in fixtureNodes)
            {
                if (fixtureNode.Mesh.Value?.BoundingBox != null && !float.IsInfinity(fixtureNode.Mesh.Value.BoundingBox.Diagonal))
                {
                    machineCalc.Add(fixtureNode.Mesh.Value.BoundingBox);
                }
            }

            var tailstocks = machineTree.Root.FindAll<TailStockNode>();
            foreach (var tailstock in tailstocks)
            {
                var head = tailstock.Parent;
                //tailstock always have a side-branch-parent i.e. node above
                //machinestructure; we need to find the geometries of this
                while (head != null)
                {
                    if (head.Parent == machineTree.Root)
                    {
                        break;
                    }
                    head = head.Parent;
                }
                var geoms = head.FindAll<GeometryNode>();
                foreach (var geom in geoms)
                {
                    if (geom.Mesh.Value?.BoundingBox != null && !float.IsInfinity(geom.Mesh.Value.BoundingBox.Diagonal))
                    {
                        // Only the lower-left corner of each geometry on the tailstock's branch is
                        // added, not its full box.
                        machineCalc.Add(geom.Mesh.Value.BoundingBox.LowerLeft);
                    }
                }
            }

            // The tiny default keeps the division finite when no fixture or tailstock geometry
            // gives a finite box; the exact comparison with 1e-6f below detects that it was kept.
            var machineDiag = 1e-6f;
            if (machineCalc.BoundingBox != null && !float.IsInfinity(machineCalc.BoundingBox.Diagonal))
            {
                machineDiag = machineCalc.BoundingBox.Diagonal;
            }

            // Example: machine 1000 and workpiece 300 gives 300/5 = 60, not above 1000, so 80/1000
            // = 0.08; machine 10 and workpiece 100 gives 20 > 10, so 250/100 = 2.5; no machine box
            // and workpiece 100 gives 200/100 = 2.
            var speedFactor = 80f / (machineDiag);
            if (workpieceDiag / 5 > machineDiag)
            {
                if (machineDiag == 1e-6f)
                {
                    speedFactor = 200f / (workpieceDiag);
                }
                else
                {
                    speedFactor = 250f / (workpieceDiag);
                }
            }
            // Very small factors are replaced by 1; for example, a machine diagonal of 1e8 gives
            // 8e-7 and returns 1.
            if (speedFactor < 1e-6)
            {
                return 1f;
            }
            return speedFactor;
        }
    }
}
