using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace Example
{
    /// <summary>
    /// Does the host program's part: loads the plug-in assemblies beside this program, runs their
    /// service configurators and builds the container.
    /// </summary>
    public class PluginHost
    {
        public IServiceProvider Services { get; }

        public PluginHost()
        {
            var services = new ServiceCollection();
            foreach (var assembly in LoadPluginAssemblies())
            {
                foreach (var type in assembly.GetTypes().Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t) && !t.IsAbstract))
                    ((IServiceConfigurator)Activator.CreateInstance(type)).ConfigureServices(services);
            }
            Services = services.BuildServiceProvider();
        }

        private static IEnumerable<Assembly> LoadPluginAssemblies() =>
            Directory.GetFiles(AppContext.BaseDirectory, "*Plugins.*.dll")
                .OrderBy(path => path, StringComparer.Ordinal)
                .Select(path => Assembly.Load(AssemblyName.GetAssemblyName(path)));
    }
}
