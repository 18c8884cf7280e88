// Stand-in for the host program: loads the plug-ins beside it, creates each [Plugin] class with the
// host services its constructor asks for, and asks the registered document retrievers about one
// application window described on the command line, with the host's settings as key=value
// (DataFolder=… sets the data folder).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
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
            var services = new Dictionary<Type, object>
            {
                [typeof(IServiceRegistry)] = registry,
                [typeof(GlobalAppSettings)] = new GlobalAppSettings(settings.GetValueOrDefault("DataFolder") ?? Environment.CurrentDirectory, settings),
                [typeof(PluginContext)] = new PluginContext()
            };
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

        public static void CreatePlugins(Assembly assembly, IDictionary<Type, object> services)
        {
            foreach (var type in assembly.GetTypes().Where(t => t.IsDefined(typeof(PluginAttribute), false)))
            {
                var constructor = type.GetConstructors().Single();
                constructor.Invoke(constructor.GetParameters().Select(p => services[p.ParameterType]).ToArray());
            }
        }
    }
}
