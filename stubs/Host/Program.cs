// Stand-in for the host program: loads the plug-ins beside it, creates each [Plugin] class with the
// host services its constructor asks for, and asks the registered document retrievers about one
// application window described on the command line, with the host's settings as key=value
// (DataFolder=… sets the data folder).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Finkit.ManicTime.Plugins.Timelines;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Host
{
    public class ServiceRegistry : IServiceRegistry
    {
        public List<object> Instances { get; } = new List<object>();

        public void RegisterInstance<T>(T instance)
        {
            Instances.Add(instance);
        }
    }

    public class TimelineFactory : ITimelineFactory
    {
        private readonly ServiceRegistry registry;

        public TimelineFactory(ServiceRegistry registry)
        {
            this.registry = registry;
        }

        public Timeline Create(string timelineTypeName, string sourceTypeName)
        {
            var timelineType = registry.Instances.OfType<TimelineType>().Single(t => t.Name == timelineTypeName);
            var timeline = (Timeline)Activator.CreateInstance(timelineType.TimelineClass);
            timeline.SourceTypeName = sourceTypeName;
            return timeline;
        }
    }

    public class TimelineEntityFactory : ITimelineEntityFactory
    {
        public T Create<T>(Timeline timeline) where T : TimelineEntity, new()
        {
            return new T { Timeline = timeline };
        }
    }

    public class PE : IPE
    {
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3 || !int.TryParse(args[2], out var processId))
            {
                Console.Error.WriteLine("usage: Host.exe <executable path> <window title> <process id> [DataFolder=<folder>] [<setting>=<value> ...]");
                return 2;
            }

            var settings = args.Skip(3).Select(a => a.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : "");
            var registry = new ServiceRegistry();
            var services = Services(registry, new GlobalAppSettings(settings.GetValueOrDefault("DataFolder") ?? Environment.CurrentDirectory, settings));
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
                CreatePlugins(Assembly.LoadFrom(file), services);

            var application = Describe(args[0], args[1], processId);
            var answered = false;
            foreach (var retriever in registry.Instances.OfType<IDocumentRetreiver>())
            {
                try
                {
                    var document = retriever.GetDocument(application);
                    if (document == null)
                        continue;
                    Console.WriteLine($"{retriever.GetType().Name}: {document.DocumentName} ({document.DocumentType}) {document.FullPath}");
                    answered = true;
                }
                catch (Exception exception)
                {
                    Console.WriteLine($"{retriever.GetType().Name} failed: {exception.GetType().Name}: {exception.Message}");
                }
            }

            if (!answered)
                Console.WriteLine("No document.");
            return 0;
        }

        public static ApplicationInfo Describe(string executable, string windowTitle, int processId)
        {
            return new ApplicationInfo
            {
                ExecutableName = executable,
                ProcessName = Path.GetFileNameWithoutExtension(executable.Replace('\\', '/')),
                WindowTitle = windowTitle,
                ProcessId = processId
            };
        }

        public static Dictionary<Type, object> Services(ServiceRegistry registry, GlobalAppSettings settings)
        {
            return new Dictionary<Type, object>
            {
                [typeof(IServiceRegistry)] = registry,
                [typeof(GlobalAppSettings)] = settings,
                [typeof(PluginContext)] = new PluginContext(),
                [typeof(ITimelineFactory)] = new TimelineFactory(registry),
                [typeof(ITimelineEntityFactory)] = new TimelineEntityFactory(),
                [typeof(IPE)] = new PE()
            };
        }

        public static void CreatePlugins(Assembly assembly, IDictionary<Type, object> services)
        {
            foreach (var type in LoadableTypes(assembly).Where(t => t.IsDefined(typeof(PluginAttribute), false)))
                Create(type, services);
        }

        // Creates a plug-in's class, as the host does, with the services its constructor asks for; a
        // plug-in's own service class is made once, the first time one asks for it.
        public static object Create(Type type, IDictionary<Type, object> services)
        {
            var constructor = type.GetConstructors().Single();
            return constructor.Invoke(constructor.GetParameters().Select(p => services.TryGetValue(p.ParameterType, out var service) ? service : services[p.ParameterType] = Create(p.ParameterType, services)).ToArray());
        }

        // The types of an assembly that load here: those built on WPF do not under Mono.
        public static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException exception)
            {
                return exception.Types.Where(t => t != null);
            }
        }
    }
}
