using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace UBVS.Controls
{
    /// <summary>
    /// Represents an infinite rotational "switch-like" control.
    /// User can rotate in a clockwise or counter-clockwise direction by an 'IncrementAngle'.
    /// User rotation for a given increment will trigger the provided 'IncrementCommand' or 'DecrementCommand' accordingly.
    /// Rotation is not limited by clockwise or counter-clockwise constraints.
    /// 
    /// <para>
    /// It is important to note that the angle of the 'FaceComponent' is guaranteed to snap to a multiple of the 'IncrementAngle'
    /// at all times.
    /// </para>
    /// </summary>
    [TemplatePart(Name = "PART_Rotatable", Type = typeof(Rotatable))]
    public class IndefiniteRotary : Control
    {
        /// <summary>
        /// Template part whose Angle is driven here; only set once OnApplyTemplate finds it, so the
        /// mouse handlers assume it is non-null.
        /// </summary>
        private Rotatable part_rotatable;
        private bool isDragging;
        private Point prevPos;
        /// <summary>
        /// Tick index of the last applied angle, in units of IncrementAngle within one turn, e.g.
        /// 90 with a 1.0 increment means 90 degrees.
        /// </summary>
        private int prevTick;

        public static readonly DependencyProperty IncrementCommandProperty =
            DependencyProperty.Register("IncrementCommand", typeof(ICommand), typeof(IndefiniteRotary), new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty DecrementCommandProperty =
            DependencyProperty.Register("DecrementCommand", typeof(ICommand), typeof(IndefiniteRotary), new PropertyMetadata(null));

        public static readonly DependencyProperty CommandParameterProperty =
            DependencyProperty.Register("CommandParameter", typeof(object), typeof(IndefiniteRotary), new PropertyMetadata(null));

        /// <summary>
        /// Degrees per step; 360 divided by it gives the tick count per turn, so a value that does
        /// not divide 360 evenly leaves a short final step.
        /// </summary>
        public static readonly DependencyProperty IncrementAngleProperty =
            DependencyProperty.Register("IncrementAngle", typeof(double), typeof(IndefiniteRotary), new PropertyMetadata(1.0));

        public ICommand IncrementCommand
        {
            get { return (ICommand)GetValue(IncrementCommandProperty); }
            set { SetValue(IncrementCommandProperty, value); }
        }

        public ICommand DecrementCommand
        {
            get { return (ICommand)GetValue(DecrementCommandProperty); }
            set { SetValue(DecrementCommandProperty, value); }
        }

        public object CommandParameter
        {
            get { return GetValue(CommandParameterProperty); }
            set { SetValue(CommandParameterProperty, value); }
        }

        public double IncrementAngle
        {
            get { return (double)GetValue(IncrementAngleProperty); }
            set { SetValue(IncrementAngleProperty, value); }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            part_rotatable = GetTemplateChild("PART_Rotatable") as Rotatable;

            // The control cannot rotate without the part, so a bad template fails at once instead
            // of leaving dead mouse handlers.
            if (part_rotatable == null)
            {
                throw new NullReferenceException("Template is missing a required part.");
            }

            if (part_rotatable != null)
            {
                part_rotatable.MouseLeftButtonUp += Part_Rotatable_MouseLeftButtonUp;
                part_rotatable.MouseLeftButtonDown += Part_Rotatable_MouseLeftButtonDown;
                part_rotatable.MouseMove += Part_Rotatable_MouseMove;
            }
        }

        private void Part_Rotatable_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (isDragging && e.LeftButton == MouseButtonState.Pressed)
            {
                e.Handled = true;

                // Rotation is measured as the change in pointer angle around the control centre
                // between two moves, not from the absolute pointer position.
                double prevAngle = GetAngleFromPos(prevPos);
                Point currPos = e.GetPosition(this);
                double currAngle = GetAngleFromPos(currPos);

                double newAngle = part_rotatable.Angle + currAngle - prevAngle;
                // The angle is wrapped into 0..360 before rounding, so the tick always lies
                // between 0 and the tick count; 359.6 with a 1.0 increment rounds to 360, which
                // the wrap step treats as a near neighbour of tick 0.
                int currTick = (int)Math.Round(FixAngle(newAngle, false) / IncrementAngle);
                int change = currTick - prevTick;

                // Fix for wrap-around issues.
                // If change is positive then change should be going from negative to positive.
                // If change is negative then change should be going from positive to negative.
                if (Math.Abs(change) > GetNumberOfTicks() / 2)
                {
                    if (change > 0)
                    {
                        change = -GetNumberOfTicks() + change;
                    }
                    else
                    {
                        change = GetNumberOfTicks() + change;
                    }
                }

                // One command fires per tick crossed, so a fast drag across several steps still
                // reports each of them.
                for (int i = 0; i < Math.Abs(change); i++)
                {
                    ICommand command = Math.Sign(change) > 0 ? IncrementCommand : DecrementCommand;

                    // A missing command or one that cannot execute only skips the notification;
                    // the face still rotates and the tick still advances.
                    if (command != null && command.CanExecute(CommandParameter))
                    {
                        command.Execute(CommandParameter);
                    }
                }

                // IMPORTANT: Angle must be snapped to the closest increment!
                double appliedAngle = currTick * IncrementAngle;
                // Writing back the snapped angle keeps the next move's starting angle on a tick
                // boundary, so rounding errors do not build up over a long drag.
                part_rotatable.Angle = appliedAngle;

                // A move that stays on the same tick keeps the old position, so a slow drag adds up
                // until it crosses half an increment.
                if (currTick != prevTick)
                {
                    prevPos = currPos;
                }
                prevTick = currTick;
            }
        }

        private void Part_Rotatable_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Capture keeps MouseMove and the button-up coming to the part while the pointer is
            // outside it, so the drag cannot get stuck on.
            Mouse.Capture(part_rotatable, CaptureMode.Element);
            prevPos = e.GetPosition(this);
            isDragging = true;
            e.Handled = true;
        }

        private void Part_Rotatable_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Releasing capture here is the only place the drag ends; a release missed elsewhere
            // leaves isDragging set, but moves without the button pressed turn nothing.
            Mouse.Capture(part_rotatable, CaptureMode.None);
            isDragging = false;
            e.Handled = true;
        }

        private int GetNumberOfTicks()
        {
            // Truncates, e.g. an increment of 7 gives 51 ticks; the wrap-around check uses half
            // this count.
            return (int)(360 / IncrementAngle);
        }

        private double GetAngleFromPos(Point pos)
        {
            pos.X = pos.X - ActualWidth / 2;
            pos.Y = pos.Y - ActualHeight / 2;

            // Origin is top-left corner.
            return Math.Atan2(pos.Y, pos.X) / (2 * Math.PI) * 360;
        }

        private double FixAngle(double val, bool isRadians)
        {
            double fullDeg = isRadians ? 2 * Math.PI : 360;

            if (val < 0)
            {
                // Maps negatives into the full turn, e.g. -30 becomes 330; an exact multiple like
                // -360 gives 360, not 0.
                return fullDeg - (Math.Abs(val) % fullDeg);
            }
            else if (val > fullDeg)
            {
                // Exactly 360 passes through unchanged, so the result range is 0..360 inclusive.
                return val % fullDeg;
            }

            return val;
        }
    }
}
