/*
 * Row data for a verify move with optional X, Y and Z values; its column list re-yields the base
 * columns in the same order.
 */
using System.Collections.Generic;
using MeldeRix.Streaming.Model;

namespace UBVS.ViewModels.MoveList.Columns
{
    public class VerifyMoveParts : MovePartsBase
    {
        public float? X { get; set; }
        public float? Y { get; set; }
        public float? Z { get; set; }

        public static IEnumerable<ColumnDefinition> GetColumns()
        {
            // The MovePartsBase qualifier is needed here: an unqualified call would bind to this
            // method and recurse without end.
            foreach (var column in MovePartsBase.GetColumns())
            {
                yield return column;
            }

        }
    }
}
