/*
 * Writes leveled log lines through System.Diagnostics.Trace. Each public method checks one shared
 * TraceSwitch before formatting its arguments, then hands the text to a private formatter that
 * prefixes the time, the level and the calling class and method.
 */
namespace DalveTra.Lib
{
    using System;
    using System.Diagnostics;

    static class TraceSrc
    {

        /// <summary>
        /// The level comes from configuration under "LevelSwitch", and each level property is also
        /// true for more verbose settings, so Warn writes when the level is Verbose.
        /// </summary>
        static TraceSwitch appSwitch =
                new TraceSwitch("LevelSwitch", "Switch in app.config");

        // All public methods begin with capital letter
        public static void Verbose(string format, params Object[] args)
        {
            if (!appSwitch.TraceVerbose)
                return;
            // Formatting follows the check, so disabled levels do no string work.
            PrintMessage("VERBOSE", string.Format(format, args));
        }

        public static void Info(string format, params Object[] args)
        {
            if (!appSwitch.TraceInfo)
                return;
            PrintMessage("INFO   ", string.Format(format, args));
        }

        public static void Warn(string format, params Object[] args)
        {
            if (!appSwitch.TraceWarning)
                return;
            PrintMessage("WARN   ", string.Format(format, args));

        }

        public static void Error(string format, params Object[] args)
        {
            if (!appSwitch.TraceError)
                return;
            PrintMessage("ERROR  ", string.Format(format, args));
        }

        private static void PrintMessage(String Level, String Message)
        {
            // Frame 2 skips PrintMessage and its public wrapper to reach their caller; calling
            // PrintMessage by any other path names the wrong method.
            String className = new StackTrace().GetFrame(2).GetMethod().ReflectedType.Name;
            String methodName = new StackTrace().GetFrame(2).GetMethod().Name;
            String msg = string.Format("[{0}] - {1} - {2}.{3} - {4}  ", DateTime.Now.ToString(), Level, className, methodName, Message);
            Trace.WriteLine(msg);
        }

    }
}
