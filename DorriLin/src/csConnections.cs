/*
 * Holds shared static state for mechanism connections: counters, lists of concentricities,
 * fixations, coincidences and tangencies, geometry stored by object Guid, and named position
 * snapshots. It also reads the connection numbers that objects carry in their Rhino user strings.
 * Every member is static, so all callers share one copy and see each other's changes.
 */
using DorriLin.Logic.Conduit;
using DorriLin.Objects;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;

namespace DorriLin
{
    class csConnections
    {
        internal static Dictionary<Guid, ConduitData> ConduitDataDictionary = new Dictionary<Guid, ConduitData>();
        internal static int ConcentricitiesNumber = 0;
        internal static int FixationsNumber = 0;
        internal static int CoincidenceNumber = 0;
        internal static int TangencyNumber = 0;
        internal static int MechanismId = 0;
        internal static List<csConcentricity> Concentricities = new List<csConcentricity> { };
        internal static List<csFixation> Fixations = new List<csFixation> { };
        internal static List<csCoincidence> Coincidences = new List<csCoincidence> { };
        internal static List<csTangency> Tangencies = new List<csTangency> { };
        internal static HashSet<Guid> collectedObjectIds = new HashSet<Guid>();
        internal static LinkedList<csConcentricity> visited = new LinkedList<csConcentricity>();

        // === Orijinal objeleri saklayacağımız koleksiyonlar ===
        internal static Dictionary<Guid, Brep> lastBreps = new Dictionary<Guid, Brep>();
        internal static Dictionary<Guid, Curve> lastCurves = new Dictionary<Guid, Curve>();
        internal static Dictionary<Guid, Circle> lastCircles = new Dictionary<Guid, Circle>();
        /// <summary>
        /// Keyed by two strings; each inner entry pairs an object Guid with a Brep and that
        /// object's ObjectAttributes.
        /// </summary>
        internal static Dictionary<string, Dictionary<string, List<(Guid, Brep, ObjectAttributes)>>> savedPositions = new Dictionary<string, Dictionary<string, List<(Guid, Brep, ObjectAttributes)>>>();

        internal static string safeFileName = "Untitled";


        /// <summary>
        /// Collects every integer stored under a user-string key containing "Concentricity", so an
        /// object holding several such keys yields several values. A null object, or one with no
        /// user strings, gives an empty list.
        /// </summary>
        internal static List<int> GetConcentricityValues(RhinoObject obj)
        {
            List<int> values = new List<int>();

            var userStrings = obj?.Attributes?.GetUserStrings();
            if (userStrings == null) return values;

            foreach (var key in userStrings.Keys)
            {
                string keyStr = key.ToString();
                if (!string.IsNullOrEmpty(keyStr) && keyStr.Contains("Concentricity"))
                {
                    string valueStr = userStrings[keyStr]?.ToString();
                    // Empty or non-integer values are skipped without error: a value of "2" adds
                    // 2, while "A" adds nothing.
                    if (!string.IsNullOrEmpty(valueStr) && int.TryParse(valueStr, out int val))
                    {
                        values.Add(val);
                    }
                }
            }

            return values;
        }

        /// <summary>
        /// Returns the first parsable integer under a key containing "Fixation", in the order the
        /// user-string keys are enumerated. Returns -1 for a null object or when no such value
        /// exists.
        /// </summary>
        internal static int GetFixationValue(RhinoObject obj)
        {
            var userStrings = obj?.Attributes?.GetUserStrings();
            if (userStrings == null) return -1;

            foreach (var key in userStrings.Keys)
            {
                string keyStr = key.ToString();
                if (!string.IsNullOrEmpty(keyStr) && keyStr.Contains("Fixation"))
                {
                    string valueStr = userStrings[keyStr]?.ToString();
                    if (!string.IsNullOrEmpty(valueStr) && int.TryParse(valueStr, out int val))
                    {
                        return val;
                    }
                }
            }

            return -1; // Not found
        }
    }
}
