/*
 * Holds three integers, an operation index and two move indices, copied unchecked from the
 * constructor and settable afterwards.
 */
using MeldeRix.Graphics.Scene;
using MeldeRix.Util;
using MeldeRix.Util.Math;

namespace MeldeRix {
    class Request {
        public Request(int opIdx, int fromMoveIdx, int toMoveIdx) {
            OperationIndex = opIdx;
            FromMoveIndex = fromMoveIdx;
            ToMoveIndex = toMoveIdx;
        }

        public int OperationIndex { get; set; }
        public int FromMoveIndex { get; set; }
        public int ToMoveIndex { get; set; }
    }
}
