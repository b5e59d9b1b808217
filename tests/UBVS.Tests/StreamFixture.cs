using System;
using System.Drawing;
using MeldeRix;
using MeldeRix.Streaming.Model;
using MeldeRix.Streaming.Model.MachineTree;
using MeldeRix.SimulationSettings;
using MeldeRix.Util;
using UBVS.App;
using UBVS.Model;
using UBVS.Model.SimStreamData;

namespace UBVS.Tests
{
    /// <summary>
    /// Sends what a host sends for a small verify session, as the stream API takes it: a stock and
    /// operations of 10 mm moves along X.
    /// </summary>
    static class StreamFixture
    {
        public static readonly DateTime Modified = new DateTime(2026, 1, 2);

        /// <summary>A stream with default settings, as a session makes it.</summary>
        public static SimulationStream NewStream(IMultiSessionData multiSessionData)
        {
            var stream = new SimulationStream(new DataProvider(new NativeEngineAccessor()), multiSessionData);
            stream.SetCustomSettings += (sender, args) => UseDefaultSettings(args.SettingsProvider);
            return stream;
        }

        public static void UseDefaultSettings(SimulationSettingsProvider provider)
        {
            provider.ExtraTypes.Add(typeof(UbvsCustomSettings));
            provider.Helper = new UbvsSimulationSettingsProviderHelper(false);
            provider.Instance = provider.Helper.CreateDefaults(provider.Units);
        }

        /// <summary>
        /// posted, when given, sends an operation's posted data right after its verify moves, for
        /// a machine.
        /// </summary>
        public static void Feed(ISimulationStream stream, int operations = 2, int moves = 3, bool end = true, bool launch = true, Action<int> posted = null)
        {
            stream.StartSession(Unit.Millimeter, new WelrivikStartupInfo { PathInfo = new WelrivikPathInfo() });
            stream.SetUsageMode(SimulationType.Verify, SimulationTypes.None);
            stream.SetTolerances(0.01f, 0.01f, "", launch, false);
            var stock = new Meshf();
            stock.AddVertex(0, 0, 0);
            stock.AddVertex(100, 100, 50);
            stream.AddStock(LatheComponents.Stock, stock, Color.Gray);
            stream.PositionStock(new TransformationMatrixManagedD());
            // A host that sends posted data sends its machine first.
            if (posted != null)
            {
                stream.SetClonings(new SerializableDictionary<string, string>());
                stream.SetIOFMachineDefinition(new MachineTree());
            }
            for (int op = 0; op < operations; ++op)
            {
                // A host skips an operation the viewer took from its cache.
                if (!stream.AddOperation(new WelrivikOperationInfo { OperationNo = op + 1, OperationId = new OperationId(op + 1), OperationName = "Op" + (op + 1), lastModificationTime = Modified }, Optional.None<IColumnId[]>()))
                    continue;
                stream.SetToolChange(new ToolChangeInfo { ToolChangeState = true });
                stream.SetTool(new WelrivikToolInfo { ToolNumber = op + 1, ToolSlotNo = op + 1, Diameter = 10 }, new Tool(), 0);
                stream.SetOperationWCSMatrix(new TransformationMatrixManagedD(), "Top");
                for (int m = 0; m < moves; ++m)
                    stream.AddMove(Move(10 * (op * moves + m)), new WelrivikMoveInfo { type = MeldeRix.Streaming.Model.Enums.MoveType.Line });
                posted?.Invoke(op + 1);
            }
            if (end)
            {
                stream.EndOfToolpath();
                stream.EndOfWelrivikData();
            }
        }

        /// <summary>Records a fed session into an .apilog, as the stream's EndSession writes it.</summary>
        public static void Record(string apilog)
        {
            using (var sessions = new MultiSessionData())
            {
                var stream = NewStream(sessions);
                Feed(stream);
                stream.EndSession(apilog);
            }
        }

        public static VerifyMoveData Move(float x) =>
            new VerifyMoveData { CNCData = new CNCData { Position = new Vectorf(x, 0, 10), FeedRate = 1000 } };
    }
}
