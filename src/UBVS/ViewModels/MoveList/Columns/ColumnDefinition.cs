/*
 * Pairs a move list column's header text with the name of the property its cells bind to.
 * Instances come only from the two factories, and only the constructor sets the values. Create
 * attaches a column id and marks an ordinary column, while CreateId leaves Id empty and sets
 * IsIdColumn, so Id has a value exactly when IsIdColumn is false.
 */
using MeldeRix;
using MeldeRix.Streaming.Model;
using MeldeRix.Util;
using MeldeRix.Streaming;

namespace UBVS.ViewModels.MoveList.Columns
{
    /// <summary>
    /// Stores the header and content column bindings for a move list column
    /// </summary>
    public class ColumnDefinition
    {
        private ColumnDefinition(Optional<IColumnId> id, string header, string property, bool isIdColumn)
        {
            Id = id;
            Header = header;
            PropertyName = property;
            IsIdColumn = isIdColumn;
        }
        public static ColumnDefinition Create(IColumnId id, string header, string property)
        {
            return new ColumnDefinition(Optional.Some(id), header, property, false);
        }
        internal static ColumnDefinition CreateId(string header, string property)
        {
            return new ColumnDefinition(Optional.None<IColumnId>(), header, property, true);
        }

        public Optional<IColumnId> Id { get; private set; }
        public string Header { get; private set; }
        public string PropertyName { get; private set; }
        public bool IsIdColumn { get; private set; }
    }
}
