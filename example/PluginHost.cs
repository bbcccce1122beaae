/*
 * Loads each plug-in assembly once and passes over its types twice. The first pass constructs
 * IServiceConfigurator types with only their PluginContext, since no container exists yet, so a
 * configurator must take no other constructor parameters. The second pass runs after the host's
 * own registrations and BuildServiceProvider, and constructs [Plugin] types, whose parameters are
 * then resolved from the container.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace Example
{
    /// <summary>
    /// Does the host program's part: loads the plug-in assemblies beside this program, runs their
    /// service configurators, adds the host's own services, builds the container and constructs
    /// each [Plugin] class.
    /// </summary>
    public class PluginHost
    {
        public IServiceProvider Services { get; }
        public PluginRegistry Registry { get; } = new PluginRegistry();
        public GlobalAppSettings Settings { get; } = new GlobalAppSettings();

        public PluginHost(string contentRoot = null)
        {
            // By default each plug-in's context folder is named after its assembly, inside a
            // content folder beside the program.
            contentRoot ??= Path.Combine(AppContext.BaseDirectory, "content");
            // ToList loads the assemblies and reads their types once, so both passes see the same
            // lists.
            var plugins = LoadPluginAssemblies()
                .Select(assembly => (Types: LoadableTypes(assembly), Context: new PluginContext(assembly.GetName().Name, Path.Combine(contentRoot, assembly.GetName().Name))))
                .ToList();

            var services = new ServiceCollection();
            foreach (var (types, context) in plugins)
            {
                foreach (var type in types.Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t) && !t.IsAbstract))
                    ((IServiceConfigurator)Construct(type, context, null)).ConfigureServices(services);
            }
            // Added after the plug-ins' registrations, so a single-service lookup of these types
            // gets the host's; one PluginRegistry serves all four interfaces.
            services.AddSingleton<ITimelineTypeRegistry>(Registry);
            services.AddSingleton<ISourceTypeRegistry>(Registry);
            services.AddSingleton<ITimelineFactory>(Registry);
            services.AddSingleton<ITimelineEntityFactory>(Registry);
            services.AddSingleton(Settings);
            services.AddSingleton<ITranslator, Translator>();
            services.AddSingleton<IPE>();
            services.AddSingleton<TimelinesMessageClient>();
            Services = services.BuildServiceProvider();

            foreach (var (types, context) in plugins)
            {
                foreach (var type in types.Where(t => t.GetCustomAttribute<PluginAttribute>() != null))
                    Construct(type, context, Services);
            }
        }

        /// <summary>A PluginContext parameter gets the plug-in's own; a Func&lt;T&gt; resolves T when called.</summary>
        private static object Construct(Type type, PluginContext context, IServiceProvider services)
        {
            // Picks the public constructor with the most parameters; a type with no public
            // constructor makes First throw.
            var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
            // A PluginContext parameter gets the plug-in's own context, and a Func of T gets a
            // Resolver built by reflection so that T is resolved each time the function is called.
            // Any other parameter type must already be registered.
            var arguments = constructor.GetParameters().Select(parameter =>
                parameter.ParameterType == typeof(PluginContext) ? context
                : parameter.ParameterType.IsGenericType && parameter.ParameterType.GetGenericTypeDefinition() == typeof(Func<>)
                    ? typeof(PluginHost).GetMethod(nameof(Resolver), BindingFlags.NonPublic | BindingFlags.Static)
                        .MakeGenericMethod(parameter.ParameterType.GetGenericArguments()).Invoke(null, new object[] { services })
                    : services.GetRequiredService(parameter.ParameterType));
            return constructor.Invoke(arguments.ToArray());
        }

        /// <summary>
        /// The returned function captures the provider and calls GetRequiredService only when
        /// invoked.
        /// </summary>
        private static Func<T> Resolver<T>(IServiceProvider services) => () => services.GetRequiredService<T>();

        /// <summary>Types that name WPF in their layout do not load here and are passed over.</summary>
        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // Types that failed to load are null in ex.Types; the rest are kept.
                return ex.Types.Where(type => type != null);
            }
        }

        /// <summary>
        /// Plugins.Socket.dll and ClientPlugins.Timelines.GoogleCalendar.dll both match, for
        /// example; ordinal sorting gives a fixed load and configuration order.
        /// </summary>
        private static IEnumerable<Assembly> LoadPluginAssemblies() =>
            Directory.GetFiles(AppContext.BaseDirectory, "*Plugins.*.dll")
                .OrderBy(path => path, StringComparer.Ordinal)
                .Select(path => Assembly.Load(AssemblyName.GetAssemblyName(path)));
    }
}
