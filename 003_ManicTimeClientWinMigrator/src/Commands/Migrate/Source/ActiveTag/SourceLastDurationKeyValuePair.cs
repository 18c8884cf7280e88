/*
 * One string key paired with a TimeSpan value, both plain settable properties.
 */
using System;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.ActiveTag
{
    public class SourceLastDurationKeyValuePair
    {
        public string Key { get; set; }
        public TimeSpan Value { get; set; }
    }
}
