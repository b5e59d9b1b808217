using System;
using System.Windows.Input;
using MeldeRix.Graphics.OpenGL;
using MeldeRix.Streaming.Model;
using MeldeRix.Util;
using UBVS.Model.SimStreamData;
using UBVS.WpfUtils.Collections;

namespace UBVS.ViewModels
{
    /// <summary>
    /// These properties are connected to <see cref="T:mwSimStreamManager.KeyBindings">KeyBindings</see>,
    /// see
    /// <a href="mwsim://mwSimStreamManager.KeyboardComponent.WindowKeyDown(System.DateTime,System.Windows.Input.KeyEventArgs)#why_use_hardcoded_combonations">mwSimStreamManager.KeyboardComponent.WindowKeyDown</a>
    /// for more detailed explanation. The binding are created from the .xml file.
    /// </summary>
    public class KeyBindingsViewModel : ChildViewModelBase
    {
        /// <summary>
        /// May be null; every binding property below then reports Key.None and ModifierKeys.None.
        /// </summary>
        private WelrivikKeyBindings welrivikBindings;
        private WelrivikMouseBindings mouseBindings;

        public KeyBindingsViewModel(IMainViewModel mainViewModel, WelrivikKeyBindings bindings)
          : base(mainViewModel)
        {
            WelrivikBindings = bindings;
        }

        public WelrivikKeyBindings WelrivikBindings
        {
            get => welrivikBindings;
            set
            {
                welrivikBindings = value;
                // Replacing the bindings refreshes every key and modifier property at once,
                // because each one derives from this object.
                UpdateAllProperties();
            }
        }

        /// <summary>
        /// The host's mouse gestures, which the viewer takes as its mouse move and wheel bindings:
        /// each gesture moves the camera as its name says, and the zoom gestures also zoom with the
        /// wheel. Without them the viewer has no mouse bindings.
        /// </summary>
        public WelrivikMouseBindings MouseBindings
        {
            get => mouseBindings;
            set
            {
                mouseBindings = value;
                MouseMoveBindings = new MouseMoveBindingCollection();
                MouseWheelBindings = new MouseWheelBindingCollection();
                void Add(WelrivikKeyGesture gesture, OpenGLViewer.MouseMoveAction action, OpenGLViewer.MouseWheelAction? wheel = null)
                {
                    if (gesture == null)
                        return;
                    var interaction = gesture.ToInteraction();
                    MouseMoveBindings.Add(new ViewerMouseBinding<OpenGLViewer.MouseMoveAction> { Gesture = interaction, Action = action });
                    if (wheel.HasValue)
                        MouseWheelBindings.Add(new ViewerMouseBinding<OpenGLViewer.MouseWheelAction> { Gesture = interaction, Action = wheel.Value });
                }
                Add(value?.m_paneMouse, OpenGLViewer.MouseMoveAction.Pan);
                Add(value?.m_rotateMouse, OpenGLViewer.MouseMoveAction.Rotate);
                Add(value?.m_rotateMouseAxis, OpenGLViewer.MouseMoveAction.RotateAxis);
                Add(value?.m_rotateMouseX, OpenGLViewer.MouseMoveAction.RotateX);
                Add(value?.m_rotateMouseY, OpenGLViewer.MouseMoveAction.RotateY);
                Add(value?.m_rotateMouseZ, OpenGLViewer.MouseMoveAction.RotateZ);
                Add(value?.m_zoomMouse, OpenGLViewer.MouseMoveAction.Zoom, OpenGLViewer.MouseWheelAction.Zoom);
                Add(value?.m_zoomInvertMouse, OpenGLViewer.MouseMoveAction.ZoomInvert, OpenGLViewer.MouseWheelAction.ZoomInvert);
                OnPropertyChanged(nameof(MouseMoveBindings));
                OnPropertyChanged(nameof(MouseWheelBindings));
            }
        }

        public MouseMoveBindingCollection MouseMoveBindings { get; private set; } = new MouseMoveBindingCollection();

        public MouseWheelBindingCollection MouseWheelBindings { get; private set; } = new MouseWheelBindingCollection();

        /// <summary>
        /// Properties read from WelrivikBindings follow the loaded bindings; the ones further down
        /// return fixed keys that do not change with them.
        /// </summary>
        public Key ZoomInKey => WelrivikBindings?.m_zoomIn.Key ?? Key.None;
        public ModifierKeys ZoomInModifiers => WelrivikBindings?.m_zoomIn.ModifierKeys ?? ModifierKeys.None;

        public Key ZoomOutKey => WelrivikBindings?.m_zoomOut.Key ?? Key.None;
        public ModifierKeys ZoomOutModifiers => WelrivikBindings?.m_zoomOut.ModifierKeys ?? ModifierKeys.None;

        public Key PaneUpKey => WelrivikBindings?.m_paneUp.Key ?? Key.None;
        public ModifierKeys PaneUpModifiers => WelrivikBindings?.m_paneUp.ModifierKeys ?? ModifierKeys.None;

        public Key PaneDownKey => WelrivikBindings?.m_paneDown.Key ?? Key.None;
        public ModifierKeys PaneDownModifiers => WelrivikBindings?.m_paneDown.ModifierKeys ?? ModifierKeys.None;

        public Key PaneLeftKey => WelrivikBindings?.m_paneLeft.Key ?? Key.None;
        public ModifierKeys PaneLeftModifiers => WelrivikBindings?.m_paneLeft.ModifierKeys ?? ModifierKeys.None;

        public Key PaneRightKey => WelrivikBindings?.m_paneRight.Key ?? Key.None;
        public ModifierKeys PaneRightModifiers => WelrivikBindings?.m_paneRight.ModifierKeys ?? ModifierKeys.None;

        public Key CenterRotateUpKey => WelrivikBindings?.m_centerRotateUp.Key ?? Key.None;
        public ModifierKeys CenterRotateUpModifiers => WelrivikBindings?.m_centerRotateUp.ModifierKeys ?? ModifierKeys.None;

        public Key CenterRotateDownKey => WelrivikBindings?.m_centerRotateDown.Key ?? Key.None;
        public ModifierKeys CenterRotateDownModifiers =>
          WelrivikBindings?.m_centerRotateDown.ModifierKeys ?? ModifierKeys.None;

        public Key CenterRotateLeftKey => WelrivikBindings?.m_centerRotateLeft.Key ?? Key.None;
        public ModifierKeys CenterRotateLeftModifiers =>
          WelrivikBindings?.m_centerRotateLeft.ModifierKeys ?? ModifierKeys.None;

        public Key CenterRotateRightKey => WelrivikBindings?.m_centerRotateRight.Key ?? Key.None;
        public ModifierKeys CenterRotateRightModifiers =>
          WelrivikBindings?.m_centerRotateRight.ModifierKeys ?? ModifierKeys.None;

        public Key ViewBackKey => WelrivikBindings?.m_viewBack.Key ?? Key.None;
        public ModifierKeys ViewBackModifiers => WelrivikBindings?.m_viewBack.ModifierKeys ?? ModifierKeys.None;

        public Key ViewFrontKey => WelrivikBindings?.m_viewFront.Key ?? Key.None;
        public ModifierKeys ViewFrontModifiers => WelrivikBindings?.m_viewFront.ModifierKeys ?? ModifierKeys.None;

        public Key ViewTopKey => WelrivikBindings?.m_viewTop.Key ?? Key.None;
        public ModifierKeys ViewTopModifiers => WelrivikBindings?.m_viewTop.ModifierKeys ?? ModifierKeys.None;

        public Key ViewBottomKey => WelrivikBindings?.m_viewBottom.Key ?? Key.None;
        public ModifierKeys ViewBottomModifiers => WelrivikBindings?.m_viewBottom.ModifierKeys ?? ModifierKeys.None;

        public Key ViewLeftKey => WelrivikBindings?.m_viewLeft.Key ?? Key.None;
        public ModifierKeys ViewLeftModifiers => WelrivikBindings?.m_viewLeft.ModifierKeys ?? ModifierKeys.None;

        public Key ViewRightKey => WelrivikBindings?.m_viewRight.Key ?? Key.None;
        public ModifierKeys ViewRightModifiers => WelrivikBindings?.m_viewRight.ModifierKeys ?? ModifierKeys.None;

        public Key ViewIsoKey => WelrivikBindings?.m_viewIso.Key ?? Key.None;
        public ModifierKeys ViewIsoModifiers => WelrivikBindings?.m_viewIso.ModifierKeys ?? ModifierKeys.None;

        public Key FitToScreenKey => WelrivikBindings?.m_fitToScreen.Key ?? Key.None;
        public ModifierKeys FitToScreenModifiers => WelrivikBindings?.m_fitToScreen.ModifierKeys ?? ModifierKeys.None;


        /// <remarks>
        /// In the original Kbdv.cfg
        /// <code language="text">
        /// ZoomWindow              = F1           NONE 
        /// </code>
        /// In mwSimStreamManager the value is
        /// <code language="csharp">
        /// public WindowsAPIKeyCombo m_zoomWindow = new WindowsAPIKeyCombo(83, Keys.None);
        /// </code>
        /// But either one didn't work. It's hardcoded to F1 in
        /// <a href="mwsim://mwSimStreamManager.KeyboardComponent.WindowKeyDown(System.DateTime,System.Windows.Input.KeyEventArgs)#why_use_hardcoded_combonations">mwSimStreamManager.KeyboardComponent.WindowKeyDown</a>
        /// </remarks>
        public Key ZoomWindowKey => Key.F1;
        /// <summary>
        /// Fixed to F1 with no modifier regardless of the loaded bindings, matching the hardcoded
        /// handling in the remarks.
        /// </summary>
        public ModifierKeys ZoomWindowModifiers => ModifierKeys.None;

        /// <remarks>
        /// In the original Kbdv.cfg
        /// <code language="text">
        /// FocusLeader             = T            NONE 
        /// </code>
        /// In mwSimStreamManager the value is
        /// <code language="csharp">
        /// if (e.Key == Key.T) {
        /// </code>
        /// Tested and works
        /// </remarks>
        public Key FocusToolKey => Key.T;
        /// <summary>
        /// Fixed key, not read from WelrivikBindings.
        /// </summary>
        public ModifierKeys FocusToolModifiers => ModifierKeys.None;

        /// <remarks>
        /// In the original Kbdv.cfg
        /// <code language="text">
        /// FocusFollower       = W          NONE 
        /// </code>
        /// In mwSimStreamManager the value is
        /// <code language="csharp">
        /// if (e.Key == Key.W) {
        /// </code>
        /// Tested and works
        /// </remarks>
        public Key FocusStockKey => Key.W;
        /// <summary>
        /// Fixed key, not read from WelrivikBindings.
        /// </summary>
        public ModifierKeys FocusStockModifiers => ModifierKeys.None;

        /// <remarks>
        /// In the original Kbdv.cfg
        /// <code language="text">
        /// FocusNone         = M            NONE 
        /// </code>
        /// In mwSimStreamManager the value is
        /// <code language="csharp">
        /// if (e.Key == Key.M) {
        /// </code>
        /// Tested and works
        /// </remarks>
        public Key FocusNoneKey => Key.M;
        /// <summary>
        /// Fixed key, not read from WelrivikBindings.
        /// </summary>
        public ModifierKeys FocusNoneModifiers => ModifierKeys.None;

        /// <remarks>
        /// In the original Kbdv.cfg
        /// <code language="text">
        /// StartStopRec      = ALT C              
        /// </code>
        /// In mwSimStreamManager the value is
        /// <code language="csharp">
        /// public WindowsAPIKeyCombo m_startStopRecording = new WindowsAPIKeyCombo(46, 262144);
        /// </code>
        /// Since modifiers are handled separately from the keys it becomes
        /// <code language="csharp">
        /// if (e.Key == Key.C && mod == ModifierKeys.Alt) {
        /// </code>
        /// Tested, works and hardcoded to alt+C in
        /// <a href="mwsim://mwSimStreamManager.KeyboardComponent.WindowKeyDown(System.DateTime,System.Windows.Input.KeyEventArgs)#why_use_hardcoded_combonations">mwSimStreamManager.KeyboardComponent.WindowKeyDown</a>
        /// </remarks>
        public Key StartStopRecKey => Key.C;
        /// <summary>
        /// The key and modifier are reported separately, so this pair reads as Alt+C.
        /// </summary>
        public ModifierKeys StartStopRecModifiers => ModifierKeys.Alt;

        /// <remarks><code language="text">
        /// StepForward       = PERIOD      NONE 
        /// </code> 
        /// From https://msdn.microsoft.com/en-us/library/windows/desktop/dd375731(v=vs.85).aspx<br/>
        /// VK_OEM_PERIOD = "DE" Used for any country/region
        /// </remarks>
        public Key NextStepKey => WelrivikBindings?.m_stepForward.Key ?? Key.None;
        /// <summary>
        /// Read from the loaded bindings, unlike the fixed keys above.
        /// </summary>
        public ModifierKeys NextStepModifiers => WelrivikBindings?.m_stepForward.ModifierKeys ?? ModifierKeys.None;

        /// <remarks><code language="text">
        /// StepBackwards   = COMMA      NONE 
        /// </code> 
        /// From https://msdn.microsoft.com/en-us/library/windows/desktop/dd375731(v=vs.85).aspx<br/>
        /// VK_OEM_COMMA = "BC" Used for any country/region
        /// </remarks>
        public Key PrevStepKey => WelrivikBindings?.m_stepBackwards.Key ?? Key.None;
        public ModifierKeys PrevStepModifiers => WelrivikBindings?.m_stepBackwards.ModifierKeys ?? ModifierKeys.None;

        /// <remarks>
        /// In the original Kbdv.cfg
        /// <code language="text">
        /// NextOperation = PG_UP           CTRL 
        /// </code>
        /// </remarks>
        public Key NextOperationKey => WelrivikBindings?.m_nextStop.Key ?? Key.None;
        /// <summary>
        /// The operation pair maps to the m_nextStop and m_previousStop bindings, so the shown keys
        /// follow whatever those stops are bound to.
        /// </summary>
        public ModifierKeys NextOperationModifiers => WelrivikBindings?.m_nextStop.ModifierKeys ?? ModifierKeys.None;

        /// <remarks>
        /// In the original Kbdv.cfg
        /// <code language="text">
        /// PrevOperation = PG_DN           CTRL 
        /// </code>
        /// </remarks>
        public Key PrevOperationKey => WelrivikBindings?.m_previousStop.Key ?? Key.None;
        public ModifierKeys PrevOperationModifiers => WelrivikBindings?.m_previousStop.ModifierKeys ?? ModifierKeys.None;

        /// <remarks>
        /// In the original Kbdv.cfg
        /// <code language="text">
        /// PlayPause               = F5           NONE 
        /// </code>
        /// In mwSimStreamManager the value is
        /// <code language="csharp">
        /// public WindowsAPIKeyCombo m_runAndPause = new WindowsAPIKeyCombo(116, Keys.None);
        /// </code>
        /// Tested and works
        /// </remarks>
        public Key PlayPauseKey => WelrivikBindings?.m_runAndPause.Key ?? Key.None;
        public ModifierKeys PlayPauseModifiers => WelrivikBindings?.m_runAndPause.ModifierKeys ?? ModifierKeys.None;

        /// <remarks>
        /// In the original Kbdv.cfg
        /// <code language="text">
        /// Reset                = HOME        NONE 
        /// </code>
        /// In mwSimStreamManager the value is
        /// <code language="csharp">
        /// public WindowsAPIKeyCombo m_reset = new WindowsAPIKeyCombo(36, Keys.None);
        /// </code>
        /// Tested and works
        /// </remarks>
        public Key ResetKey => Key.Home;
        /// <summary>
        /// Fixed to Home regardless of the loaded bindings.
        /// </summary>
        public ModifierKeys ResetModifiers => ModifierKeys.None;


        /// <remarks>
        /// In the original Kbdv.cfg
        /// <code language="text">
        /// Fast_Forward        = ENTER      NONE 
        ///                 = SPACE?
        /// </code>
        /// In mwSimStreamManager the value is
        /// <code language="csharp">
        /// public WindowsAPIKeyCombo m_runFast = new WindowsAPIKeyCombo(32, Keys.None);
        /// </code>
        /// When tested <kbd>Space</kbd> works instead of the configured <kbd>Enter</kbd>, but this looks like an error in the newer version of mwSimStreamManager
        /// </remarks>
        public Key FastForwardKey => Key.Space;
        /// <summary>
        /// Reports Space instead of the configured Enter because Space is the key that responds, as
        /// the remarks describe.
        /// </summary>
        public ModifierKeys FastForwardModifiers => ModifierKeys.None;


        /// <remarks>
        /// In the original Kbdv.cfg
        /// <code language="text">
        /// Increase_SPEED    = PLUS       NONE 
        /// </code>
        /// From https://msdn.microsoft.com/en-us/library/windows/desktop/dd375731(v=vs.85).aspx<br/>
        /// VK_OEM_PLUS = "BB" For any country/region, the '+' key
        /// 
        /// In mwSimStreamManager the value is
        /// <code language="csharp">
        /// public WindowsAPIKeyCombo m_increaseSpeed = new WindowsAPIKeyCombo(534125104, Keys.None);
        /// </code>
        /// Tested and works
        /// </remarks>
        public Key IncreaseSpeedKey => Key.Add;
        /// <summary>
        /// Key.Add is the numeric keypad plus; the value is fixed and not taken from
        /// m_increaseSpeed.
        /// </summary>
        public ModifierKeys IncreaseSpeedModifiers => ModifierKeys.None;


        /// <remarks>
        /// In the original Kbdv.cfg
        /// <code language="text">
        /// Reverse_SPEED = MINUS        NONE 
        /// </code>
        /// From https://msdn.microsoft.com/en-us/library/windows/desktop/dd375731(v=vs.85).aspx<br/>
        /// VK_OEM_MINUS = "BD" Used for any country/region
        /// 
        /// In mwSimStreamManager the value is
        /// <code language="csharp">
        /// public WindowsAPIKeyCombo m_decreaseSpeed = new WindowsAPIKeyCombo(545100187, Keys.None);
        /// </code>
        /// Tested and works
        /// </remarks>
        public Key DecreaseSpeedKey => Key.Subtract;
        /// <summary>
        /// Key.Subtract is the numeric keypad minus; the value is fixed and not taken from
        /// m_decreaseSpeed.
        /// </summary>
        public ModifierKeys DecreaseSpeedModifiers => ModifierKeys.None;

        /// <remarks>
        /// In the original Kbdv.cfg
        /// <code language="text">
        /// Help                    = F1           NONE</code>
        /// In mwSimStreamManager the value is
        /// <code language="csharp">
        /// public WindowsAPIKeyCombo m_help = new WindowsAPIKeyCombo(112, Keys.None);
        /// </code>
        /// The newer version of UBVS doesn't respond to <kbd>F1</kbd>, so no key is bound.
        /// </remarks>
        public Key HelpKey => Key.None;
        /// <summary>
        /// Key.None with no modifier shows help as unbound, even though F1 is also listed for
        /// ZoomWindow.
        /// </summary>
        public ModifierKeys HelpModifiers => ModifierKeys.None;
        
        /// <remarks>
        /// In the original Kbdv.cfg
        /// <code language="text">
        /// SwitchToBackplot  = F10          NONE </code>
        /// In mwSimStreamManager the value is
        /// <code language="csharp">
        /// public WindowsAPIKeyCombo m_switchToBackplot = new WindowsAPIKeyCombo(121, Keys.None);
        /// </code>
        /// Not tested
        /// </remarks>
        public Key SwitchToBackplotKey => Key.F10;
        /// <summary>
        /// Fixed value copied from the configuration; the remarks note it was not tested.
        /// </summary>
        public ModifierKeys SwitchToBackplotModifiers => ModifierKeys.None;

        /// <remarks>
        /// In the original Kbdv.cfg
        /// <code language="text">
        /// SwitchToVerify    = F11          NONE </code>
        /// In mwSimStreamManager the value is
        /// <code language="csharp">
        /// public WindowsAPIKeyCombo m_switchToVerification = new WindowsAPIKeyCombo(122, Keys.None);
        /// </code>
        /// Not tested
        /// </remarks>
        public Key SwitchToVerifyKey => Key.F11;
        /// <summary>
        /// Fixed value copied from the configuration; the remarks note it was not tested.
        /// </summary>
        public ModifierKeys SwitchToVerifyModifiers => ModifierKeys.None;

        /// <remarks>
        /// In the original Kbdv.cfg
        /// <code language="text">
        /// SwitchToMachineSimulation    = F12          NONE 
        /// </code>
        /// In mwSimStreamManager the value is
        /// <code language="csharp">
        /// public WindowsAPIKeyCombo m_switchToMachineSimulation = new WindowsAPIKeyCombo(123, Keys.None);
        /// </code>
        /// Not tested
        /// </remarks>
        public Key SwitchToMachineSimulationKey => Key.F12;
        /// <summary>
        /// Fixed value copied from the configuration; the remarks note it was not tested.
        /// </summary>
        public ModifierKeys SwitchToMachineSimulationModifiers => ModifierKeys.None;
    }
}
