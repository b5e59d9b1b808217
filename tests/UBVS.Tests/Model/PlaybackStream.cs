using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using MeldeRix;
using MeldeRix.Simulations;
using MeldeRix.SimulationSettings;
using MeldeRix.Streaming.Model;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Streaming.Model.MachineTree;
using MeldeRix.Util;
using UBVS.App;
using UBVS.Model;
using UBVS.Model.SimStreamData;
using VELDEREL.Model;
using Xunit;

namespace UBVS.Tests.Model
{
    /// <summary>
    /// A verify session streamed through the program's SimulationStream. When the stream can be
    /// launched, the simulation and its player are composed as the composition root is to: a
    /// regulator chosen by the RegulatorMode setting, the stream's events, an
    /// ExpensiveComputationHandler and the global exception handler.
    /// </summary>
    internal sealed class PlaybackStream : IDisposable
    {
        public const int MovesPerOperation = 3;

        public readonly DataProvider Data = new DataProvider(new NativeEngineAccessor());
        public readonly SimulationStream Stream;
        public readonly List<SimulationPosition> Steps = new List<SimulationPosition>();
        public readonly List<Exception> Errors = new List<Exception>();
        public WelrivikSimStreamParameterAdapter Parameters;
        public VerificationSimulation Simulation;
        public SimulationPlayer Player;

        public PlaybackStream()
        {
            Stream = new SimulationStream(Data, new MultiSessionData());
            Stream.SetCustomSettings += (s, e) => StreamFixture.UseDefaultSettings(e.SettingsProvider);
            Stream.CanBeLaunched += (s, e) => Compose();
        }

        public SimulationSettings Settings => Data.Settings.Instance;
        public SimulationPosition Position => Simulation.CurrentPosition;
        public SimulationPosition At(int index) => SimulationPosition.FromIndex(Data.VerifyOperations, index);

        public IRegulator CreateRegulator()
        {
            var interpolation = new VerifyMoveInterpolation(Data.VerifyOperations);
            return WelrivikUtil.GetCustomSettings(Data).RegulatorMode == RegulatorModeType.Monitoring
                ? (IRegulator)new MoveBasedRegulator(Parameters, Data.VerifyOperations, interpolation)
                : new TimeBasedRegulator(Parameters, interpolation, new MoveLengthCalculator(Data.VerifyOperations), Data.Kinematics, Data.VerifyOperations);
        }

        private void Compose()
        {
            Parameters = new WelrivikSimStreamParameterAdapter(Data, false, true);
            Simulation = new VerificationSimulation(Data, Parameters, SimulationType.Verify);
            Player = new SimulationPlayer(Simulation, CreateRegulator(), Stream, new ExpensiveComputationHandler(null, () => false), ExceptionHandler.GlobalInstance);
            Player.DidStep += (s, e) => Steps.Add(e.NewPosition);
            Player.ExceptionHandling.ExceptionCaught += OnException;
        }

        private void OnException(object sender, Exception e)
        {
            lock (Errors)
                Errors.Add(e);
        }

        /// <summary>
        /// Streams a stock and two operations of three 10 mm moves along X, and waits for the
        /// player's first step, which the first move starts.
        /// </summary>
        public PlaybackStream Feed()
        {
            StreamFixture.Feed(Stream, 2, MovesPerOperation);
            Do(player => { });
            return this;
        }

        /// <summary>Queues the job and waits until the player has run it and everything before it.</summary>
        public void Do(Action<SimulationPlayer> job)
        {
            job(Player);
            using (var done = new ManualResetEventSlim())
            {
                Player.PerformAction(true, done.Set);
                Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
            }
        }

        /// <summary>
        /// A machine simulation's data: a machine with a linear X and a rotary B axis and one
        /// operation whose moves go X 0 to 10, then B 0 to 3 degrees, then clamp.
        /// </summary>
        public static DataProvider MachineData()
        {
            var data = new DataProvider(new NativeEngineAccessor()) { Settings = new SimulationSettingsProvider(Unit.Millimeter) };
            StreamFixture.UseDefaultSettings(data.Settings);
            var tree = new MeldeRix.Streaming.Model.MachineTree.MachineTree();
            var x = new AxisNode("X");
            tree.Root.AddChild(x);
            x.AddChild(new RotationAxisNode("B"));
            data.SetMachineTree(tree, null);
            var operation = new MachineOperation(new OperationInfo { OperationNo = 1, OperationId = new OperationId(1) }, Optional.None<MachType>(), Optional.None<List<string>>(), new Dictionary<string, ToolJob>(), Optional.None<ToolChangeInfo>(), null);
            foreach (var (xValue, bValue) in new[] { (0f, 0f), (10f, 0f), (10f, 3f), (10f, 3f) })
            {
                var segment = new MachineMoveSegment(new List<AxisValue> { new AxisValue("X", xValue), new AxisValue("B", bValue) }, TimeSpan.FromSeconds(1), 10);
                operation.AddMove(MachineMove.CreateForIOF(new MoveInfo { type = MoveType.Line }, new List<MachineMoveSegment> { segment }, MoveFlags.None));
            }
            operation[3].ClampCommands.Add(new ClampCommand { SpindleSubtree = "B", State = ClampState.Closed });
            data.MachineOperations.AddOperation(operation);
            data.MachineOperations.Complete();
            return data;
        }

        public void Dispose()
        {
            Player?.Dispose();
            if (Player != null)
                Player.ExceptionHandling.ExceptionCaught -= OnException;
            Stream.Dispose();
            Data.Dispose();
            Assert.Empty(Errors);
        }
    }
}
