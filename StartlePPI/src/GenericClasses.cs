/*
 * Holds two UI helpers. OverrideCursor swaps the application-wide mouse cursor for the lifetime of
 * the object, which suits a using block: the constructor sets the cursor and Dispose clears it.
 * CustomSpinner takes over the up and down buttons of the Fluent spinner. OnApplyTemplate finds
 * the buttons in the template and hooks their preview mouse events, and each press handler applies
 * one clamped step. Every handler marks its event handled, so the buttons themselves never act on
 * a press.
 */
using System;
using System.Windows.Input;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Controls;
using FTD2XX_NET;
using FTDIDevice = FTD2XX_NET.FTDI;
using OxyPlot.Series;
using System.Windows.Media.Animation;
using System.CodeDom;
using System.CodeDom.Compiler;
using OpenCvSharp.XImgProc;
using OpenCvSharp.Flann;
using OpenCvSharp;
using OpenCvSharp.Aruco;
using System.Linq;

namespace StartlePPI
{
    public class OverrideCursor : IDisposable
    {

        public OverrideCursor(Cursor changeToCursor)
        {
            // Invoke runs synchronously on the UI thread, so the constructor may be called from a
            // worker thread and the cursor is already set when it returns.
            Application.Current.Dispatcher.Invoke(
                   new Action(() =>
                   {
                       if (Mouse.OverrideCursor != changeToCursor)
                       {
                           Mouse.OverrideCursor = changeToCursor;
                       }
                   }));
        }

        public void Dispose()
        {

            // Resets to null, the normal cursor, rather than to whatever override was active
            // before construction.
            Application.Current.Dispatcher.Invoke(
                   new Action(() =>
                   {
                       Mouse.OverrideCursor = null;
                   }));
        }

    }

    /// <summary>
    /// <para>This spinner allow cursor to remain visible while pressing buttons</para>
    /// <para>If modifier Control is pressed while clicking button, performs 10x smaller steps</para>
    /// </summary>
    public class CustomSpinner : Fluent.Spinner
    {
        private ButtonBase _buttonUp;
        private ButtonBase _buttonDown;

        /// <summary>
        /// When overridden in a derived class, is invoked whenever application code or internal processes (such as a rebuilding layout pass) call <see cref="M:System.Windows.Controls.Control.ApplyTemplate"/>. In simplest terms, this means the method is called just before a UI element displays in an application. For more information, see Remarks.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            this._buttonUp = base.GetTemplateChild("PART_ButtonUp") as ButtonBase;
            this._buttonDown = base.GetTemplateChild("PART_ButtonDown") as ButtonBase;

            // Either part may be missing from a custom template, and only the buttons that are
            // found get handlers.
            if (this._buttonUp != null)
            {
                this._buttonUp.PreviewMouseLeftButtonDown += this.OnButtonUpPreviewMouseLeftButtonDown;
                this._buttonUp.PreviewMouseLeftButtonUp += this.OnButtonUpPreviewMouseLeftButtonUp;
            }
            if (this._buttonDown != null)
            {
                this._buttonDown.PreviewMouseLeftButtonDown += this.OnButtonDownPreviewMouseLeftButtonDown;
                this._buttonDown.PreviewMouseLeftButtonUp += this.OnButtonDownPreviewMouseLeftButtonUp;
            }
        }

        private void OnButtonUpPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.OnButtonUpClick(sender, e);
            // Handling the preview press keeps the button from seeing it, so the button never
            // raises Click and the step is made once, here.
            e.Handled = true;
        }

        private void OnButtonUpPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void OnButtonDownPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.OnButtonDownClick(sender, e);
            e.Handled = true;
        }

        private void OnButtonDownPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void OnButtonUpClick(object sender, RoutedEventArgs e)
        {
            double increment = this.Increment;
            // Only Control on its own counts: with Increment 1 and Value 5, Ctrl-click gives 5.1,
            // while Ctrl+Shift gives a full step to 6.
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                increment = this.Increment / 10;
            }
            this.Value = GetLimitedValue(this, this.Value + increment);
            e.Handled = true;
        }

        private void OnButtonDownClick(object sender, RoutedEventArgs e)
        {
            double increment = this.Increment;
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                increment = this.Increment / 10;
            }

            this.Value = GetLimitedValue(this, this.Value - increment);
            e.Handled = true;
        }

        private static double GetLimitedValue(Fluent.Spinner spinner, double value)
        {
            // Clamps into the range from Minimum to Maximum: with a range of 0 to 10, 9.5 plus 1
            // gives 10 and 0.3 minus 1 gives 0.
            value = Math.Max(spinner.Minimum, value);
            value = Math.Min(spinner.Maximum, value);
            return value;
        }
    }
    
}
