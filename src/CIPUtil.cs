using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace SharedViews
{
    /// <summary>
    /// Usage waypoints of the add-in. The usage service can't be had, so each waypoint is recorded,
    /// with its state and attributes, through System.Diagnostics.Trace.
    /// </summary>
    internal static class CIPUtil
    {
        public enum CIPWaypointName
        {
            WSVDialogOpened,
            WSVShareUploadFailed
        }

        public enum CIPStateName
        {
            SSVSharedViews
        }

        public enum CIPAttributeName
        {
            AUploadFailureMessage
        }

        public static void CreateWaypoint(CIPWaypointName name, CIPStateName? state = null, Dictionary<string, string> attributes = null)
        {
            var recordedAttributes = attributes == null ? "" : string.Join(", ", attributes.Select(attribute => $"{attribute.Key}={attribute.Value}"));
            Trace.WriteLine($"{name} {state} {recordedAttributes}".TrimEnd(), "CIP waypoint");
        }
    }
}
