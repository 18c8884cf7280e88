// Stand-in for the host's application settings and the context it hands to plug-ins: settings are
// read from the command line (key=value), and a change is passed to every subscriber.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Finkit.ManicTime.Shared.AppSettings
{
    public interface IGlobalAppSettingsSnapshot
    {
        string DataFolder { get; }

        T Get<T>(string key);
    }

    public class GlobalAppSettings
    {
        private readonly List<Action<IGlobalAppSettingsSnapshot>> handlers = new List<Action<IGlobalAppSettingsSnapshot>>();
        private Snapshot snapshot;

        public GlobalAppSettings(string dataFolder, IDictionary<string, string> values)
        {
            snapshot = new Snapshot(dataFolder, new Dictionary<string, string>(values));
        }

        public IGlobalAppSettingsSnapshot GetSnapshot()
        {
            return snapshot;
        }

        public IDisposable SafeSubscribe(Action<IGlobalAppSettingsSnapshot> handler)
        {
            lock (handlers)
                handlers.Add(handler);
            return new Subscription(() =>
            {
                lock (handlers)
                    handlers.Remove(handler);
            });
        }

        public void Set(string key, string value)
        {
            snapshot = new Snapshot(snapshot.DataFolder, new Dictionary<string, string>(snapshot.Values) { [key] = value });
            Action<IGlobalAppSettingsSnapshot>[] subscribers;
            lock (handlers)
                subscribers = handlers.ToArray();
            foreach (var handler in subscribers)
            {
                try
                {
                    handler(snapshot);
                }
                catch (Exception exception)
                {
                    Logger.Exception(exception);
                }
            }
        }

        private class Snapshot : IGlobalAppSettingsSnapshot
        {
            public Snapshot(string dataFolder, Dictionary<string, string> values)
            {
                DataFolder = dataFolder;
                Values = values;
            }

            public string DataFolder { get; }
            public Dictionary<string, string> Values { get; }

            public T Get<T>(string key)
            {
                if (!Values.TryGetValue(key, out var text))
                    return default(T);
                return (T)Convert.ChangeType(text, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture);
            }
        }

        private class Subscription : IDisposable
        {
            private readonly Action unsubscribe;

            public Subscription(Action unsubscribe)
            {
                this.unsubscribe = unsubscribe;
            }

            public void Dispose()
            {
                unsubscribe();
            }
        }
    }
}

namespace Finkit.ManicTime.Shared.DayStartShift
{
    public static class DayStartShiftExtensions
    {
        // The setting DayStartShift, e.g. 04:00 when a day starts at four in the morning.
        public static TimeSpan GetDayStartShiftAsTimeSpan(this AppSettings.IGlobalAppSettingsSnapshot settings)
        {
            var shift = settings.Get<string>("DayStartShift");
            return shift == null ? TimeSpan.Zero : TimeSpan.Parse(shift, CultureInfo.InvariantCulture);
        }
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    public class PluginContext
    {
        public Action<string> LogDataAccess { get; } = item => Logger.Info("Data access: {0}", item);
        public Action<string> LogReadAccess { get; } = item => Logger.Info("Read access: {0}", item);
    }
}
