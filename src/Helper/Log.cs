/*
 * Writes timestamped lines to MtgaMod.log under the BepInEx log folder, each tagged with a level
 * and with the calling class and method found by walking the stack. Initialize sets the file path
 * and empties the file; until the path is set, lines go to the console instead. Appends go through
 * one lock shared by all callers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace MtgaMod.Helper
{
    internal static class Log
    {
        /// <summary>
        /// Serializes appends from any thread so two lines are never written to the file at once.
        /// </summary>
        static object fileLock = new object();
        static string logFilePath;

        // 调用者位数
        private const int CallerInfoLength = 30;

        public static void Initialize()
        {
            try
            {
                logFilePath = Path.Combine(DirectoryHelper.LogDirectory, "MtgaMod.log");
                Directory.CreateDirectory(Path.GetDirectoryName(logFilePath));
                // Failures are swallowed; if the path was already assigned, later writes still try
                // the file and report each failed append on the console.
                File.WriteAllText(logFilePath, string.Empty);
            }
            catch (Exception)
            {

            }
        }

        public static void Debug(object obj)
        {
            WriteToFile("DEBUG", GetCallerInfo(), obj.ToString());
        }

        public static void Error(Exception ex)
        {
            WriteToFile("ERROR", GetCallerInfo(), ex.ToString());
        }

        public static void PrintStack()
        {
            var stackTrace = new StackTrace(true);

            WriteToFile("INFO", GetCallerInfo(), "StackTrace:");
            // Skip(1) drops PrintStack's own frame; the tag on every line stays PrintStack's
            // caller, since each GetCallerInfo call here is made from PrintStack.
            foreach (var stackFrame in stackTrace.GetFrames().Skip(1))
            {
                WriteToFile("INFO", GetCallerInfo(), $"  at {stackFrame.GetMethod().DeclaringType.FullName}.{stackFrame.GetMethod().Name}");
            }
        }

        private static void WriteToFile(string level, string callerInfo, string message)
        {
            // The -5 alignment pads the level, e.g. INFO gains a trailing space, so columns line
            // up with DEBUG and ERROR.
            var logMessage = $"{DateTime.Now:yy-MM-dd HH:mm:ss} [{level,-5}][{callerInfo}]: {message}";
            if (string.IsNullOrEmpty(logFilePath))
            {
                Console.WriteLine(logMessage);
                return;
            }
            lock (fileLock)
            {
                try
                {
                    File.AppendAllText(logFilePath, logMessage + Environment.NewLine);
                }
                catch (Exception e)
                {
                    Console.WriteLine("写入日志文件失败：" + e.Message);
                }
            }
        }

        private static string GetCallerInfo()
        {
            // 创建StackTrace对象并获取堆栈帧数组
            var stackTrace = new StackTrace(true); // 参数为true表示包含源代码信息

            var stackFrames = stackTrace.GetFrames();

            // 确保至少有三个堆栈帧
            if (stackFrames != null && stackFrames.Length >= 3)
            {
                // 获取调用者的方法信息（最顶层的是当前方法，调用者在第三个帧）
                var callingFrame = stackFrames[2];
                // Frame 0 is GetCallerInfo and frame 1 the Log method that called it, so frame 2
                // is the code that called Debug, Error or PrintStack.
                var callingMethod = callingFrame.GetMethod();

                // 调用者的类名和方法名
                var callingClassName = callingMethod.DeclaringType.Name;
                var callingMethodName = callingMethod.Name;
                var callerInfo = $"{callingClassName}.{callingMethodName}";
                if (callerInfo.Length > CallerInfoLength)
                {
                    // Example: a 35-character name keeps its first 27 characters plus three dots,
                    // 30 in total; shorter names are padded on the right to 30.
                    return callerInfo.Substring(0, CallerInfoLength - 3) + "...";
                }
                return callerInfo.PadRight(CallerInfoLength);
            }
            return "Unknown".PadRight(CallerInfoLength);
        }
    }
}
