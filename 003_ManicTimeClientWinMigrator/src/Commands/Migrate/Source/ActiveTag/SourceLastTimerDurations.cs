/*
 * Holds the timer durations last used, as a list of SourceLastDurationKeyValuePair entries.
 */
using System.Collections.Generic;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.ActiveTag
{
    public class SourceLastTimerDurations
    {
        public List<SourceLastDurationKeyValuePair> LastTimerDurationList { get; set; }
    }
}
