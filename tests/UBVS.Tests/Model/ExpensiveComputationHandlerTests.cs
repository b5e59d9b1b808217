/*
 * Checks that the expensive-computation handler calls a busy-cursor context in matched enter/leave
 * pairs and reports progress for job areas. CountingBusyCursor tracks the current nesting depth
 * and the total number of entries. The handler's delegate decides whether the cursor is shown, and
 * the second test shows that the choice made on entering also governs the leave.
 */
using System;
using System.Collections.Generic;
using MeldeRix;
using UBVS.Model;
using Xunit;

namespace UBVS.Tests.Model
{
    public class ExpensiveComputationHandlerTests
    {
        /// <summary>
        /// Depth goes up and down with each enter and leave, while Entered only counts up. Its
        /// events are ignored.
        /// </summary>
        internal class CountingBusyCursor : IBusyCursorContext
        {
            public int Depth;
            public int Entered;
            public void EnterBusyArea(bool blocksUiThread) { Depth++; Entered++; }
            public void LeaveBusyArea(bool blocksUiThread) { Depth--; }
            public void EnterAutoLeave() { }
            public event EventHandler<BusyCursorChangedEventArgs> BusyCursorChanged { add { } remove { } }
        }

        [Fact]
        public void NestedAreasEnterAndLeaveTheBusyCursorOnceEachAndReportProgress()
        {
            var cursor = new CountingBusyCursor();
            var handler = new ExpensiveComputationHandler(cursor, () => true);
            var progress = new List<double>();
            handler.ProgressChanged += (s, e) => progress.Add(e.Progress);

            // The outer area is a Stock job, which produces the 0.0 and 1.0 progress reports.
            var outer = handler.EnterExpensiveArea(true, ExpensiveComputationJobType.Stock, this);
            using (handler.EnterExpensiveArea(false))
                Assert.Equal(2, cursor.Depth);
            outer.Dispose();
            // Disposing a second time leaves Depth at 0, so a repeated Dispose does not call leave
            // again.
            outer.Dispose();

            Assert.Equal(0, cursor.Depth);
            Assert.Equal(new[] { 0.0, 1.0 }, progress);
        }

        [Fact]
        public void LeavingUndoesWhatEnteringDidEvenIfTheSettingChanges()
        {
            var cursor = new CountingBusyCursor();
            bool show = false;
            var handler = new ExpensiveComputationHandler(cursor, () => show);

            // The cursor is hidden when this area opens, so no leave happens either, even though
            // the setting turns on before Dispose.
            var hidden = handler.EnterExpensiveArea(true);
            show = true;
            hidden.Dispose();
            Assert.Equal(0, cursor.Entered);
            Assert.Equal(0, cursor.Depth);

            var shown = handler.EnterExpensiveArea(true);
            show = false;
            shown.Dispose();
            Assert.Equal(1, cursor.Entered);
            Assert.Equal(0, cursor.Depth);
        }
    }
}
