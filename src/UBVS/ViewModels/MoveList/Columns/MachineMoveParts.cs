/*
 * Row data for a machine move in the move list, adding a move number, per-axis values that may be
 * missing, and comments to the shared base fields. Its column list passes the base columns through
 * in order.
 */
using System.Collections.Generic;
using MeldeRix.Streaming.Model;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Util;
using UbvsResources;

namespace UBVS.ViewModels.MoveList.Columns
{
    public class MachineMoveParts : MovePartsBase
    {
        public string MoveNumber { get; set; }
        public float?[] Axes { get; set; }
        public string[] Comments { get; set; }

        public static IEnumerable<ColumnDefinition> GetColumns(string[] manualControlAxes, Optional<List<string>> moveCommentHeaders, bool iofFlavour)
        {
            foreach (var column in GetColumns())
            {
                yield return column;
            }
        }
    }
}
