/*
 * Takes one folder argument and re-registers two COM assemblies from its "Control Panel"
 * subfolder, first unregistering and then registering each one with its code base. Progress and
 * errors go to the "update" log. The first failure stops the remaining steps, and the exit code is
 * 0 on success and -1 on a wrong argument count or any failure.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Alnotor;
using System.IO;
using System.Diagnostics;


namespace reregister
{
    class Program
    {

        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        static void Main(string[] args)
        {
            ///Переменные для окна коносли
            var window = Process.GetCurrentProcess().MainWindowHandle;
            //Скрыть коносоль
            ShowWindow(window, 0);

            // Initialized before the argument check, but the usage error itself is only printed to
            // the console hidden above.
            Log.Initialize("update");

            if (args.Length != 1)
            {
                Console.WriteLine("reregister.exe <Путь к папке с драйвером>");
                Environment.ExitCode = -1;
                return;
            }
            try
            {
                // A false result from any unregister or register call becomes an exception, so the
                // catch logs it and sets exit code -1.
                var registrationServices = new RegistrationServices();

                var asmname = Path.Combine(args[0], "Control Panel", "Alnotor.MobileSMARTS.ComConnector.dll");
                Assembly asm = Assembly.LoadFrom(asmname);

                Log.Write("\tUnregister " + asm.FullName);
                bool ok = registrationServices.UnregisterAssembly(asm);
                if (!ok)
                    throw new Exception("Ошибка при перерегистрации библиотек");

                Log.Write("\tRegister " + asm.FullName);
                // SetCodeBase records the DLL's file location in the registration, so COM clients
                // can load it from this folder.
                ok = registrationServices.RegisterAssembly(asm, AssemblyRegistrationFlags.SetCodeBase);
                if (!ok)
                    throw new Exception("Ошибка при перерегистрации библиотек");


                {
                    // The second assembly is processed only after the first was fully
                    // re-registered.
                    asmname = Path.Combine(args[0], "Control Panel", "Alnotor.Warehouse.TerminalConnector.dll");
                    asm = Assembly.LoadFrom(asmname);

                    Log.Write("\tUnregister " + asm.FullName);
                    ok = registrationServices.UnregisterAssembly(asm);
                    if (!ok)
                        throw new Exception("Ошибка при перерегистрации библиотек");

                    Log.Write("\tRegister " + asm.FullName);
                    ok = registrationServices.RegisterAssembly(asm, AssemblyRegistrationFlags.SetCodeBase);
                    if (!ok)
                        throw new Exception("Ошибка при перерегистрации библиотек");
                }

                Environment.ExitCode = 0;
            }
            catch (Exception exc)
            {
                Log.Write(exc);
                Environment.ExitCode = -1;
            }

        }
    }
}
