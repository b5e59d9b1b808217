/*
 * Refreshes a move-info model from the simulation's current position. Each player step calls
 * Invalidate, which builds a VerifyMoveInfoCreator for that position and copies its values into
 * the model as display text. When there is no position, or the simulation is not a verification
 * run, nothing is written, so the panel keeps showing its last values.
 */
using MeldeRix;
using UBVS.Model;
using UBVS.Model.ATF;
using UBVS.Model.SimStreamData;
using UBVS.WpfUtils;
using UbvsResources;
using MeldeRix.Simulations;

namespace UBVS.ViewModels
{
    /// <summary>
    /// The move info panel: fills its model from the move at the player's position after each
    /// step, and again on Invalidate.
    /// </summary>
    public class MoveInfoViewModel : ViewModelBase
    {
        private readonly UbvsDataModel data;

        public MoveInfoViewModel(UbvsDataModel data)
        {
            this.data = data;
            data.player.DidStep += (sender, e) => Invalidate();
        }

        public MoveInfoModel Model { get; } = new MoveInfoModel();

        public void Invalidate()
        {
            var position = data.simulation.CurrentPosition;
            if (position == null || data.simulation is not VerificationSimulation)
                return;
            var info = new VerifyMoveInfoCreator(position, data.DataProvider.VerifyOperations, data.DataProvider);
            Model.MoveId = info.MoveId.ToString();
            Model.OperationNumber = info.OperationNumber.ToString();
            // The operation name and the move label come only from the Welrivik info types; for
            // any other info type the name is null and the label is empty.
            Model.OperationName = (info.OperationInfo as WelrivikOperationInfo)?.OperationName;
            // With no tool info, the tool text is null instead of a number.
            Model.Tool = info.ToolInfo?.ToolNumber.ToString();
            Model.MoveType = TypeToText.MoveTypeToText(info.IsRapidMove, info.IsArcMove, info.IsThreadMove, (info.MoveInfo as WelrivikMoveInfo)?.moveLabel ?? "");
            Model.ToolPosition = info.ToolPosition?.ToString(TypeFormat.VectorFormat);
            Model.ToolOrientation = info.ToolOrientation?.ToString(TypeFormat.VectorFormat);
            // Called once, after every field has been written, so the view sees the complete set
            // for this move.
            Model.NotifyPropertyChanged();
        }
    }
}
