/*
 * Wraps the launcher from a new StandardUbvsFacade in a MarshalByRefObject, so a caller in another
 * application domain drives it through a proxy. Each launcher call is forwarded unchanged to the
 * wrapped launcher.
 */
using MeldeRix;

namespace UBVS.App {
  public class CrossAppDomainUbvsFacade : System.MarshalByRefObject, IUbvsFacade {
    public IUbvsLauncher GetLauncher() {
      // Each call builds a fresh standard facade and wraps its launcher, so repeated calls do not
      // share a wrapper.
      return new CrossAppDomainUbvsLauncher(new StandardUbvsFacade().GetLauncher());
    }
  }
  internal class CrossAppDomainUbvsLauncher : System.MarshalByRefObject, IUbvsLauncher {
    private IUbvsLauncher launcher;
    public CrossAppDomainUbvsLauncher(IUbvsLauncher launcher) {
      this.launcher = launcher;
    }

    public void Init(bool singleSession, string localeName, bool enableMessageBoxes) {
      launcher.Init(singleSession, localeName, enableMessageBoxes);
    }

    public void Close() {
      launcher.Close();
    }

    public void CloseWindow() {
      launcher.CloseWindow();
    }

    public void Activate() {
      launcher.Activate();
    }

    public void SetEventListener(IWelrivikUbvsEventListener eventListener) {
      // Unlike the other members, this sets the listener on the wrapped launcher's
      // MultiSessionData rather than forwarding a call.
      launcher.MultiSessionData.EventListener = eventListener;
    }

    public void RegisterStartup(EventProxy evtProxy) {
      launcher.RegisterStartup(evtProxy);
    }
  }
}
