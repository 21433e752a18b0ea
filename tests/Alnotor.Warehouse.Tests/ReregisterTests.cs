/*
 * Runs the built reregister.exe as a separate process against temporary driver folders and checks
 * its exit code, console output, update log and registry entries. Each test connector is a tiny
 * assembly compiled at run time with a known GUID, so the test can find its CLSID key and delete
 * it afterwards. Off Windows the program runs under mono, and the registry is the file-backed one
 * written by the RegistrationServices stub.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using Microsoft.CSharp;
using Microsoft.Win32;
using Xunit;

namespace Alnotor.Warehouse.Tests
{
    public class ReregisterTests
    {
        /// <summary>
        /// Maps the test output folder onto the program's output folder by swapping
        /// tests/Alnotor.Warehouse.Tests for src/NetRegFolder in the path.
        /// </summary>
        private static readonly string ExeDir = AppDomain.CurrentDomain.BaseDirectory.Replace(
            Path.Combine("tests", "Alnotor.Warehouse.Tests"), Path.Combine("src", "NetRegFolder"));

        /// <summary>
        /// Запуск reregister.exe отдельным процессом; возвращает код выхода, вывод и записанный лог
        /// </summary>
        private static int Run(string arguments, out string output, out string log)
        {
            // Old update logs are deleted first so the returned log holds only this run's entries.
            foreach (string file in Directory.GetFiles(ExeDir, "update_*.log"))
                File.Delete(file);
            string exe = Path.Combine(ExeDir, "reregister.exe");
            bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
            // Off Windows, mono is started with the quoted exe path placed before the arguments.
            var info = new ProcessStartInfo(windows ? exe : "mono", (windows ? "" : "\"" + exe + "\" ") + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            using (var process = Process.Start(info))
            {
                // Output is read to the end before waiting, so a full pipe cannot block the child
                // while the test waits for it.
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                log = "";
                foreach (string file in Directory.GetFiles(ExeDir, "update_*.log"))
                    log += File.ReadAllText(file);
                return process.ExitCode;
            }
        }

        private static void CompileConnector(string path, Guid guid)
        {
            // The public class with its implicit parameterless constructor passes the stub's
            // registrable-type filter.
            var results = new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters { OutputAssembly = path },
                "[System.Runtime.InteropServices.Guid(\"" + guid + "\")] public class Connector { }");
            Assert.Empty(results.Errors);
        }

        [Fact]
        public void WithoutArgumentPrintsUsage()
        {
            string output, log;
            // Only the low byte of the exit code is compared, so the check holds whether the
            // platform reports the full code or just its low 8 bits.
            Assert.Equal(255, Run("", out output, out log) & 0xFF);
            Assert.Contains("reregister.exe <Путь к папке с драйвером>", output);
        }

        [Fact]
        public void ReregistersBothConnectors()
        {
            string driver = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            string panel = Path.Combine(driver, "Control Panel");
            Directory.CreateDirectory(panel);
            string[] names = { "Alnotor.MobileSMARTS.ComConnector", "Alnotor.Warehouse.TerminalConnector" };
            var guids = new[] { Guid.NewGuid(), Guid.NewGuid() };
            try
            {
                for (int i = 0; i < names.Length; i++)
                    CompileConnector(Path.Combine(panel, names[i] + ".dll"), guids[i]);

                string output, log;
                Assert.Equal(0, Run("\"" + driver + "\"", out output, out log));

                for (int i = 0; i < names.Length; i++)
                {
                    Assert.Contains("\tUnregister " + names[i] + ",", log);
                    Assert.Contains("\tRegister " + names[i] + ",", log);
                    // Same key format as the registration stub: CLSID\ plus the braced upper-case
                    // GUID.
                    string key = @"CLSID\" + guids[i].ToString("B").ToUpper();
                    using (var server = Registry.ClassesRoot.OpenSubKey(key + @"\InprocServer32"))
                        Assert.Equal(new Uri(Path.Combine(panel, names[i] + ".dll")), new Uri((string)server.GetValue("CodeBase")));
                    // Removes the registration so the test leaves no CLSID keys behind.
                    Registry.ClassesRoot.DeleteSubKeyTree(key);
                }
            }
            finally
            {
                Directory.Delete(driver, true);
            }
        }

        [Fact]
        public void MissingConnectorIsLogged()
        {
            string driver = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(driver);
            try
            {
                string output, log;
                // With no Control Panel folder the run must fail and log a FileNotFoundException
                // naming the first connector's expected path.
                Assert.Equal(255, Run("\"" + driver + "\"", out output, out log) & 0xFF);
                Assert.Contains("System.IO.FileNotFoundException", log);
                Assert.Contains(Path.Combine(driver, "Control Panel", "Alnotor.MobileSMARTS.ComConnector.dll"), log);
            }
            finally
            {
                Directory.Delete(driver, true);
            }
        }
    }
}
