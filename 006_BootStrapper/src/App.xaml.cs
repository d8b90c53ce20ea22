/*
 * Loads dependency assemblies from resources embedded in this executable when normal probing
 * fails. OnStartup hooks AppDomain.AssemblyResolve. OnResolveAssembly answers each failed request
 * by reading the matching resource into a byte array and loading it from memory. It shows an error
 * box if the read or the image format fails.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace BootStrapper
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Registered after base startup. The handler fires only for assemblies the runtime
            // could not locate itself.
            AppDomain.CurrentDomain.AssemblyResolve += OnResolveAssembly;
        }

        private static Assembly OnResolveAssembly(object sender, ResolveEventArgs e)
        {
            var executingAssembly = Assembly.GetExecutingAssembly();
            var assemblyName = new AssemblyName(e.Name);
            var dllName = assemblyName.Name + ".dll";

            var resources = executingAssembly.GetManifestResourceNames().Where(s => s.EndsWith(dllName));
            if (resources.Any())
            {
                var resourceName = resources.First();
                using (var stream = executingAssembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null) return null;
                    var block = new byte[stream.Length];

                    try
                    {
                        stream.Read(block, 0, block.Length);
                        return Assembly.Load(block);
                    }
                    catch (IOException)
                    {
                        MessageBox.Show("An error occured while loading assembly content as assembly was not found in the embedded resource", Constants.PRODUCT_NAME, MessageBoxButton.OK, MessageBoxImage.Error);
                        return null;
                    }
                    catch (BadImageFormatException)
                    {
                        MessageBox.Show("Bad image format exception occured while loading assembly content from embedded resources", Constants.PRODUCT_NAME, MessageBoxButton.OK, MessageBoxImage.Error);
                        return null;
                    }
                }
            }
            // Null tells the runtime this handler has no assembly, so the original load failure
            // stands.
            return null;
        }
    }
}
