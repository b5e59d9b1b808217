/*
 * Row data for a wire verify move, holding the upper and lower end points as X, Y and Z values.
 * Its column list re-yields the four base columns unchanged, in the same order.
 */
using System.Collections.Generic;
using MeldeRix.Streaming.Model;

namespace UBVS.ViewModels.MoveList.Columns
{
    public class VerifyWireMoveParts : MovePartsBase
    {
        public float UpperX { get; set; }
        public float UpperY { get; set; }
        public float UpperZ { get; set; }
        public float LowerX { get; set; }
        public float LowerY { get; set; }
        public float LowerZ { get; set; }

        public static IEnumerable<ColumnDefinition> GetColumns()
        {
            foreach (var column in MovePartsBase.GetColumns())
            {
                yield return column;
            }
        }
    }
}
