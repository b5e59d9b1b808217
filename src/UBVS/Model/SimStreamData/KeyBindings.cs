/*
 * Describes keyboard and mouse bindings for viewer and simulation commands as serializable gesture
 * objects, and turns them into text or viewer input. WelrivikKeyBindings and WelrivikMouseBindings
 * each hold public WelrivikKeyGesture fields, one per command, and print each such field, found by
 * reflection, as a "name: gesture" line. WelrivikKeyGesture keeps a key, modifier flags and three
 * mouse button states that are fixed after construction. Its ToString renders them as a
 * plus-joined shortcut followed by a native string. ToInteraction converts them into an
 * OpenGLViewer.MouseMoveInteraction that uses WinForms key codes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Windows.Input;
using MeldeRix.Graphics.OpenGL;

namespace UBVS.Model.SimStreamData
{
    [Serializable]
    public class WelrivikKeyBindings
    {
        /// <summary>
        /// These are public fields, which is what GetFields in ToString enumerates; a property of
        /// this type would not be listed, and a field left unassigned stays null.
        /// </summary>
        public WelrivikKeyGesture m_zoomIn;
        public WelrivikKeyGesture m_zoomOut;
        public WelrivikKeyGesture m_paneUp;
        public WelrivikKeyGesture m_paneDown;
        public WelrivikKeyGesture m_paneLeft;
        public WelrivikKeyGesture m_paneRight;
        public WelrivikKeyGesture m_centerRotateLeft;
        public WelrivikKeyGesture m_centerRotateRight;
        public WelrivikKeyGesture m_centerRotateUp;
        public WelrivikKeyGesture m_centerRotateDown;
        public WelrivikKeyGesture m_fitToScreen;
        public WelrivikKeyGesture m_viewFront;
        public WelrivikKeyGesture m_viewBack;
        public WelrivikKeyGesture m_viewLeft;
        public WelrivikKeyGesture m_viewRight;
        public WelrivikKeyGesture m_viewTop;
        public WelrivikKeyGesture m_viewBottom;
        public WelrivikKeyGesture m_viewIso;
        public WelrivikKeyGesture m_stepForward;
        public WelrivikKeyGesture m_stepBackwards;
        public WelrivikKeyGesture m_runAndPause;
        public WelrivikKeyGesture m_previousStop;
        public WelrivikKeyGesture m_nextStop;

        /// <summary>
        /// GetType() returns the runtime type, so the public gesture fields of a derived class are
        /// listed as well.
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            // GetFields makes no promise about order, so the lines need not follow the declaration
            // order above.
            foreach (var field in this.GetType().GetFields())
            {
                // The type must match exactly, so a field declared as a subclass of
                // WelrivikKeyGesture is skipped.
                if (field.FieldType == typeof(WelrivikKeyGesture))
                {
                    var val = field.GetValue(this);
                    // A line break goes before every entry except the first, so the result has no
                    // trailing newline; with no gesture fields the result is empty.
                    if (builder.Length != 0) //-V3055
                    {
                        builder.AppendLine();
                    }

                    // A null gesture concatenates as empty text, so the line reads "m_zoomIn: "
                    // with nothing after the colon.
                    builder.Append(field.Name + ": " + val);
                }
            }

            return builder.ToString();
        }
    }

    [Serializable]
    public class WelrivikKeyGesture
    {
        /// <summary>
        /// All six values are stored as given; Key.None with no modifiers and no pressed buttons is
        /// accepted and later prints as "No input defined".
        /// </summary>
        public WelrivikKeyGesture(Key key, ModifierKeys modifierKeys,
            MouseButtonState leftMouseButton, MouseButtonState middleMouseButton, 
            MouseButtonState rightMouseButton, string nativeString)
        {
            this.Key = key;
            this.ModifierKeys = modifierKeys;
            this.LeftMouse = leftMouseButton;            
            this.MiddleMouse = middleMouseButton;
            this.RightMouse = rightMouseButton;      
            this.NativeString = nativeString;
        }

        public Key Key { get; private set; }
        public ModifierKeys ModifierKeys { get; private set; }
        public MouseButtonState LeftMouse { get; private set; }
        public MouseButtonState MiddleMouse { get; private set; }
        public MouseButtonState RightMouse { get; private set; }
        /// <summary>
        /// This is private, so it reaches callers only through the suffix that ToString appends.
        /// </summary>
        private string NativeString { get; set; }

        /// <summary>
        /// A button counts as pressed only when its state is exactly Pressed, and each modifier
        /// flag is tested on its own, so Control|Shift sets both Control and Shift.
        /// </summary>
        public OpenGLViewer.MouseMoveInteraction ToInteraction()
        {
            OpenGLViewer.MouseMoveInteraction interaction = new OpenGLViewer.MouseMoveInteraction
            {
                LeftButtonPressed = LeftMouse == MouseButtonState.Pressed,
                MiddleButtonPressed = MiddleMouse == MouseButtonState.Pressed,
                RightButtonPressed = RightMouse == MouseButtonState.Pressed,
                Alt = (this.ModifierKeys & ModifierKeys.Alt) == ModifierKeys.Alt,
                Control = (this.ModifierKeys & ModifierKeys.Control) == ModifierKeys.Control,
                Shift = (this.ModifierKeys & ModifierKeys.Shift) == ModifierKeys.Shift
            };

            // The WPF Key is first converted to its Win32 virtual-key code, which is the numbering
            // WinForms Keys uses; casting the raw Key value directly would name a different key.
            var key = (System.Windows.Forms.Keys)KeyInterop.VirtualKeyFromKey(this.Key);
            // Key.None maps to code 0, which is Keys.None, so a mouse-only gesture adds no key.
            if (key != System.Windows.Forms.Keys.None)
            {
                interaction.Keys.Add(key);
            }
   
            return interaction;
        }

        /// <summary>
        /// Modifiers come out in the fixed order CTRL, SHIFT, ALT, followed by the key name and the
        /// pressed buttons, each with a trailing '+'. For Control|Shift, Key.F5 and NativeString
        /// "x", the result is "CTRL+SHIFT+F5 - x".
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            if ((this.ModifierKeys & ModifierKeys.Control) == ModifierKeys.Control)
            {
                builder.Append("CTRL+");
            }
            if ((this.ModifierKeys & ModifierKeys.Shift) == ModifierKeys.Shift)
            {
                builder.Append("SHIFT+");
            }
            if ((this.ModifierKeys & ModifierKeys.Alt) == ModifierKeys.Alt)
            {
                builder.Append("ALT+");
            }
            if (this.Key != Key.None)
            {
                // Enum.GetName returns the member name, for example "F5"; a value that is not a
                // defined member gives null, which adds only "+".
                builder.Append(Enum.GetName(typeof(Key), this.Key) + "+");
            }
            if (this.LeftMouse == MouseButtonState.Pressed)
            {
                builder.Append("LeftMouse+");
            }
            if (this.MiddleMouse == MouseButtonState.Pressed)
            {
                builder.Append("MiddleMouse+");
            }
            if (this.RightMouse == MouseButtonState.Pressed)
            {
                builder.Append("RightMouse+");
            }
            // Every appended part ends in '+', so dropping the last character removes the trailing
            // separator; "ALT+LeftMouse+" becomes "ALT+LeftMouse".
            if (builder.Length > 0)
            {
                //-V:3077
                //-V3137
                builder.Remove(builder.Length - 1, 1);
            }
            else
            {
                // This is reached only when no modifier, key or button was set.
                builder.Append("No input defined");
            }

            // This runs in both branches; a null NativeString leaves the result ending in " - ".
            builder.Append(" - " + NativeString);
            return builder.ToString();
        }

    }

    /// <summary>
    /// Same shape as WelrivikKeyBindings, but it holds the mouse-driven gestures; its ToString
    /// repeats the same reflection listing.
    /// </summary>
    [Serializable]
    public class WelrivikMouseBindings
    {
        public WelrivikKeyGesture m_paneMouse;
        public WelrivikKeyGesture m_rotateMouse;
        public WelrivikKeyGesture m_rotateMouseAxis;
        public WelrivikKeyGesture m_rotateMouseX;
        public WelrivikKeyGesture m_rotateMouseY;
        public WelrivikKeyGesture m_rotateMouseZ;
        public WelrivikKeyGesture m_zoomMouse;

        public WelrivikKeyGesture m_zoomInvertMouse;

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            // Same format as WelrivikKeyBindings.ToString, and field order is again not
            // guaranteed.
            foreach (var field in this.GetType().GetFields())
            {
                if (field.FieldType == typeof(WelrivikKeyGesture))
                {
                    var val = field.GetValue(this);
                    if (builder.Length != 0)
                    {
                        builder.AppendLine();
                    }

                    builder.Append(field.Name + ": " + val);
                }
            }

            return builder.ToString();
        }
    }
}
