/*
 * Pairs a jump list AutomaticDestination with a timestamp; both are fixed at construction and
 * exposed through get-only properties.
 */
using System;
using JumpList;

namespace Plugins.CustomTitle
{
    public class AutomaticDestinationWithTimestamp
    {
        private readonly AutomaticDestination _automaticDestination;
        private readonly DateTime _timestamp;

        public AutomaticDestination AutomaticDestination => _automaticDestination;
        public DateTime Timestamp => _timestamp;

        public AutomaticDestinationWithTimestamp(AutomaticDestination automaticDestination, DateTime timestamp)
        {
            _automaticDestination = automaticDestination;
            _timestamp = timestamp;
        }
    }
}
