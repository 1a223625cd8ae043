/*
 * Trace listener that appends each message to a list box on the UI thread. It turns the list box
 * red on an error line and yellow on a warning line until ResetColor restores the original
 * background.
 */
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;


namespace DalveTra.CoSoG2.BasicWindows;

public class TextBoxTraceListener : TraceListener
{
    /// <summary>
    /// Set after each message is added; code outside this listener may read it.
    /// </summary>
    public bool NewMessagesAvailable;

    ListBox output;
    bool isInErrorMarkerState;

    Brush textBoxDefaultBrush;

    public TextBoxTraceListener(ListBox output)
    {
        this.Name = "Trace";
        this.output = output;
        textBoxDefaultBrush = output.Background;
    }

    public override void Write(string? message)
    {
        if (message == null) return;

        bool setWarnColor = false, setErrorColor = false;

        // After an error has been seen, no message changes the colour until ResetColor. A message
        // containing both markers ends yellow, because the warning colour is applied last.
        if (!isInErrorMarkerState)
        {
            if (message.Contains("- ERROR   -"))
            {
                setErrorColor = true;
                isInErrorMarkerState = true;
            }

            if (message.Contains("- WARN    -"))
            {
                setWarnColor = true;
            }

        }

        Action action = () =>
        {
            output.Items.Add(message);

            if (setErrorColor) output.Background = Brushes.Red;
            if (setWarnColor) output.Background = Brushes.Yellow;

            NewMessagesAvailable = true;
        };

        // Items are added through the list box's dispatcher, so Write can be called from any
        // thread.
        output.Dispatcher.BeginInvoke(action, DispatcherPriority.Background);
    }

    public override void WriteLine(string? message)
    {
        Write(message);
    }

    public void ResetColor()
    {
        output.Background = textBoxDefaultBrush;
        isInErrorMarkerState = false;
    }


}
