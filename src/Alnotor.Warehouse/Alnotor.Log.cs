/*
 * Keeps a static logger that adds timestamped lines to two daily log files, one under the
 * application base directory and one under the common application data folder in Alnotor\Logs;
 * each file rolls over to a new part at 5,000,000 bytes. Initialize must run first; until then
 * Write returns without writing. The exception overloads build a multi-line report with a type
 * header, the exception's main fields, the stack trace, the other public properties and each inner
 * exception at a deeper indent, then pass the whole text to the plain Write. A separate message
 * dump, enabled through MessagesPath and WriteMessages, writes lines with thread info and an
 * optional call chain under its own lock. Write failures are ignored.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections;
using System.Threading;
using System.Diagnostics;
using System.Collections.Generic;


namespace Alnotor
{
    public class Log
    {
        /// <summary>
        /// Full path picked by Initialize, with date and part index included; Write never picks it
        /// again, so both stay those of the last Initialize call.
        /// </summary>
        private static string filePath;
        /// <summary>
        /// Serializes Initialize and the file appends in Write, so threads of this process never
        /// open the log files at the same time.
        /// </summary>
        private static object lockObj = new object();
        /// <summary>
        /// Write reads this flag outside the lock, so calls made before Initialize are dropped
        /// rather than buffered.
        /// </summary>
        private static bool isInitialized = false;
        /// <summary>
        /// An empty value makes Write skip the second copy. Initialize overwrites whatever the
        /// setter stored.
        /// </summary>
        private static string secondfilePath = "";

        /// <summary>
        /// Перечисление типов записи в лог файле
        /// </summary>
        public enum LogType
        {
            /// <summary>
            /// Ошибка 
            /// </summary>
            Error,

            /// <summary>
            /// Предупреждение
            /// </summary>
            Warning,

            /// <summary>
            /// Информационное сообщение
            /// </summary>
            Information,

            /// <summary>
            /// Ошибка 
            /// </summary>
            Err = Error,

            /// <summary>
            /// Предупреждение
            /// </summary>
            Warn = Warning,

            /// <summary>
            /// Информационное сообщение
            /// </summary>
            Info = Information,
        }

        public static bool IsInitialized { get { return isInitialized; } }
        public static string FilePath { get { return filePath; } }
        public static string SecondFilePath
        {
            get { return secondfilePath; }
            set { secondfilePath = value; }
        }

        /// <summary>
        /// Builds "&lt;dir&gt;\&lt;name&gt;_dd_MM_yyyy_N.log" and returns the first N, counting
        /// from 1, whose file is missing or smaller than 5,000,000 bytes. For example, if part _1
        /// holds 6 MB and _2 holds 1 MB, it returns the _2 path. If _1 is missing, it returns _1
        /// even when later parts exist.
        /// </summary>
        private static string GetLogFileName(string strBaseDir, string strFileName)
        {
            string strNewDate = DateTime.Now.ToString("dd_MM_yyyy");
            string strLogFileNameNoExt = Path.Combine(strBaseDir, strFileName + "_" + strNewDate);

            string strCurFileName;
            int nFileIndex = 1;
            while (true)
            {
                strCurFileName = strLogFileNameNoExt + "_" + nFileIndex + ".log";
                var curFile = new FileInfo(strCurFileName);
                if (curFile.Exists && curFile.Length >= 5000000) // ~ 5Mb
                    nFileIndex++;
                else
                    break;
            }

            return strCurFileName;
        }

        /// <summary>
        /// The parameter is a base file name, not a path, and it hides the static field, hence the
        /// Log. prefix below. Neither directory is created here, so a write to a missing one fails
        /// inside Write and is ignored.
        /// </summary>
        public static void Initialize(string filePath)
        {
            lock (lockObj)
            {
                string strCurrentDir = AppDomain.CurrentDomain.BaseDirectory;
                string strSecondDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                strSecondDir = Path.Combine(strSecondDir, "Alnotor", "Logs");

                Log.filePath = GetLogFileName(strCurrentDir, filePath);
                Log.secondfilePath = GetLogFileName(strSecondDir, filePath);

                isInitialized = true;
            }
        }

        /// <summary>
        /// Logs messages with thread ids
        /// </summary>
        public static void LockTimeout(string strText, Exception ex)
        {
            // The report and the thread id line go through two separate lock acquisitions, so
            // lines from other threads may fall between them.
            Write(strText, ex, LogType.Error);
            Thread thCurThread = Thread.CurrentThread;
            Write("Current thread ID: " + thCurThread.ManagedThreadId);
        }

        /// <summary>
        /// Запись в лог-файл
        /// </summary>
        /// <param name="text">Сообщение</param>
        public static void Write(string text)
        {
            if (!isInitialized) return;
            // The timestamp is taken before waiting for the lock, so lines in the file may be
            // slightly out of timestamp order. The final layout is "domain; thread; time text".
            string sNewText = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + " " + text;
            string threadInfo = null;
            try
            {
                AppDomain domain = AppDomain.CurrentDomain;
                Thread thread = Thread.CurrentThread;
                threadInfo =
                    domain.Id.ToString() +
                    "; " +
                    thread.ManagedThreadId.ToString() +
                    "; ";
            }
            catch
            {
            }
            // If reading the domain or thread threw, the line is still written, only without the
            // prefix.
            if (threadInfo != null) sNewText = threadInfo + sNewText;
            lock (lockObj)
            {
                try
                {
                    // Opening in append mode and disposing each time flushes every entry at once
                    // and holds no file open between calls. Open or write errors are swallowed, so
                    // logging never throws to the caller.
                    using (StreamWriter sw = new StreamWriter(filePath, true))
                    {
                        sw.WriteLine(sNewText);
                    }
                }
                catch
                {
                }
                // The second copy is tried whether or not the first write succeeded.
                if (!String.IsNullOrEmpty(secondfilePath))
                {
                    try
                    {
                        using (StreamWriter sw = new StreamWriter(secondfilePath, true))
                        {
                            sw.WriteLine(sNewText);
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Добавление отступов после строки
        /// </summary>
        /// <param name="strName">Строка</param>
        /// <returns></returns>
        private static string AddTabs(string strName)
        {
            // Uppercases the label and pads it with ceil((16 - length) / 8) tabs, so values line
            // up on a common tab stop. "Message:" (8 chars) gets 1 tab and "Type:" (5) gets 2. A
            // label of 16 chars or more gets none, because the count is then zero or negative.
            string strRes = strName.ToUpper();
            int nTabsCnt = 16 - strName.Length;
            int nTabsUpCnt = nTabsCnt / 8;
            if (nTabsCnt % 8 > 0) nTabsUpCnt++;
            for (int i = 0; i < nTabsUpCnt; i++)
                strRes += ("\t");
            return strRes;
        }

        /// <summary>
        /// Возвращает строку с отступами
        /// </summary>
        /// <param name="nIndent">Количество отступов</param>
        /// <returns></returns>
        private static string GetIndent(int nIndent)
        {
            // Returns nIndent tabs; zero or a negative count gives an empty string.
            string strRes = "";
            for (int i = 0; i < nIndent; i++)
            {
                strRes += "\t";
            }
            return strRes;
        }

        /// <summary>
        /// Adds to strMessage one exception's fields, each line prefixed by nIndent tabs, and
        /// returns the longer string. The output ends with a blank line, which separates it from
        /// the next inner exception block.
        /// </summary>
        private static string AddIndentedInfo(string strMessage, Exception ex, int nIndent)
        {
            string strIndent = GetIndent(nIndent);
            #region Основная информация об ошибке

            // These names are skipped in the reflection loop below because they are printed
            // explicitly, or, for InnerException, walked by the caller.
            string[] propExceptions = { "Message", "Type", "Source", "TargetSite", "StackTrace", "InnerException" };
            ArrayList arrExcept = new ArrayList(propExceptions);

            if (!string.IsNullOrEmpty(ex.Message))
                strMessage = strMessage + strIndent + AddTabs("Message:") + ex.Message + "\r\n";

            if (!string.IsNullOrEmpty(ex.GetType().FullName))
                strMessage = strMessage + strIndent + AddTabs("Type:") + ex.GetType().FullName + "\r\n";

            if (!string.IsNullOrEmpty(ex.Source))
                strMessage = strMessage + strIndent + AddTabs("Source:") + ex.Source + "\r\n";

            if (ex.TargetSite != null && !string.IsNullOrEmpty(ex.TargetSite.Name))
                strMessage = strMessage + strIndent + AddTabs("TargetSite:") + ex.TargetSite.Name + "\r\n";

            if (ex.StackTrace != null && ex.StackTrace != "")
            {
                strMessage = strMessage + strIndent + "[STACK TRACE]\r\n";

                string strLine;
                // Splits only on CRLF, trims the leading spaces of each frame, and re-indents it
                // by the block indent plus two tabs. A trace separated only by LF stays one line.
                foreach (string strStackLines in ex.StackTrace.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    strLine = strStackLines.TrimStart();
                    strMessage = strMessage + strIndent + "\t\t" + strLine + "\r\n";
                }

                strMessage = strMessage + strIndent + "[STACK TRACE]\r\n";

            }

            // Every other public property, such as HResult or Data, is printed as its ToString
            // text.
            PropertyInfo[] propInfo = ex.GetType().GetProperties();
            foreach (PropertyInfo info in propInfo)
            {
                if (arrExcept.Contains(info.Name)) continue;

                // read additional properties
                string strValue = Convert.ToString(info.GetValue(ex, null));
                // Convert.ToString turns null into an empty string, so both null and empty values
                // are left out.
                if (!string.IsNullOrEmpty(strValue))
                    strMessage = strMessage + strIndent + AddTabs(info.Name + ":") + strValue + "\r\n";
            }

            strMessage += "\r\n";

            #endregion

            return strMessage;
        }

        /// <summary>
        /// Write an exceptions and messages to log
        /// </summary>
        /// <param name="additionText">Comments</param>
        /// <param name="exp">Exception object. If Exception is null, writes only additionText</param>
        /// <param name="logType">Type of exception(Default:Error)</param>
        public static void Write(string additionText, Exception exp, LogType logType = LogType.Error)
        {
            #region Indent (indentation) information

            // Holds the whole entry as it is built, starting with the type header line.
            string strIdent = "";
            int nIndent = 0;

            // Err, Warn and Info share the values of Error, Warning and Information, so they hit
            // the same cases. The default case covers integers cast to LogType that match no
            // member.
            switch (logType)
            {
                case LogType.Error:
                    strIdent = "ERROR";
                    break;
                case LogType.Warning:
                    strIdent = "WARNING";
                    break;
                case LogType.Information:
                    strIdent = "INFORMATION";
                    break;
                default:
                    strIdent = "ERROR";
                    break;
            }

            strIdent += "\r\n";

            #endregion

            //If without exception - just write text
            if (exp != null)
            {
                //Write addition text
                if (!string.IsNullOrEmpty(additionText))
                {
                    // Addition text gets its own labelled line only when there is an exception;
                    // without one, it follows the header directly.
                    strIdent = strIdent + "ADDITION TEXT:\t" + additionText + "\r\n";
                }

                strIdent = AddIndentedInfo(strIdent, exp, nIndent);

                // Each nested inner exception goes one tab deeper: the outer at 0, its inner at 1
                // under "--INNER EXCEPTION--", and that one's inner at 2.
                var inner = exp.InnerException;
                while (inner != null)
                {

                    nIndent += 1;
                    strIdent = strIdent + GetIndent(nIndent) + "--INNER EXCEPTION--\r\n";
                    strIdent = AddIndentedInfo(strIdent, inner, nIndent);
                    inner = inner.InnerException;
                }

                // The whole report goes in one call, so it is written under one lock, and only its
                // first line carries the timestamp and thread prefix.
                Write(strIdent);
            }
            else      //Write only text
                Write(strIdent + additionText);

        }

        public static void Write(Exception exp)
        {
            Write(string.Empty, exp);
        }

        public static void Write(Exception exp, LogType logType)
        {
            Write(string.Empty, exp, logType);
        }


        /// <summary>
        /// Writes messages (Used as Message Dumper instead of MessageBox)
        /// </summary>
        private static string messagesFileName = String.Empty;
        /// <summary>
        /// Set only through MessagesPath. Both this and messagesFileName must be non-empty for the
        /// dump to run.
        /// </summary>
        private static string messagesDir = String.Empty;
        /// <summary>
        /// The dump writes only when this flag is set and a path has been assigned.
        /// </summary>
        private static bool writeMessages = false;
        /// <summary>
        /// A lock separate from lockObj, so dump writes and main log writes don't wait for each
        /// other.
        /// </summary>
        private static object msgLock = new object();
        public static string MessagesPath
        {
            get 
            {
                // Each read calls GetLogFileName again, so unlike the main log, the dump file
                // follows the current date and moves to the next part at 5,000,000 bytes.
                return (string.IsNullOrEmpty(messagesDir) || string.IsNullOrEmpty(messagesFileName)) ? "" : GetLogFileName(messagesDir, messagesFileName);
            }
            set
            {
                if (value == null)
                {
                    messagesDir = String.Empty;
                    messagesFileName = String.Empty;
                }
                else
                {
                    // The extension is dropped and always becomes ".log". For example,
                    // "C:\Temp\msgs.txt" gives "C:\Temp\msgs_dd_MM_yyyy_1.log". A bare file name
                    // yields an empty directory, so the getter then returns "".
                    messagesFileName = Path.GetFileNameWithoutExtension(value);
                    messagesDir = Path.GetDirectoryName(value);
                }
            }
        }
        public static bool WriteMessages
        {
            get { return writeMessages; }
            set { writeMessages = value; }
        }
        /// <summary>
        /// Builds "Type::Method, Type::Method" from the given stack trace, or from the current one.
        /// Frames named GetStackTrace or ProcessMessage are skipped, so the list starts at the
        /// caller. A method with no reflected type prints as "::Name". On an exception, it returns
        /// whatever was collected before.
        /// </summary>
        private static string GetStackTrace(StackTrace st = null)
        {
            String res = "";
            try
            {
                StackTrace trace;
                if (st == null)
                {
                    trace = new StackTrace();
                }
                else
                {
                    trace = st;
                }
                StackFrame[] frames = trace.GetFrames();
                foreach (var frame in frames)
                {
                    var method = frame.GetMethod();
                    if (method.Name.Equals("GetStackTrace") || method.Name.Equals("ProcessMessage"))
                    {
                        continue;
                    }
                    string traceStr = String.Format("{0}::{1}", method.ReflectedType == null ? String.Empty : method.ReflectedType.Name, method.Name);
                    res += traceStr + ", ";
                }
            }
            catch
            {
            }
            // Removes the trailing ", " left by the last frame.
            res = res.TrimEnd(new char[] { ' ', ',' });
            return res;
        }

        public static void ProcessMessage(string message)
        {
            ProcessMessage(message, false);
        }
        public static void ProcessMessage(string message, bool stackTrace)
        {
            // Reading the property checks file sizes on disk for every message.
            string filePath = MessagesPath;
            if (String.IsNullOrEmpty(filePath) || !writeMessages)
                return;
            string threadInfo = null;
            try
            {
                AppDomain domain = AppDomain.CurrentDomain;
                Thread thread = Thread.CurrentThread;
                threadInfo =
                    domain.Id.ToString() + 
                    "; " + 
                    thread.ManagedThreadId.ToString();
                // A named thread shows as "id(name)".
                if (!String.IsNullOrEmpty(thread.Name))
                    threadInfo += "(" + thread.Name + ")";
                threadInfo += "; ";
                if (threadInfo != null) message = threadInfo + message;
                if (stackTrace)
                    message += "; Stack trace: " + GetStackTrace();
                // Here the timestamp is taken inside the lock, giving lines of the form "time;
                // domain; thread; message". The whole block sits in the try, so any failure drops
                // the message silently.
                lock (msgLock)
                {
                    using (StreamWriter sw = new StreamWriter(filePath, true))
                    {
                        string txt = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff");
                        txt += "; " + message;
                        sw.WriteLine(txt);
                    }
                }
            }
            catch
            {
            } 
        }
    }
}
