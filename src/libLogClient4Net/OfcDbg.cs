using System;
using System.Diagnostics;

namespace libLogClient4Net
{
    /// <summary>
    /// Debug log: each call writes one line to standard output with the level, the module, the
    /// caller's method name and the formatted text.
    /// </summary>
    public static class OfcDbg
    {
        public const int MODE_DBGERR = 5;

        public static StackFrame GetCallerInfo()
        {
            return new StackFrame(1);
        }

        public static void DLOGEX(int level, string module, StackFrame callerInfo, string format, params object[] args)
        {
            string text;
            try
            {
                text = args.Length > 0 ? String.Format(format, args) : format;
            }
            catch (FormatException)
            {
                text = format;
            }
            Console.Out.WriteLine("[{0}] {1} {2}: {3}", level, module, callerInfo.GetMethod().Name, text);
        }

        public static void DLOGEX(int level, string module, string format, params object[] args)
        {
            DLOGEX(level, module, new StackFrame(1), format, args);
        }
    }
}
