/*
 * Builds the text of measurement, gouge and excess labels shown by the verifier. For each
 * registered point position the handler keeps the lathe component it belongs to. For each distance
 * end point it keeps the simulation position and component; both maps are filled through
 * RegisterNewPointLabel and RegisterNewDistanceLabel. The text getters look these up and take the
 * global transform of the verify move at the matching simulation position. They then print
 * transformed coordinates behind aligned, localized captions. The remaining members forward
 * selection, drawing and moving to the base class.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using MeldeRix;
using MeldeRix.Streaming.Model;
using MeldeRix.Util;
using UBVS.Model.SimStreamData;

namespace UBVS.Model
{
  class WelrivikLabelHandler : SimStreamLabelHandler, IVerifyLabelHandler, ILabelHandler {

    readonly DataProvider dataProvider;

    readonly string distanceXYZText;
    readonly string distance3DText;
    readonly string distanceRelativeToText;

    readonly string pointPositionText;
    readonly string pointToolNumberText;
    readonly string pointRelativeToText;
    readonly string moveNumberText;
    readonly string deviationText;

    /// <summary>
    /// Keyed by the exact label position; registering the same position again replaces its
    /// component.
    /// </summary>
    readonly Dictionary<Point3d<float>, LatheComponents> points = new Dictionary<Point3d<float>, LatheComponents>();
    /// <summary>
    /// Keyed by the second point of a distance, which GetDistanceText uses to find the frame for
    /// both points.
    /// </summary>
    readonly Dictionary<Point3d<float>, MetaData> distances = new Dictionary<Point3d<float>, MetaData>();

    public WelrivikLabelHandler(DataProvider dataProvider, WelrivikVerification verifier) : base(verifier.InternalVerifier) {
      this.dataProvider = dataProvider;


      LineDelimiter = UbvsResources.MainWindowXaml.VerifierLabelsLineDelimiter;
      distanceXYZText = UbvsResources.MainWindowXaml.VerifierLabelsDistanceXYZText;
      distance3DText = UbvsResources.MainWindowXaml.VerifierLabelsDistance3DText;
      distanceRelativeToText = UbvsResources.MainWindowXaml.VerifierLabelsDistanceRelativeToText;
      pointPositionText = UbvsResources.MainWindowXaml.VerifierLabelsPointPositionText;
      pointToolNumberText = UbvsResources.MainWindowXaml.VerifierLabelsPointToolNumberText;
      pointRelativeToText = UbvsResources.MainWindowXaml.VerifierLabelsPointRelativeToText;
      moveNumberText = UbvsResources.MainWindowXaml.VerifierLabelsMoveNumberText;
      deviationText = UbvsResources.MainWindowXaml.VerifierLabelsDeviationText;

      //Align strings to longest
      var width = System.Math.Max(distanceXYZText.Length, System.Math.Max(distance3DText.Length, distanceRelativeToText.Length));
      distanceXYZText += new string(' ', width - distanceXYZText.Length);
      distance3DText += new string(' ', width - distance3DText.Length);
      distanceRelativeToText += new string(' ', width - distanceRelativeToText.Length);
      width = System.Math.Max(pointPositionText.Length, System.Math.Max(pointToolNumberText.Length, pointRelativeToText.Length));
      width = System.Math.Max(width, moveNumberText.Length);
      width = System.Math.Max(width, deviationText.Length);
      pointPositionText += new string(' ', width - pointPositionText.Length);
      pointToolNumberText += new string(' ', width - pointToolNumberText.Length);
      pointRelativeToText += new string(' ', width - pointRelativeToText.Length);
      moveNumberText += new string(' ', width - moveNumberText.Length);
      deviationText += new string(' ', width - deviationText.Length);
    }

    protected override string GetGougeText(GougeReport gouge) {
      var pos = gouge.Position;

      // Without any registered point, the gouge position is printed untransformed; otherwise the
      // component of the entry Last() yields from points decides the frame. Move ids below 1 are
      // raised to 1 before building the simulation position.
      if (points.Any()) {
        var comp = points.Last().Value;
        var simPos = SimulationPosition.FromInterpolatedIndex(dataProvider.VerifyOperations, System.Math.Max(1, gouge.MoveId));
        var transform = dataProvider.VerifyOperations.GetMove(simPos).GetGlobalTransform(comp );
        pos = pos.Transform(transform);
      }

      return string.Empty
        + pointPositionText + pos.ToString(UbvsResources.TypeFormat.VectorFormat) + LineDelimiter
        + "Gouge size : " + gouge.GougeSize.ToString() + LineDelimiter
        + "Move# : " + gouge.BlockNumber.ToString() + LineDelimiter
        ;
    }

    protected override string GetExcessText(GougeReport excess) {
      var pos = excess.Position;

      // Same frame choice as GetGougeText, with the excess size printed in place of the gouge
      // size.
      if (points.Any()) {
        var comp = points.Last().Value;
        var simPos = SimulationPosition.FromInterpolatedIndex(dataProvider.VerifyOperations, System.Math.Max(1, excess.MoveId));
        var transform = dataProvider.VerifyOperations.GetMove(simPos).GetGlobalTransform(comp);
        pos = pos.Transform(transform);
      }

      return string.Empty
        + pointPositionText + pos.ToString(UbvsResources.TypeFormat.VectorFormat) + LineDelimiter
        + "Excess size : " + excess.GougeSize.ToString() + LineDelimiter
        + "Move# : " + excess.BlockNumber.ToString() + LineDelimiter
        ;
    }

    protected override void ClearSelectedPointsFct() {
      points.Clear();
    }

    protected override void ClearSelectedDistancesFct() {
      distances.Clear();
    }

    protected override string GetPointText(MeasurementPoint point) {
      var res = string.Empty;
      var stockToLeave = WelrivikUtil.GetCustomSettings(dataProvider).StockToLeave;

      // A negative ToolID, a null tool entry, or tool info that is not a WelrivikToolInfo all
      // leave toolInfo null, which prints the no-tool text below.
      var toolInfo = point.ToolID >= 0 ? dataProvider.Kinematics.Tools[point.ToolID]?.ToolInfo as WelrivikToolInfo : null;
      var simPos = SimulationPosition.FromInterpolatedIndex(dataProvider.VerifyOperations, System.Math.Max(1, point.MoveID));
      var move = dataProvider.VerifyOperations.GetMove(simPos);
      var op = dataProvider.VerifyOperations[simPos.OperationIndex];
      // The point's position must have been registered through RegisterNewPointLabel, because the
      // dictionary indexer throws KeyNotFoundException for an unknown key.
      var transform = move.GetGlobalTransform(points[point.Vert] );
      var pos = point.Vert.Transform(transform);

      if (point.Colliding)
      {
        res += UbvsResources.MainWindowXaml.VerifierLabelsPointToolCollisionText + LineDelimiter;
      }

      res +=  pointPositionText + pos.ToString(UbvsResources.TypeFormat.VectorFormat) + LineDelimiter;
      // A move id of 0 or below prints a dash instead of a number.
      if (point.MoveID > 0f)
      {
        res +=  moveNumberText + point.MoveID.ToString() + LineDelimiter;
      }
      else
      {
        res +=  moveNumberText + "-" + LineDelimiter;
      }
      if (point.DeviationValid)
      {
        res +=  deviationText + point.Devi.ToString();
        // A nonzero stock to leave adds the deviation net of it in parentheses; for example,
        // deviation 0.5 with stock 0.2 prints 0.5 followed by about 0.3.
        if (stockToLeave != 0)
        {
          res += " (" + (point.Devi - stockToLeave) + ")";
        }
        res += LineDelimiter;
      }
      if (toolInfo != null) {
        res +=  pointToolNumberText + string.Format(UbvsResources.TypeFormat.ToolNumberFormat, toolInfo.ToolNumber, toolInfo.ToolName) + LineDelimiter;
      } else {
        res +=  pointToolNumberText + UbvsResources.MainWindowXaml.LabelHandlerValueToolNone + LineDelimiter;
      }
      // The operation index is shown 1-based next to the operation count; this last line has no
      // trailing delimiter.
      res +=  pointRelativeToText + string.Format(UbvsResources.MainWindowXaml.VerifierLabelsPointWcsOpIdText, op.OperationInfo.OperationNo, simPos.OperationIndex + 1, dataProvider.VerifyOperations.Count);
      return res;
    }

    protected override string GetDistanceText(MeasurementDistance distance) {
      // Both end points are transformed with the frame stored for PointB, and only their
      // difference is printed; for example, a difference of (3, 4, 0) prints a 3D distance of
      // 5.000.
      var meta = distances[distance.PointB];
      var verifyMove = dataProvider.VerifyOperations.GetMove(meta.simulationPosition);
      var op = dataProvider.VerifyOperations[meta.simulationPosition.OperationIndex];
      var transform = verifyMove.GetGlobalTransform(meta.comp );
      var pointA = distance.PointA.Transform(transform);
      var vec = distance.PointB.Transform(transform) - pointA;
      return string.Empty
        + distanceXYZText + vec.ToString(UbvsResources.TypeFormat.VectorFormat) + LineDelimiter
        + distance3DText + vec.Length.ToString("F3") + LineDelimiter
        + distanceRelativeToText + string.Format(UbvsResources.MainWindowXaml.VerifierLabelsDistanceWcsOpIdText, op.OperationInfo.OperationNo, meta.simulationPosition.OperationIndex+1, dataProvider.VerifyOperations.Count);
    }

    public void RegisterNewPointLabel(Point3d<float> pos, LatheComponents comp) {
      points[pos] = comp;
    }

    public void RegisterNewDistanceLabel(Point3d<float> pos, object metaData) {
      // The cast throws InvalidCastException when metaData is some other type.
      distances[pos] = (MetaData)metaData;
    }

    public void ClearLabels() {
      // Clears through the base ClearSelectedPoints and ClearSelectedDistances rather than
      // emptying the dictionaries directly.
      ClearSelectedPoints();
      ClearSelectedDistances();
    }

    public bool Remove(int winX, int winY) {
      // Switches to pick mode, which stays set after the call, and reports whether a label lies
      // under the window position; a selectedIdx of -1 means nothing was hit.
      SelectionMode = VerifierSelectionMode.Pick;
      Point3d<float> pos;
      int selectedIdx;
      Select(winX, winY, out pos, out selectedIdx);
      return selectedIdx != -1;
    }

    #region IVerifyLabelHandler
    /// <summary>
    /// The explicit interface members below only forward to the base class implementation.
    /// </summary>
    void IVerifyLabelHandler.Draw(Color? pickingColor = null) {
      base.Draw(pickingColor);
    }
    VerifierSelectionMode IVerifyLabelHandler.SelectionMode { get { return base.SelectionMode; } set { base.SelectionMode = value; } }
    void IVerifyLabelHandler.Select(int winX, int winY, out Point3d<float> pos, out int selectedIdx) {
      base.Select(winX, winY, out pos, out selectedIdx);
    }
    #endregion

    #region ILabelHandler
    void ILabelHandler.Move(int winX, int winY, int lastWinX, int lastWinY) {
      base.Move(winX, winY, lastWinX, lastWinY);
    }

    void ILabelHandler.ResetMove() {
      base.ResetMove();
    }
    #endregion

    /// <summary>
    /// Frame data stored for each distance label: the simulation position it was taken at and the
    /// component it belongs to.
    /// </summary>
    public class MetaData {
      internal SimulationPosition simulationPosition;
      internal LatheComponents comp;
    }
  }
}
