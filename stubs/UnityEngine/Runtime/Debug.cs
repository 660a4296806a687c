// Stand-in for Unity's Debug, written from the game's callers. Each message is one line in the log (standard
// output, or the -logFile path) and is raised at once through Application.logMessageReceived; messages from
// other threads are raised on the main thread in the next frame.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;

namespace UnityEngine
{
    public static class Debug
    {
        /// <summary>
        /// Always false here, as for a release player; in Unity it is true in the Editor and in a
        /// development build.
        /// </summary>
        public static bool isDebugBuild => false;

        public static void Log(object message) { Write(LogType.Log, ToText(message), Trace("Log")); }
        public static void LogWarning(object message) { Write(LogType.Warning, ToText(message), Trace("LogWarning")); }
        public static void LogError(object message) { Write(LogType.Error, ToText(message), Trace("LogError")); }

        public static void LogException(Exception exception)
        {
            if (exception == null) return;
            Write(LogType.Exception, Condition(exception), ExceptionTrace(exception));
        }

        // ---- the stand-in's log ------------------------------------------------------------------------------

        static readonly object gate = new object();
        static TextWriter output;
        static int mainThreadId = -1;
        static bool raising;
        static readonly ConcurrentQueue<(string, string, LogType)> fromOtherThreads = new ConcurrentQueue<(string, string, LogType)>();

        internal static string LogFilePath { get; private set; }

        // Called once by the loop at start: where the log goes, and which thread raises logMessageReceived.
        internal static void Open(string logFile)
        {
            mainThreadId = Thread.CurrentThread.ManagedThreadId;
            if (!string.IsNullOrEmpty(logFile) && logFile != "-")
            {
                try
                {
                    string dir = Path.GetDirectoryName(Path.GetFullPath(logFile));
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    var w = new StreamWriter(new FileStream(logFile, FileMode.Create, FileAccess.Write, FileShare.ReadWrite), new UTF8Encoding(false));
                    w.AutoFlush = true;
                    lock (gate) output = w;
                    LogFilePath = Path.GetFullPath(logFile);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("Could not open log file " + logFile + ": " + e.Message);
                }
            }
        }

        internal static void Close()
        {
            lock (gate)
            {
                output?.Flush();
                if (output != null && output != Console.Out) output.Dispose();
                output = null;
            }
            Console.Out.Flush();
        }

        // The loop calls this once a frame on the main thread.
        internal static void RaiseQueued()
        {
            while (fromOtherThreads.TryDequeue(out var m)) Raise(m.Item1, m.Item2, m.Item3);
        }

        static void Write(LogType type, string condition, string stackTrace)
        {
            WriteLine(type, condition, type == LogType.Exception ? stackTrace : null);
            if (mainThreadId >= 0 && Thread.CurrentThread.ManagedThreadId != mainThreadId)
                fromOtherThreads.Enqueue((condition, stackTrace, type));
            else
                Raise(condition, stackTrace, type);
        }

        static void Raise(string condition, string stackTrace, LogType type)
        {
            if (raising) return; // a handler that logs does not re-enter the handlers
            raising = true;
            try { Application.RaiseLog(condition, stackTrace, type); }
            catch (Exception e) { WriteLine(LogType.Exception, Condition(e), ExceptionTrace(e)); }
            finally { raising = false; }
        }

        // Unity's player log: the message as it is, and for exceptions the trace lines under it.
        static void WriteLine(LogType type, string condition, string trace)
        {
            lock (gate)
            {
                var w = output ?? Console.Out;
                w.WriteLine(condition);
                if (!string.IsNullOrEmpty(trace))
                    foreach (var line in trace.Split('\n'))
                        if (line.Length > 0) w.WriteLine("  " + line);
                if (output == null) w.Flush();
            }
        }

        static string ToText(object message)
        {
            if (message == null) return "Null";
            return message.ToString();
        }

        // "Type: message", as Unity's condition for an exception.
        internal static string Condition(Exception e)
        {
            return e.GetType().Name + ": " + e.Message;
        }

        // Unity-style trace: one frame a line, "Namespace.Type:Method (ArgType,ArgType)", no leading "at ".
        internal static string ExceptionTrace(Exception e)
        {
            var sb = new StringBuilder();
            AppendFrames(sb, new StackTrace(e, false));
            for (var inner = e.InnerException; inner != null; inner = inner.InnerException)
            {
                sb.Append("Inner exception: ").Append(Condition(inner)).Append('\n');
                AppendFrames(sb, new StackTrace(inner, false));
            }
            return sb.ToString();
        }

        // The caller's trace under the Debug frame; frame 0 is this method, 1 the Debug method.
        static string Trace(string method)
        {
            var sb = new StringBuilder();
            sb.Append("UnityEngine.Debug:").Append(method).Append(" (object)\n");
            AppendFrames(sb, new StackTrace(2, false));
            return sb.ToString();
        }

        // The frames below the game's code (the loop that called it, and the reflection call in between) are left
        // out, as in Unity's traces.
        static void AppendFrames(StringBuilder sb, StackTrace trace)
        {
            var frames = trace.GetFrames();
            if (frames == null) return;
            int end = frames.Length;
            for (int i = 0; i < frames.Length; i++)
            {
                if (IsLoopFrame(frames[i].GetMethod())) { end = i; break; }
            }
            while (end > 0 && IsInvokeFrame(frames[end - 1].GetMethod())) end--;
            for (int i = 0; i < end; i++)
            {
                MethodBase m = frames[i].GetMethod();
                if (m == null) continue;
                sb.Append(FrameText(m)).Append('\n');
            }
        }

        static bool IsLoopFrame(MethodBase m)
        {
            for (var t = m?.DeclaringType; t != null; t = t.DeclaringType)
                if (t == typeof(PlayerLoop) || t == typeof(Messages)) return true;
            return false;
        }

        static bool IsInvokeFrame(MethodBase m)
        {
            if (m == null) return true;
            var t = m.DeclaringType;
            if (t == null) return m.Name.StartsWith("InvokeStub_", StringComparison.Ordinal);
            return t.Namespace == "System.Reflection";
        }

        internal static string FrameText(MethodBase m)
        {
            var sb = new StringBuilder();
            Type t = m.DeclaringType;
            if (t != null) sb.Append(TypeText(t)).Append(':');
            sb.Append(m.Name).Append(" (");
            var ps = m.GetParameters();
            for (int i = 0; i < ps.Length; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(ParamText(ps[i].ParameterType));
            }
            sb.Append(')');
            return sb.ToString();
        }

        static string TypeText(Type t)
        {
            if (t.IsNested) return TypeText(t.DeclaringType) + "/" + t.Name;
            return string.IsNullOrEmpty(t.Namespace) ? t.Name : t.Namespace + "." + t.Name;
        }

        static string ParamText(Type t)
        {
            if (t.IsByRef) return ParamText(t.GetElementType()) + "&";
            if (t.IsArray) return ParamText(t.GetElementType()) + "[]";
            if (t == typeof(int)) return "int";
            if (t == typeof(float)) return "single";
            if (t == typeof(bool)) return "bool";
            if (t == typeof(string)) return "string";
            if (t == typeof(object)) return "object";
            if (t == typeof(double)) return "double";
            if (t == typeof(long)) return "long";
            return t.IsGenericType || t.IsNested ? TypeText(t) : (string.IsNullOrEmpty(t.Namespace) ? t.Name : t.Namespace + "." + t.Name);
        }
    }
}
