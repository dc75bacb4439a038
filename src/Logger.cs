/*
 * Writes timestamped, tagged lines to the process-wide Trace listeners. SetPath points the output
 * at a file, and Close flushes, disposes and removes every listener.
 */
using System;
using System.Diagnostics;

namespace RemixOSPlayer
{
    class Logger
    {
        private static TraceSwitch traceSwitch;

        private const String ErrorFlag = "[E]";
        private const String DebugFlag = "[D]";
        private const String VerboseFlag = "[V]";

        /// <summary>
        /// The level is fixed at Verbose, so Error, Debug and Verbose all write. AutoFlush pushes
        /// each line out as soon as it is written.
        /// </summary>
        static Logger()
        {
            traceSwitch = new TraceSwitch("traceSwitch", "Trace Switch Global");
            traceSwitch.Level = TraceLevel.Verbose;
            Trace.AutoFlush = true;
        }

        /// <summary>
        /// Replaces every existing listener, including the default one, so output goes only to this
        /// file.
        /// </summary>
        public static void SetPath(String path)
        {
            Trace.Listeners.Clear();
            Trace.Listeners.Add(new TextWriterTraceListener(path));
        }

        public static void Error(String logStr)
        {
            if (traceSwitch.Level >= TraceLevel.Error)
                Trace.WriteLine(DateTime.Now + " " + ErrorFlag + " " + logStr);
        }

        public static void Debug(String logStr)
        {
            if (traceSwitch.Level >= TraceLevel.Info)
                Trace.WriteLine(DateTime.Now + " " + DebugFlag + " " + logStr);
        }

        public static void Verbose(String logStr)
        {
            if (traceSwitch.Level >= TraceLevel.Verbose)
                Trace.WriteLine(DateTime.Now + " " + VerboseFlag + " " + logStr);
        }

        public static void Close()
        {
            Trace.Flush();
            foreach (TraceListener tl in Trace.Listeners)
            {
                tl.Dispose();
            }
            Trace.Listeners.Clear();
            Trace.Close();
        }
    }
}
