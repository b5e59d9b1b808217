/*
 * Checks that OK saves the options edits as defaults and Cancel reverts only the edits made after
 * the last OK. The window service is a RealProxy for IWindowService: every interface call goes to
 * Invoke, which confirms with Yes and answers the save dialog with a temp file, so the saved
 * defaults can be read back from that file.
 */
using System.IO;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using UBVS.App;
using UBVS.Tests.Model;
using UBVS.ViewModels;
using UBVS.ViewModels.Interfaces;
using Xunit;

namespace UBVS.Tests.ViewModels
{
    public class OptionsViewModelTests
    {
        [Fact]
        public void OkSavesTheEditsAsDefaultsAndCancelRestoresTheLaterEdits()
        {
            var path = Path.GetTempFileName();
            try
            {
                using (var sessions = new MultiSessionData())
                {
                    var stream = StreamFixture.NewStream(sessions);
                    StreamFixture.Feed(stream, 1, 1);
                    // GetTransparentProxy returns an object implementing IWindowService whose
                    // calls all go to SavingWindowService.Invoke.
                    var windows = (IWindowService)new SavingWindowService(path).GetTransparentProxy();
                    var options = new OptionsViewModel(new TestMainViewModel { SimulationData = stream.MwDataProvider, WindowService = windows }, stream.MwDataProvider) { WindowService = windows };
                    var closed = 0;
                    options.DialogClosing += (sender, e) => ++closed;

                    // Flipping the current value ensures a real change, whatever the starting
                    // default is.
                    var autoStart = !options.IsAutoStartEnabled;
                    options.IsAutoStartEnabled = autoStart;
                    options.OkCommand.Execute(null);
                    // ReadBack reads the saved settings file, so this proves OK wrote the edit as
                    // a default.
                    Assert.Equal(autoStart, SettingsTests.ReadBack(path).EnableAutoStart);

                    var trace = options.SegmentTrace;
                    options.SegmentTrace = trace + 5;
                    options.CancelCommand.Execute(null);
                    // Cancel restores the segment trace to its value at the last OK.
                    Assert.Equal(trace, options.SegmentTrace);
                    // Auto start keeps its new value: OK has already committed it.
                    Assert.Equal(autoStart, options.IsAutoStartEnabled);
                    // OK and Cancel each close the dialog once.
                    Assert.Equal(2, closed);
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Answers Yes to saving the defaults and picks the given file for them. A proxy, because
        /// the tests compile against the message box enum's stand-in, not the one IWindowService
        /// names.
        /// </summary>
        private sealed class SavingWindowService : RealProxy
        {
            private readonly string path;

            public SavingWindowService(string path) : base(typeof(IWindowService))
            {
                this.path = path;
            }

            /// <summary>
            /// Every IWindowService call arrives here; the result depends only on the method name.
            /// </summary>
            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                // ShowConfirmation answers true, ShowSaveDialog the temp path, and every other
                // method null.
                var result = call.MethodName == "ShowConfirmation" ? true : call.MethodName == "ShowSaveDialog" ? path : (object)null;
                // The answer goes back with no out arguments.
                return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
            }
        }
    }
}
