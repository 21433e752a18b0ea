// Заглушка регистрации COM из Windows для сборки reregister не под Windows: в Mono
// RegistrationServices.RegisterAssembly и UnregisterAssembly не реализованы.
// Регистрация записывается в реестр Mono (Microsoft.Win32.Registry, хранится в файлах):
// HKEY_CLASSES_ROOT\CLSID\{GUID}\InprocServer32 со значениями Class, Assembly, CodeBase.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;

namespace System.Runtime.InteropServices
{
    public class RegistrationServices
    {
        public virtual bool RegisterAssembly(Assembly assembly, AssemblyRegistrationFlags flags)
        {
            var types = GetRegistrableTypes(assembly);
            foreach (var type in types)
            {
                // Writes only Class, Assembly and CodeBase, while the .NET class also writes the
                // ProgId keys and the mscoree.dll server default.
                using (var key = Registry.ClassesRoot.CreateSubKey(GetClsidKey(type) + @"\InprocServer32"))
                {
                    key.SetValue("Class", type.FullName);
                    key.SetValue("Assembly", assembly.FullName);
                    if ((flags & AssemblyRegistrationFlags.SetCodeBase) != 0)
                        key.SetValue("CodeBase", assembly.CodeBase);
                }
            }
            return types.Count > 0;
        }

        public virtual bool UnregisterAssembly(Assembly assembly)
        {
            var types = GetRegistrableTypes(assembly);
            foreach (var type in types)
                Registry.ClassesRoot.DeleteSubKeyTree(GetClsidKey(type), false);
            return types.Count > 0;
        }

        /// <summary>
        /// Открытые неабстрактные классы с открытым конструктором без параметров, не скрытые от COM
        /// </summary>
        private static List<Type> GetRegistrableTypes(Assembly assembly)
        {
            return assembly.GetExportedTypes().Where(type => type.IsClass && !type.IsAbstract
                && type.GetConstructor(Type.EmptyTypes) != null && IsComVisible(type)).ToList();
        }

        private static bool IsComVisible(Type type)
        {
            var attribute = (ComVisibleAttribute)Attribute.GetCustomAttribute(type, typeof(ComVisibleAttribute), false)
                ?? (ComVisibleAttribute)Attribute.GetCustomAttribute(type.Assembly, typeof(ComVisibleAttribute));
            return attribute == null || attribute.Value;
        }

        private static string GetClsidKey(Type type)
        {
            return @"CLSID\" + type.GUID.ToString("B").ToUpper();
        }
    }
}
