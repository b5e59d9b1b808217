/*
 * Base for regulators that pace a simulation. It owns a stopwatch started by Init and stopped by
 * Stop, and a speed between 0 and 1. Its events let the owner render, flush, answer stop queries
 * and follow state changes. Subclasses implement Regulate and override Render and Flush, calling
 * the base versions to raise the events.
 */
using System;
using System.Diagnostics;
using VELDEREL.Model;

namespace UBVS.Model
{
    public abstract class Regulator : IRegulator
    {
        public event EventHandler CustomRender;
        public event EventHandler CustomFlush;
        public event EventHandler<RequestStopEventArgs> CustomIsStopRequested;
        public event EventHandler<SimulationStateEventArgs> SimulationStateChanged;

        private readonly Stopwatch simWatch;
        private float speed;

        public abstract MeldeRix.Util.Optional<MeldeRix.SimulationPosition> Regulate(MeldeRix.SimulationPosition currentMove, bool fastForward, bool IsComplete, bool gpuSim);

        protected abstract void OnInit(MeldeRix.SimulationPosition startingPos);

        protected abstract void OnSpeedChanged();

        public Regulator()
        {
            simWatch = new Stopwatch();
            // Set through the property, so the subclass's OnSpeedChanged already runs during base
            // construction.
            Speed = 0.5f;
        }

        public float Speed {
            get { return speed; }
            set
            {
                // Both bounds are allowed; values outside 0 to 1 throw and leave the speed
                // unchanged.
                if (value > 1.0 || value < 0.0)
                {
                    throw new ArgumentException("Speed out of range");
                }
                speed = value;
                OnSpeedChanged();
            }
        }

        public bool IsStopRequested {
            get
            {
                var requestStopEventArgs = new RequestStopEventArgs();
                // Handlers set the flag on the shared arguments; with no handler the answer is
                // false.
                CustomIsStopRequested?.Invoke(this, requestStopEventArgs);
                return requestStopEventArgs.IsStopRequested;
            }
        }

        public bool IsRunning {
            get { return simWatch.IsRunning; }
        }

        public long ElapsedMilliseconds
        {
            get { return simWatch.ElapsedMilliseconds; }
        }

        public void Init(MeldeRix.SimulationPosition startingPosition)
        {
            var wasRunning = IsRunning;
            // Restart sets elapsed time back to zero, so ElapsedMilliseconds counts from the
            // latest Init. The started event fires only if the watch was not already running.
            simWatch.Restart();
            if (!wasRunning)
            {
                SimulationStateChanged?.Invoke(this, new SimulationStateEventArgs(SimulationStateEventArgs.SimulationState.SimulationStarted));
            }
            OnInit(startingPosition);
        }

        public void Stop(MeldeRix.SimulationConditions condition)
        {
            simWatch.Stop();
            SimulationStateChanged?.Invoke(this, new SimulationStateEventArgs(condition));
        }

        public void HandOver(Regulator newRegulator)
        {
            // Going through the setter triggers the new regulator's OnSpeedChanged.
            newRegulator.Speed = Speed;
        }

        protected virtual void Render()
        {
            CustomRender?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void Flush()
        {
            CustomFlush?.Invoke(this, EventArgs.Empty);
        }
    }
}
