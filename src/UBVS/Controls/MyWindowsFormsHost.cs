/*
 * Hosts a Windows Forms control inside WPF and re-raises the hosted child's mouse enter, leave and
 * click as events of its own, with the host as sender. Each time the child changes, the handlers
 * move from the previous child to the new one, so only the current child forwards input.
 */
using System;
using System.Windows.Forms;

namespace UBVS.Controls
{
    public class MyWindowsFormsHost : System.Windows.Forms.Integration.WindowsFormsHost
    {
        public event EventHandler                      WinFormsMouseEnter;
        public event EventHandler                      WinFormsMouseLeave;
        public event EventHandler<MouseEventArgs>      WinFormsMouseClick;

        public MyWindowsFormsHost()
        {
            this.ChildChanged += MyWinFormsHost_ChildChanged;
        }

        void MyWinFormsHost_ChildChanged(object sender, System.Windows.Forms.Integration.ChildChangedEventArgs e)
        {
            // Unhooking the old child stops it from still raising this host's events after it has
            // been replaced.
            if (e.PreviousChild != null)
            {
                Control childControl = e.PreviousChild as Control;
                childControl.MouseEnter -= ChildControl_MouseEnter;
                childControl.MouseLeave -= ChildControl_MouseLeave;
                childControl.MouseClick -= ChildControl_MouseClick;
            }

            if (Child != null)
            {   // register for events on the child control:
                Control childControl = Child as Control;
                childControl.MouseEnter += ChildControl_MouseEnter;
                childControl.MouseLeave += ChildControl_MouseLeave;
                childControl.MouseClick += ChildControl_MouseClick;
            }
        }

        void ChildControl_MouseClick(object sender, MouseEventArgs e)
        {
            // The click passes on the original Windows Forms arguments, so listeners still get the
            // button and the position within the child.
            WinFormsMouseClick?.Invoke(this, e);
        }

        void ChildControl_MouseLeave(object sender, EventArgs e)
        {
            WinFormsMouseLeave?.Invoke(this, EventArgs.Empty);
        }

        void ChildControl_MouseEnter(object sender, EventArgs e)
        {
            WinFormsMouseEnter?.Invoke(this, EventArgs.Empty);
        }
    }
}
