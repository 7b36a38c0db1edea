using System;
using System.Collections.Generic;
using Microsoft.Windows.EventTracing.Events;

namespace ExtractETLData
{
    /// <summary>
    /// Holds one provider's event filter and collects the XML of its matching events.
    /// </summary>
    class GenericProviderConfig
    {
        public const int MIN_EVENT_ID = 0;
        public const int MAX_EVENT_ID = int.MaxValue;
        public const string ALL_EVENTS = "*";

        public Guid Guid { get; init; }
        public string FileName { get; init; }
        private readonly List<int> _eventIds = new();
        private readonly List<string> _eventData = new();
        private readonly bool _allEvents;

        public GenericProviderConfig(string provider, string fileName, string events = null)
        {
            FileName = fileName;
            // Accepts either a name from KnownProviders or a GUID string; anything else stops
            // configuration with an exception.
            Guid = KnownProviders.GetGuid(provider) ?? throw new Exception($"Invalid provider ID specified: {provider}");

            // Determine if this provider is tracing all events or only a set of event IDs
            _allEvents = events == ALL_EVENTS || events == null;
            if (!_allEvents && events != null)
            {
                string[] ids = events.Split(',');
                foreach (string index in ids)
                {
                    // int.Parse throws on blank or non-numeric entries, so "1,,2" or "1, x" fails
                    // here; a space around a number is accepted.
                    int value = int.Parse(index);
                    // With MAX_EVENT_ID equal to int.MaxValue, only negative values are rejected.
                    if (value < MIN_EVENT_ID || value > MAX_EVENT_ID)
                    {
                        throw new ArgumentException($"Invalid Event Id: {value}. Value must be between {MIN_EVENT_ID} - {MAX_EVENT_ID}.");
                    }
                    _eventIds.Add(value);
                }
            }
        }

        // Returns true if we are tracing all events for this provider, or the event matches one we are interested in.
        public bool IsRequestedEvent(int id)
        {
            return _allEvents || _eventIds.Contains(id);
        }

        // Store an event
        public void SaveEvent(string data)
        {
            if (data != null)
            {
                _eventData.Add(data);
            }
        }

        /// <summary>
        /// Returns the live list, so anything the caller changes alters this provider's stored
        /// events.
        /// </summary>
        public List<string> GetData()
        {
            return _eventData;
        }
    }
}
