/*
 * Records a user event of type Static or Reference with its time and position, and optionally the
 * roll, pitch and heading of a pose. The three identifying strings are not stored per event: on
 * every read, each property looks up the event's Type in one static table that all instances
 * share.
 */
using System;
using System.Collections.Generic;

namespace GarviTor.Spatial.DataStructures
{
    public class DiagnosticsUserEvent
    {
        public enum UserEventType { Static, Reference }

        public struct UserEventMetadata
        {
            public string DignosticsMessageIdentifyingString { get; }
            public string ControlPointNameIdentifyingCharacters { get; }
            public string ControlPointFileIdentifyingString { get; }

            public UserEventMetadata(string dignosticsMessageIdentifyingString,
                                     string controlPointNameIdentifyingCharacters,
                                     string controlPointFileIdentifyingString)
            {
                DignosticsMessageIdentifyingString = dignosticsMessageIdentifyingString;
                ControlPointNameIdentifyingCharacters = controlPointNameIdentifyingCharacters;
                ControlPointFileIdentifyingString = controlPointFileIdentifyingString;
            }
        }

        public UserEventType Type { get; }
        public double Time { get; }
        public GeoXYZDataPoint Position { get; }

        public double Roll { get; }
        public double Pitch { get; }
        public double Heading { get; }

        /// <summary>
        /// Every UserEventType needs an entry here, or the three string properties throw
        /// KeyNotFoundException. The property is read-only, but the dictionary's contents can still
        /// be changed at runtime, and any change affects all events.
        /// </summary>
        public static Dictionary<UserEventType, UserEventMetadata> UserEventTypeMetadataPairs { get; } = new Dictionary<UserEventType, UserEventMetadata>
            {
                 {UserEventType.Static, new UserEventMetadata("Start static scan", "US", "user-static") },
                 {UserEventType.Reference, new UserEventMetadata("Set reference point", "UR", "user-reference") }
             };

        public string DignosticsMessageIdentifyingString => UserEventTypeMetadataPairs[Type].DignosticsMessageIdentifyingString;
        public string ControlPointNameIdentifyingCharacters => UserEventTypeMetadataPairs[Type].ControlPointNameIdentifyingCharacters;
        public string ControlPointFileIdentifyingString => UserEventTypeMetadataPairs[Type].ControlPointFileIdentifyingString;
        
        /// <summary>
        /// Roll, Pitch and Heading keep their default of 0 when an event is built from a position
        /// alone.
        /// </summary>
        public DiagnosticsUserEvent(UserEventType type, double time, GeoXYZDataPoint position)
        {
            Type = type;
            Time = time;
            Position = position;
        }

        /// <summary>
        /// Chains to the position constructor with pose.XYZ first, then copies the three angles
        /// from the pose.
        /// </summary>
        public DiagnosticsUserEvent(UserEventType type, double time, XYZRPHPoint pose)
            : this(type, time, pose.XYZ)
        {
            Roll = pose.Roll;
            Pitch = pose.Pitch;
            Heading = pose.Heading;
        }
    }
}
