/*
 * A custom entry point that lets the app load dependency assemblies stored as embedded resources,
 * then starts the WPF App. Main registers the resolve handler before anything touches those
 * assemblies, then hands off to Run. Exceptions that escape the application loop are printed to
 * the console.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;

namespace ValdaRo
{
    class Program
    {
        static Assembly ResolveEmbeddedAssembly(object sender, ResolveEventArgs args)
        {
            var dllName = $"lib.{new AssemblyName(args.Name).Name}.dll";

            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(dllName))
            {
                if (stream == null)
                    return null;

                // Assembly.Load takes a byte array, so the resource stream is first copied into
                // memory.
                using (var ms = new MemoryStream())
                {
                    stream.CopyTo(ms);
                    return Assembly.Load(ms.ToArray());
                }
            }
        }

        [STAThread]
        public static void Main(string[] args)
        {
            AppDomain.CurrentDomain.AssemblyResolve += ResolveEmbeddedAssembly;
            Run(); // use a separate method that doesn't have any references to the dll from main!
        }

        [MethodImpl(MethodImplOptions.NoInlining)] // ensure that Run() isn't inlined
        private static void Run()
        {
            // InitializeComponent loads the application's XAML setup before Run starts the message
            // loop.
            var a = new App();
            a.InitializeComponent();
            try {
                a.Run();
            }
            catch (Exception ex) {
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
            }
        }
    }
}
