/*
 * Exercises the static Log class: Initialize picks a dated file in the application base directory,
 * Write appends text or exception reports to it, and ProcessMessage dumps messages beside
 * MessagesPath only while WriteMessages is on. Because Log keeps its settings in static state,
 * tests run one at a time and each restores what it changed.
 */
using System;
using System.IO;
using Alnotor;
using Xunit;

// Log статический: тесты не выполняются параллельно
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Alnotor.Warehouse.Tests
{
    public class LogTests
    {
        /// <summary>
        /// Builds the name Log is expected to use: name, the current day_month_year with two-digit
        /// day and month, then a 1-based index, so logtest with index 1 gives
        /// logtest_&lt;dd_MM_yyyy&gt;_1.log.
        /// </summary>
        private static string GetDatedPath(string directory, string name, int index)
        {
            return Path.Combine(directory, name + "_" + DateTime.Now.ToString("dd_MM_yyyy") + "_" + index + ".log");
        }

        [Fact]
        public void WriteAddsTextAndExceptionReportToDatedFile()
        {
            Log.Initialize("logtest");
            // Removes the file left by an earlier run so the assertions see only text from this
            // test; a missing file is not an error.
            File.Delete(Log.FilePath);

            Log.Write("Запуск обновления");
            Log.Write(new InvalidOperationException("Внешняя ошибка", new FileNotFoundException("Нет файла")));

            Assert.Equal(GetDatedPath(AppDomain.CurrentDomain.BaseDirectory, "logtest", 1), Log.FilePath);
            string text = File.ReadAllText(Log.FilePath);
            Assert.Contains("Запуск обновления", text);
            Assert.Contains("ERROR", text);
            Assert.Contains("Внешняя ошибка", text);
            Assert.Contains("System.InvalidOperationException", text);
            Assert.Contains("--INNER EXCEPTION--", text);
            Assert.Contains("Нет файла", text);
            Assert.Contains("System.IO.FileNotFoundException", text);
        }

        [Fact]
        public void InitializeSkipsFullFile()
        {
            string full = GetDatedPath(AppDomain.CurrentDomain.BaseDirectory, "sizetest", 1);
            // A 5,000,000-byte file under index 1 must make Initialize move on to index 2.
            using (var stream = File.Create(full))
                stream.SetLength(5000000);
            try
            {
                Log.Initialize("sizetest");
                Assert.Equal(GetDatedPath(AppDomain.CurrentDomain.BaseDirectory, "sizetest", 2), Log.FilePath);
            }
            finally
            {
                File.Delete(full);
            }
        }

        [Fact]
        public void ProcessMessageWritesOnlyWhenEnabled()
        {
            string directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(directory);
            string dump = GetDatedPath(directory, "messages", 1);
            try
            {
                // The dump goes into MessagesPath's folder under the dated name
                // messages_<dd_MM_yyyy>_1.log, not into MessagesPath itself.
                Log.MessagesPath = Path.Combine(directory, "messages.log");

                Log.WriteMessages = false;
                Log.ProcessMessage("Скрытое сообщение", true);
                Assert.False(File.Exists(dump));

                Log.WriteMessages = true;
                Log.ProcessMessage("Сообщение для дампа", true);
                string text = File.ReadAllText(dump);
                Assert.Contains("Сообщение для дампа", text);
                Assert.Contains("Stack trace: ", text);
                // The stack trace written with the message must reach this test method.
                Assert.Contains(nameof(ProcessMessageWritesOnlyWhenEnabled), text);
            }
            finally
            {
                // Puts the static settings back so later tests see no message dumping.
                Log.WriteMessages = false;
                Log.MessagesPath = null;
                Directory.Delete(directory, true);
            }
        }
    }
}
