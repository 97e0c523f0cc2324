/*
 * Records one flight as GPX and reads, writes and filters GPX files. NewFlight starts empty track
 * and waypoint lists and stamps the start time, AddTrackpoint and AddWaypoint append rounded
 * positions, and EndFlight does the rest: it trims stray end points, builds the gpxType tree,
 * embeds the serialized flight metadata as track extensions, writes the file and raises
 * FileWritten. Adds made before the first NewFlight are ignored, as are trackpoints after a
 * successful EndFlight. The static methods work on files independently of any flight, using
 * XmlSerializer and the shared writer settings.
 */
using SimFlightPath.Model;
using SimFlightPath.Properties;
using SimFlightPath.ViewModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace SimFlightPath.Formats
{
    public class Gpx
    {
        /// <summary>
        /// True from NewFlight until EndFlight writes a file, which clears the trackpoint list.
        /// </summary>
        public bool FlightStarted => trackpoints != null;

        private List<wptType> trackpoints;
        private List<wptType> waypoints;

        private string fileName;
        private DateTime flightDate;

        public event EventHandler<FileWrittenEventArgs> FileWritten;

        /// <summary>
        /// Kml uses this same instance, so any change alters both outputs; indenting is off, which
        /// keeps files compact.
        /// </summary>
        public static XmlWriterSettings XmlWriterSettings { get; } = new XmlWriterSettings { Indent = false };

        public void NewFlight()
        {
            trackpoints = new List<wptType>();
            waypoints = new List<wptType>();

            flightDate = DateTime.Now;
            // Uses the local start time with hyphens in place of colons, which file names cannot
            // hold; a start at 14:05 gives a name ending "14-05", and EndFlight appends airport
            // codes and the extension.
            fileName = flightDate.ToString("yyyy-MM-dd HH-mm");
        }

        public void AddTrackpoint(PositionData data)
        {
            // A point that arrives while no flight is started is dropped silently.
            trackpoints?.Add(GetWpt(data));
        }

        public void AddWaypoint(PositionData data, WaypointMetadata extraData)
        {
            var wpt = GetWpt(data);
            // Name and type are copied as given; Type later decides whether the waypoint survives
            // FilterWaypoints.
            wpt.name = extraData.Name;
            wpt.type = extraData.Type;
            if (!string.IsNullOrEmpty(extraData.Description))
                wpt.desc = extraData.Description;

            waypoints?.Add(wpt);
        }

        /// <summary>
        /// Rounding example: a latitude of 47.123456789 becomes 47.12345679. The Specified flags
        /// make XmlSerializer write ele and time, and time is the UTC clock at the moment of the
        /// call, not a value taken from the data.
        /// </summary>
        private static wptType GetWpt(PositionData data)
            => new()
            {
                // Round lat/lon to 8 digits (1.11 mm), which is more than sufficient.
                // Round ele to 4 digits (~0.0001 m)
                lat = Math.Round(Convert.ToDecimal(data.PlaneLatitude), 8),
                lon = Math.Round(Convert.ToDecimal(data.PlaneLongitude), 8),
                ele = Math.Round(Convert.ToDecimal(data.PlaneAltitude), 4),
                eleSpecified = true,
                time = DateTime.Now.ToUniversalTime(),
                timeSpecified = true,
            };

        /// <summary>
        /// Removes the first/last trackpoint if it is far away from its neighbour.
        /// </summary>
        private bool CheckTrackpoints()
        {
            // With no flight or too few points there is nothing worth saving, and returning false
            // makes EndFlight skip writing.
            if (trackpoints == null || trackpoints.Count < FlightLogger.Instance.MinTrackpointCount)
                return false;

            // Distance is the sum of the latitude and longitude differences in degrees; for
            // example, 47.000/8.000 followed by 47.008/8.005 gives 0.013, which is above 0.01, so
            // the first point is dropped.
            decimal diff = Math.Abs(trackpoints[1].lat - trackpoints[0].lat) + Math.Abs(trackpoints[1].lon - trackpoints[0].lon);
            if (diff > 0.01m)
                trackpoints.RemoveAt(0);

            // Only one point is checked at each end; a second stray point behind it stays.
            diff = Math.Abs(trackpoints[^2].lat - trackpoints[^1].lat) + Math.Abs(trackpoints[^2].lon - trackpoints[^1].lon);
            if (diff > 0.01m)
                trackpoints.RemoveAt(trackpoints.Count - 1);

            return true;
        }

        public void EndFlight(FlightMetadata flightMetadata)
        {
            var flightViewModel = new FlightViewModel(flightMetadata);

            // A flight with no name is titled with its start time in the current culture's short
            // date and time form.
            if (flightViewModel.Name == null)
                flightViewModel.Name = flightDate.ToString("g");

            // On false, nothing is written and no event is raised; the lists are left as they are.
            if (!CheckTrackpoints())
                return;

            static metadataType GetMetadata(FlightViewModel flightViewModel)
                => new()
                {
                    name = flightViewModel.Name,
                    desc = flightViewModel.Description,
                    time = DateTime.Now.ToUniversalTime(),
                    timeSpecified = true,
                };

            static trksegType[] GetTrkSeg(List<wptType> trackpoints)
                => new[]
                {
                    new trksegType
                    {
                        trkpt = trackpoints?.ToArray()
                    }
                };

            static trkType[] GetTrk(FlightViewModel flightViewModel, List<wptType> trackpoints)
                => new[]
                {
                    new trkType
                    {
                        name = flightViewModel.Name,
                        desc = flightViewModel.Description,
                        trkseg = GetTrkSeg(trackpoints),
                    }
                };

            static gpxType GetGpx(FlightViewModel flightViewModel, List<wptType> trackpoints, List<wptType> waypoints)
                => new()
                {
                    creator = $"{App.Name} {App.VersionString}",
                    metadata = GetMetadata(flightViewModel),
                    trk = GetTrk(flightViewModel, trackpoints),
                    wpt = waypoints?.ToArray()
                };

            var gpx = GetGpx(flightViewModel, trackpoints, waypoints);

            // The tree already holds arrays made by ToArray, so clearing the list leaves it intact
            // while making FlightStarted false.
            trackpoints = null;

            var extensionsDoc = new XmlDocument();
            // FlightMetadata is serialized and loaded into a DOM so its root element can be placed
            // inside the track's extensions.
            var serializer = new XmlSerializer(typeof(FlightMetadata));
            using (var stream = new MemoryStream())
            {
                serializer.Serialize(stream, flightMetadata);
                stream.Position = 0;
                extensionsDoc.Load(stream);
            }
            // Drops the root's attributes, such as the namespace declarations the serializer adds,
            // before the element is embedded.
            extensionsDoc.DocumentElement?.RemoveAllAttributes();

            // Modified FlightMetadata with wrapping "extensions"
            gpx.trk[0].extensions = new extensionsType { Any = new[] { extensionsDoc.DocumentElement } };

            // If either airport is known, a bracketed code pair is added, and a missing one leaves
            // its side blank, as in " [-BBB]"; a full name reads like "… 14-05 [AAA-BBB].gpx".
            if (flightMetadata.FirstAirport != null || flightMetadata.LastAirport != null)
                fileName += $" [{flightMetadata.FirstAirport?.Code}-{flightMetadata.LastAirport?.Code}]";

            fileName += ".gpx";

            SaveToFile(Path.Combine(Settings.Default.LogFilesPath, fileName), gpx);

            // Handlers get the bare file name, not the full path under LogFilesPath.
            FileWritten?.Invoke(this, new FileWrittenEventArgs { FileName = fileName, Flight = flightViewModel });
        }

        public static void ExportGpx(string sourceFileName, string destFileName)
        {
            var gpx = LoadFromFile(sourceFileName);
            // Waypoints are filtered when there are some; the file is written either way.
            if (gpx?.wpt != null)
                gpx.wpt = FilterWaypoints(gpx.wpt)?.ToArray();
            SaveToFile(destFileName, gpx);
        }

        /// <summary>
        /// A waypoint with no type counts as Status; any type other than Status, Action or Warning
        /// is always dropped.
        /// </summary>
        public static IEnumerable<wptType> FilterWaypoints(wptType[] wpts)
            => wpts.Where(wpt =>
                         (Settings.Default.ExportEventStatus && (wpt.type == null || wpt.type == "Status")) ||
                         (Settings.Default.ExportEventActions && wpt.type == "Action") ||
                         (Settings.Default.ExportEventWarnings && wpt.type == "Warning"));

        #region save/load to file

        public static gpxType LoadFromFile(string fileName)
        {
            var serializer = new XmlSerializer(typeof(gpxType));
            // FileMode.Open requires the file to exist; the stream stays open until the method
            // returns, after deserializing.
            using var stream = new FileStream(fileName, FileMode.Open);
            return (gpxType)serializer.Deserialize(stream);
        }

        public static void SaveToFile(string fileName, gpxType gpx)
        {
            var serializer = new XmlSerializer(typeof(gpxType));

            // Create subdirectory if it doesn't exist (e.g. for exporting to a new location)
            string directory = Path.GetDirectoryName(fileName);
            // GetDirectoryName returns null for a root path and an empty string for a bare file
            // name; neither needs creating.
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            using XmlWriter writer = XmlWriter.Create(fileName, XmlWriterSettings);
            serializer.Serialize(writer, gpx);
        }

        #endregion
    }
}
