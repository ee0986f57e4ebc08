/*
 * Writes timestamped diagnostic lines to the debug listeners, tagging each with the thread name
 * and a calling method found by walking the call stack. The WriteLine, WriteCalledByLine and
 * WriteLineIf overloads pick a log level, find the caller's frame and pass its MethodBase to
 * PerformWriteLine. PerformWriteLine applies the global level and module filters held in the
 * static fields, then builds the prefix. Write and WriteTrace build their own prefixes and skip
 * those filters. Every method except WriteTrace is marked Conditional on DEBUG, so calls to them
 * are dropped from calling code compiled without that symbol.
 */
using System;
using System.Threading;
using System.Diagnostics;
using System.Reflection;

namespace MelbeBex.Common
{
    /// <summary>
    /// Common debug class with some application specific functionality.
    /// </summary>
    class CSDebug
    {
        /// <summary>
        /// The declaration order sets the ranking PerformWriteLine compares against: None is lowest
        /// and Extreme highest.
        /// </summary>
        public enum LogLevels { None, Low, Normal, High, Extreme };
        /// <summary>
        /// A message is written only when its level is at or below this value; with Normal, Low and
        /// Normal messages pass while High and Extreme ones are dropped.
        /// </summary>
        public static LogLevels CurrentLogLevel = LogLevels.Normal;
        /// <summary>
        /// When false, PerformWriteLine drops messages whose first reported method lives in a
        /// module whose name starts with "diagnosis", ignoring case.
        /// </summary>
        public static bool ShowOutputFromDiagnosisDll = true;
        /// <summary>
        /// When false, the same module filter drops messages from modules whose name starts with
        /// "Main", ignoring case.
        /// </summary>
        public static bool ShowOutputFromMainexe = true;
        
        [Conditional("DEBUG")]
        public static void WriteLine(StackFrame frame, string message, params LogLevels[] loglevels)
        {
            // Only the first level passed counts; any further ones are ignored, and passing none
            // means Normal.
            LogLevels usedLevel = LogLevels.Normal;
            if(loglevels.Length>0)
            {
                usedLevel = loglevels[0] ;
            }
            // Uses the frame the caller supplies instead of walking the stack, so the caller
            // decides which method is reported.
            PerformWriteLine(message, usedLevel, frame.GetMethod());
        }
        
        [Conditional("DEBUG")]
        public static void WriteLine(string message, params LogLevels[] loglevels)
        {
            LogLevels usedLevel = LogLevels.Normal;
            if (loglevels.Length > 0)
            {
                usedLevel = loglevels[0]; 
            }

            // Frame 0 is this method, so frame 1 is whoever called WriteLine.
            StackFrame[] frames = new StackTrace().GetFrames();
            MethodBase m0 = frames[1].GetMethod();
            // When the caller is a method named debugMessage, the reported method moves up one
            // frame, or two when that method was itself called from ciDebug, so output is
            // attributed to the code that started the chain.
            if (m0.Name == "debugMessage")
            {
                //One extra frame if output came from diagnosebase:debugMessage
                if (frames.Length > 2 && frames[2].GetMethod().Name == "ciDebug")
                {
                    PerformWriteLine(message, usedLevel, frames[3].GetMethod()); //Outout came directly from ciProjDiagBase.!
                    return;
                }
                PerformWriteLine(message, usedLevel, frames[2].GetMethod());
                return;
            }
            PerformWriteLine(message, usedLevel, frames[1].GetMethod());
        }

        /// <summary>
        /// Can be called to get source info about current method. 
        /// Used in the beginning of a function, should state method called.
        /// </summary>
        [Conditional("DEBUG")]
        public static void WriteLine(params LogLevels[] loglevels)
        {
            LogLevels usedLevel = LogLevels.Normal;
            if (loglevels.Length > 0)
            {
                usedLevel = loglevels[0];
            }
            // With an empty message the output is just the prefix naming the calling method.
            PerformWriteLine("", usedLevel, new StackTrace().GetFrame(1).GetMethod());
        }

        [Conditional("DEBUG")]
        public static void WriteCalledByLine(string message, params LogLevels[] loglevels)
        {
            LogLevels usedLevel = LogLevels.Normal;
            if (loglevels.Length > 0)
            {
                usedLevel = loglevels[0];
            }
            StackTrace s = new StackTrace();
            // Frame 1 is the caller and frame 2 is its own caller, which PerformWriteLine prints
            // after "called by:".
            PerformWriteLine(message, usedLevel, s.GetFrame(1).GetMethod(), s.GetFrame(2).GetMethod());
        }

        [Conditional("DEBUG")]
        public static void WriteCalledByLine(params LogLevels[] loglevels)
        {
            LogLevels usedLevel = LogLevels.Normal;
            if (loglevels.Length > 0)
            {
                usedLevel = loglevels[0];
            }
            StackTrace s = new StackTrace();
            PerformWriteLine("", usedLevel, s.GetFrame(1).GetMethod(), s.GetFrame(2).GetMethod());
        }

        [Conditional("DEBUG")]
        public static void Write(string message)
        {
            // Unlike WriteLine, this writes without a line break or module tag and bypasses the
            // log level and module filters.
            MethodBase currentMethodBase = new StackTrace().GetFrame(1).GetMethod();
            
            message = DateTime.Now.ToLongTimeString() + " [" + ThreadName + "] [" + currentMethodBase.ReflectedType.Name + "." + currentMethodBase.Name + "] " + message;
            Debug.Write(message);
        }
       
        [Conditional("DEBUG")]
        public static void WriteLineIf(bool condition, string message, params LogLevels[] loglevels)
        {
            if (condition)
            {
                LogLevels usedLevel = LogLevels.Normal;
                if (loglevels.Length > 0)
                    usedLevel = loglevels[0];
                // The condition is tested before the stack is walked, so a false condition costs
                // no StackTrace.
                MethodBase calledfrom = new StackTrace().GetFrame(1).GetMethod();

                PerformWriteLine(message, usedLevel, calledfrom);
            }
        }

        private static string ThreadName
        {
            get
            {
                // Any unnamed thread, not just the first one, is reported as MainThread.
                if (Thread.CurrentThread.Name != null)
                {
                    return Thread.CurrentThread.Name;
                }

                return "MainThread";
            }
        }
       
        [Conditional("DEBUG")]
        private static void PerformWriteLine(string message, LogLevels loglevel, params MethodBase[] methods)
        {
            // Enum comparison follows declaration order; for example, current High with message
            // Extreme fails and nothing is written.
            if (CurrentLogLevel >= loglevel)
            {
                if (methods.Length > 0)
                {
                    // Module filtering and the main prefix use only the first method; a second one
                    // only adds the called-by part.
                    String moduleName = methods[0].Module.Name;
                    if (moduleName.StartsWith("diagnosis", StringComparison.OrdinalIgnoreCase) && ShowOutputFromDiagnosisDll == false)
                        return;
                    if (moduleName.StartsWith("Main", StringComparison.OrdinalIgnoreCase) && ShowOutputFromMainexe == false)
                        return;

                    string firstnameMessage = DateTime.Now.ToLongTimeString()
                    + " [" + moduleName + "] "
                    + "[" + ThreadName + "] "
                    + "[" + methods[0].ReflectedType.Name + "." + methods[0].Name + "] ";
                     
                    string secondnameMessage = "";
                    if (methods.Length > 1)
                    {
                        secondnameMessage = "called by: [" + methods[1].ReflectedType.Name + "." + methods[1].Name + "] ";
                    }
                    message = firstnameMessage + secondnameMessage + message;
                }
                // With no methods the message is written as is, without a prefix or module filter.
                Debug.WriteLine(message);
            }
          
        }
        /// <summary>
        /// Not conditional, so it is compiled in every configuration; it writes the same line to
        /// both Debug and Trace, ignoring level and module filters, and the Trace copy depends on
        /// the TRACE symbol rather than DEBUG.
        /// </summary>
        public static void WriteTrace(string message)
        {
            Debug.WriteLine(DateTime.Now.ToLongTimeString() + " [" + ThreadName + "] " + message);
            Trace.WriteLine(DateTime.Now.ToLongTimeString() + " [" + ThreadName + "] " + message);
        }
    }
}
