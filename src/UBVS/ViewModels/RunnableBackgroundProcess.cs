using System.Windows.Input;
using UBVS.WpfUtils;

namespace UBVS.ViewModels
{
    /// <summary>
    /// Base of the long jobs shown in the bottom bar: a description, a progress in percent and an
    /// interrupt request that Run checks between its steps. Run does the whole job on the calling
    /// thread; whoever starts it decides on which.
    /// </summary>
    public abstract class RunnableBackgroundProcess : ChildViewModelBase
    {
        private int progress;
        private volatile bool isInterrupted;

        protected RunnableBackgroundProcess(IMainViewModel mainViewModel, string description)
            : base(mainViewModel)
        {
            Description = description;
            InterruptCommand = new DelegateCommand(_ => Interrupt());
        }

        public string Description { get; }

        /// <summary>
        /// 0 to 100. Set by Run, possibly from a worker thread.
        /// </summary>
        public int Progress
        {
            get { return progress; }
            protected set
            {
                if (progress != value)
                {
                    progress = value;
                    OnPropertyChanged("Progress");
                }
            }
        }

        /// <summary>
        /// True once Interrupt was called; Run then stops at its next check and leaves no result.
        /// </summary>
        public bool IsInterrupted
        {
            get { return isInterrupted; }
        }

        public abstract void Run();

        public ICommand InterruptCommand { get; }

        /// <summary>
        /// Asks a running Run to stop; it may be called from any thread.
        /// </summary>
        public void Interrupt()
        {
            if (!isInterrupted)
            {
                isInterrupted = true;
                OnPropertyChanged("IsInterrupted");
            }
        }
    }
}
