using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;

namespace ALVOTOR.Tests
{
    /// <summary>
    /// Test-only type-load shim for Linux, where the WPF assemblies are absent. ModbusParam's
    /// ReadParams/WriteParams/ReadHistory/ReadBms/ReadFpga take a ProgressIndikator (a Window), and
    /// the runtime must load that type, with its base class and its XAML interface, before such a
    /// method can run even when null is passed. When PresentationFramework or System.Xaml cannot be
    /// found, this supplies an empty System.Windows.Window and System.Windows.Markup.IComponentConnector
    /// so the type loads. Nothing of WPF works with it (no member exists): code that really uses a
    /// window still fails. On Windows the real assemblies load and this handler is never asked.
    /// </summary>
    static class WpfTypeShim
    {
        [ModuleInitializer]
        internal static void Init()
        {
            AssemblyLoadContext.Default.Resolving += (ctx, name) =>
            {
                if (name.Name == "PresentationFramework") return Build(name.Name, b =>
                {
                    var t = b.DefineType("System.Windows.Window", TypeAttributes.Public | TypeAttributes.Class);
                    t.DefineDefaultConstructor(MethodAttributes.Public);
                    t.CreateType();
                });
                if (name.Name == "System.Xaml") return Build(name.Name, b =>
                {
                    var t = b.DefineType("System.Windows.Markup.IComponentConnector", TypeAttributes.Public | TypeAttributes.Interface | TypeAttributes.Abstract);
                    t.DefineMethod("Connect", MethodAttributes.Public | MethodAttributes.Abstract | MethodAttributes.Virtual | MethodAttributes.NewSlot | MethodAttributes.HideBySig, typeof(void), new[] { typeof(int), typeof(object) });
                    t.DefineMethod("InitializeComponent", MethodAttributes.Public | MethodAttributes.Abstract | MethodAttributes.Virtual | MethodAttributes.NewSlot | MethodAttributes.HideBySig, typeof(void), Type.EmptyTypes);
                    t.CreateType();
                });
                return null;
            };
        }

        static Assembly Build(string name, Action<ModuleBuilder> fill)
        {
            var ab = new PersistedAssemblyBuilder(new AssemblyName(name) { Version = new Version(10, 0, 0, 0) }, typeof(object).Assembly);
            fill(ab.DefineDynamicModule(name));
            var ms = new MemoryStream();
            ab.Save(ms);
            ms.Position = 0;
            return AssemblyLoadContext.Default.LoadFromStream(ms);
        }
    }
}
