/*
 * A trace listener that appends every message to a WPF text box and colours its background to flag
 * problems: yellow for a warning line and red for an error line. Once red, the colour stays until
 * ResetColor is called. Writes are queued on the text box's dispatcher, so tracing can come from
 * any thread.
 */
using System;
using System.Diagnostics;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace DalveTra.Lib
{
    public class TextBoxTraceListener : TraceListener
    {
        private readonly TextBoxBase output;
        private bool IsInErrorMarkerState;
        /// <summary>
        /// Saved at construction so that ResetColor can restore the background that was in place
        /// before any marking.
        /// </summary>
        Brush TextBoxDefaultBrush;

        public TextBoxTraceListener(TextBoxBase output)
        {
            Name = "Trace";
            this.output = output;
            this.TextBoxDefaultBrush = output.Background;
        }

        public override void Write(string message)
        {
            Action action = new Action(() => {

                output.AppendText(message);
                // Once in the error state, later warnings do not change the colour, so red is not
                // replaced by yellow. A warning followed by an error still turns the box red.
                if (!IsInErrorMarkerState)
                {
                    if (message.Contains("- ERROR   -"))
                    {
                        output.Background = Brushes.Red;
                        IsInErrorMarkerState = true;
                    }
                    if (message.Contains("- WARN    -"))
                    {
                        output.Background = Brushes.Yellow;
                    }
                }
            });
            output.Dispatcher.BeginInvoke(action, new object[0]);
        }

        public override void WriteLine(string message)
        {
            Write(message + Environment.NewLine);
        }

        /// <summary>
        /// Changes the control directly, unlike Write, so it has to be called on the text box's UI
        /// thread.
        /// </summary>
        public void ResetColor()
        {
            output.Background = TextBoxDefaultBrush;
            IsInErrorMarkerState = false;
        }
    }
}
