using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using MeldeRix;
using MeldeRix.Streaming.Model;
using MeldeRix.Streaming.Model.MachineTree;
using MeldeRix.Util;
using UBVS.Model;
using UBVS.WpfUtils;

namespace UBVS.ViewModels
{
    /// <summary>
    /// The axes a user moves by hand, in machine order: every axis of the machine in a jog machine
    /// session, else the manual control axes the stream set. It is the player's axes state: the
    /// values its axes were moved to.
    /// </summary>
    public class AxisGroupViewModel : ViewModelBase, IAxisGroupViewModel, IThreadSafeStateProvider<AxisValue[]>
    {
        private readonly DataProvider dataProvider;
        private readonly ISimulationStreamEvents streamEvents;
        private readonly bool isJogMachine;
        private readonly Dictionary<string, float> state = new Dictionary<string, float>();

        public AxisGroupViewModel(DataProvider dataProvider, ISimulationStreamEvents streamEvents, bool isJogMachine)
        {
            this.dataProvider = dataProvider;
            this.streamEvents = streamEvents;
            this.isJogMachine = isJogMachine;
            streamEvents.ManualControlAxesSet += Update;
            dataProvider.MachineTreeSet += Update;
            Update(this, EventArgs.Empty);
        }

        /// <summary>The machine tree's root name.</summary>
        public string GroupName { get; private set; }

        public IEnumerable<string> AxesInOrderAsFoundInMachine => CompleteSetAxisViewModels.Select(x => x.Name);

        public IEnumerable<IAxisInfoViewModel> AxesViewModels => CompleteSetAxisViewModels;

        public ObservableCollection<IAxisInfoViewModel> CompleteSetAxisViewModels { get; } = new ObservableCollection<IAxisInfoViewModel>();

        public event EventHandler StateUpdated;

        /// <summary>Takes in the values the axes were moved to and tells the player.</summary>
        public void ReceiveAxesState(AxisValue[] axisValues)
        {
            lock (state)
            {
                foreach (var axisValue in axisValues)
                    state[axisValue.Name] = axisValue.Value;
            }
            StateUpdated?.Invoke(this, EventArgs.Empty);
        }

        public AxisValue[] GetState()
        {
            lock (state)
                return state.Select(x => new AxisValue(x.Key, x.Value)).ToArray();
        }

        /// <summary>
        /// Makes the axis view models again from the machine tree there is now, on the UI thread.
        /// </summary>
        private void Update(object sender, EventArgs e)
        {
            var tree = dataProvider.MachineTree;
            var names = dataProvider.IOFData.ManualControlAxes;
            context.InvokeIfRequired(() =>
            {
                CompleteSetAxisViewModels.Clear();
                GroupName = tree?.Root.Name;
                foreach (var node in tree?.Root.FindAll<AxisNode>().Where(x => isJogMachine || names.Contains(x.Id)) ?? Enumerable.Empty<AxisNode>())
                {
                    var channel = dataProvider.ArmOrTurretAxisGroups.FirstOrDefault(x => x.AxesInOrderAsFoundInMachine.Contains(node.Id));
                    var axis = new AxisInfoViewModel(node, channel?.StreamId ?? 0, this);
                    axis.AxisValueChanged += (s, axisValue) => ReceiveAxesState(new[] { axisValue });
                    CompleteSetAxisViewModels.Add(axis);
                }
            });
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                streamEvents.ManualControlAxesSet -= Update;
                dataProvider.MachineTreeSet -= Update;
            }
            base.Dispose(disposing);
        }
    }
}
