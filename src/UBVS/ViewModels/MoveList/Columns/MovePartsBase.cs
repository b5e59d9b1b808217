/*
 * Base for move-list row types, holding what every move kind shares: type, optional feed rate,
 * length and machining time. The protected GetColumns lazily yields the four matching column
 * definitions in fixed order. Each definition has a move-property id, a localized header and a
 * string equal to the property's name on this class.
 */
using System;
using System.Collections.Generic;
using MeldeRix.Streaming.Model.Enums;
using UbvsResources;
using UBVS.ViewModels.MoveList.Columns;
using MeldeRix.Streaming.Model;

namespace UBVS.ViewModels.MoveList.Columns
{
    public abstract class MovePartsBase
    {
        public string Type { get; set; }

        public float? FeedRate { get; set; }

        public float MoveLength { get; set; }

        public TimeSpan MachiningTime { get; set; }

        protected static IEnumerable<ColumnDefinition> GetColumns()
        {
            yield return ColumnDefinition.Create(new MovePropertyColumnId(MoveProperty.Type), MainWindowXaml.MoveListMoveType_Name, "Type");
            yield return ColumnDefinition.Create(new MovePropertyColumnId(MoveProperty.FeedRate), MainWindowXaml.MoveListFeedRate_Name, "FeedRate");
            yield return ColumnDefinition.Create(new MovePropertyColumnId(MoveProperty.MoveLength), MainWindowXaml.MoveListMoveLength_Name, "MoveLength");
            yield return ColumnDefinition.Create(new MovePropertyColumnId(MoveProperty.MachiningTime), MainWindowXaml.MoveListMachiningTime_Name, "MachiningTime");
        }
    }
}
