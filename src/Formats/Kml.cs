/*
 * Converts a GPX file into KML, or into KMZ when the destination ends in .kmz. GpxToKml loads the
 * file through Gpx.LoadFromFile and applies the same waypoint filter as GPX export. It then writes
 * a KML document into memory: the name and time from the GPX metadata, line styles, a folder of
 * track placemarks and a folder of waypoint placemarks. Settings choose the line colour and
 * whether shadow and extruded copies of each track are drawn. Only after the whole document is
 * written is the destination directory created and the bytes copied out, zipped when needed.
 */
using SimFlightPath.Properties;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Media;
using System.Xml;

namespace SimFlightPath.Formats
{
    public class Kml
    {
        /// <summary>
        /// Custom exception for manually-thrown errors related to GPX/KML formats.
        /// </summary>
        public class GpxException : Exception
        {
            /// <summary>
            /// Carries a message only; it is thrown for a file that loads as null or has no track.
            /// </summary>
            public GpxException(string message) : base(message) { }
        }

        /// <summary>
        /// The literal Z marks UTC, so values are converted with ToUniversalTime before formatting.
        /// </summary>
        private const string iso8601 = "yyyy-MM-ddTHH:mm:ssZ"; // no fractional seconds
        /// <summary>
        /// Waypoint icons: the takeoff, landing and crash icons are chosen by exact waypoint name,
        /// and this one by any other name.
        /// </summary>
        private const string iconUrlDefault = "https://maps.google.com/mapfiles/kml/paddle/red-circle.png";
        private const string iconUrlTakeoff = "https://maps.google.com/mapfiles/kml/paddle/T.png";
        private const string iconUrlLanding = "https://maps.google.com/mapfiles/kml/paddle/L.png";
        private const string iconUrlCrash = "https://maps.google.com/mapfiles/kml/paddle/C.png";

        /// <summary>
        /// Load a GPX file from <paramref name="sourceFileName"/>, convert it to KML, and save the result to <paramref name="destFileName"/>.
        /// </summary>
        /// <param name="sourceFileName">Input file.</param>
        /// <param name="destFileName">Output file.</param>
        /// <param name="twoD">Force two-dimensional rendering mode.</param>
        /// <exception cref="GpxException">Input file is invalid or doesn't have a track.</exception>
        public static void GpxToKml(string sourceFileName, string destFileName, bool twoD = false)
        {
            var gpx = Gpx.LoadFromFile(sourceFileName);
            if (gpx == null)
                throw new GpxException($"Invalid GPX file: {sourceFileName}");
            // Files without a track are rejected up front, because the body loops over gpx.trk
            // without a null check.
            if (gpx.trk == null || gpx.trk.Length == 0)
                throw new GpxException($"GPX file has no track: {sourceFileName}");

            // Remove waypoints that haven't been selected for export
            if (gpx.wpt != null)
                gpx.wpt = Gpx.FilterWaypoints(gpx.wpt).ToArray();

            // twoD overrides both settings and turns off the shadow and extrude copies.
            bool shadowLine = !twoD && Settings.Default.DrawKmlShadowLine;
            bool twoAndHalfD = !twoD && Settings.Default.DrawKmlExtrudeLine;
            bool replay = false;

            using var stream = new MemoryStream();
            using (XmlWriter writer = XmlWriter.Create(stream, Gpx.XmlWriterSettings))
            {
                // The root kml element is in the KML 2.2 namespace, with the gx prefix declared
                // for extension elements.
                writer.WriteStartElement("kml", "http://www.opengis.net/kml/2.2");
                writer.WriteAttributeString("xmlns", "gx", null, "http://www.google.com/kml/ext/2.2");
                writer.WriteStartElement("Document");

                // Each metadata item is written only when present; an unset time equals DateTime's
                // default value and is skipped.
                if (gpx.metadata is metadataType metadata)
                {
                    if (!string.IsNullOrEmpty(metadata.name))
                        writer.WriteElementString("name", metadata.name);
                    if (!string.IsNullOrEmpty(metadata.desc))
                        writer.WriteElementString("description", metadata.desc);
                    if (metadata.time != default)
                    {
                        writer.WriteStartElement("TimeStamp");
                        writer.WriteElementString("when", metadata.time.ToUniversalTime().ToString(iso8601, CultureInfo.InvariantCulture));
                        writer.WriteEndElement();
                    }
                }

                // LineColor must be text that the WPF ColorConverter accepts, such as "#FF0000FF"
                // or a colour name; other text throws.
                var color = (Color)ColorConverter.ConvertFromString(Settings.Default.LineColor);
                // Red and blue trade places so the hex from ToString reads alpha, blue, green,
                // red, the order KML colours use; for example, opaque blue #FF0000FF becomes a
                // colour whose ToString is #FFFF0000.
                var kmlColor = Color.FromArgb(color.A, color.B, color.G, color.R);

                // FlightLine is always defined, and every track's main placemark refers to it as
                // #FlightLine.
                writer.WriteStartElement("Style");
                writer.WriteAttributeString("id", "FlightLine");
                writer.WriteStartElement("LineStyle");
                writer.WriteElementString("color", kmlColor.ToString());
                writer.WriteElementString("width", "5");
                writer.WriteEndElement();
                writer.WriteEndElement();

                // Extra styles are written only for the copies that will use them.
                if (shadowLine)
                {
                    writer.WriteStartElement("Style");
                    writer.WriteAttributeString("id", "ShadowLine");
                    writer.WriteStartElement("LineStyle");
                    writer.WriteElementString("color", "80000000");
                    writer.WriteElementString("width", "5");
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }

                if (twoAndHalfD)
                {
                    // This changes only the local copy, after FlightLine has been written; 140 is
                    // hex 8C, so the extrude walls are drawn part-transparent in the track colour.
                    kmlColor.A = 140;  // override line alpha channel with constant value
                    writer.WriteStartElement("Style");
                    writer.WriteAttributeString("id", "ExtrudeLine");
                    writer.WriteStartElement("LineStyle");
                    // A zero-width outline hides the edges, so only the filled walls show.
                    writer.WriteElementString("width", "0");
                    writer.WriteEndElement();
                    writer.WriteStartElement("PolyStyle");
                    writer.WriteElementString("color", kmlColor.ToString());
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }

                if (replay)
                {
                    writer.WriteStartElement("Style");
                    writer.WriteAttributeString("id", "Track");
                    writer.WriteStartElement("IconStyle");
                    writer.WriteStartElement("Icon");
                    writer.WriteElementString("href", "https://maps.google.com/mapfiles/kml/shapes/airports.png");
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                    writer.WriteStartElement("LineStyle");
                    writer.WriteElementString("width", "0");
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }

                // Each track gets one placemark, plus shadow and extrude copies that reuse the
                // same coordinate text.
                writer.WriteStartElement("Folder");
                writer.WriteElementString("name", "Flight path");

                foreach (var trk in gpx.trk)
                {
                    var sb = new StringBuilder();

                    if (trk.trkseg != null)
                        foreach (var seg in trk.trkseg)
                            if (seg.trkpt != null)
                                foreach (var point in seg.trkpt)
                                {
                                    // Longitude comes first, as KML requires, and invariant
                                    // culture keeps the decimal separator a point so it never
                                    // clashes with the commas; for example, lat 47.12345679 and
                                    // lon 8.5 give "8.5,47.123457".
                                    string s = FormattableString.Invariant($"{point.lon:0.######},{point.lat:0.######}");
                                    // Elevation is added only when the GPX point carries it,
                                    // rounded to two decimal places.
                                    if (point.eleSpecified)
                                        s += FormattableString.Invariant($",{point.ele:0.##}");

                                    // Tuples are separated by single spaces, and the last space is
                                    // trimmed off below.
                                    sb.Append(s + " ");
                                }

                    // All segments are joined into one line, so a gap between segments is drawn as
                    // a straight connecting line.
                    string coordinates = sb.ToString().TrimEnd();

                    writer.WriteStartElement("Placemark");
                    writer.WriteElementString("name", trk.name);
                    if (!string.IsNullOrEmpty(trk.desc))
                    {
                        writer.WriteStartElement("description");
                        // CDATA keeps the text unescaped, so the inserted <br> tags are read as
                        // HTML line breaks.
                        writer.WriteCData(trk.desc.Replace("\n", "<br>"));
                        writer.WriteEndElement();
                    }
                    writer.WriteElementString("styleUrl", "#FlightLine");
                    writer.WriteStartElement("LineString");
                    // Absolute mode places the line at the recorded elevations instead of
                    // following the terrain.
                    writer.WriteElementString("altitudeMode", "absolute");
                    writer.WriteElementString("coordinates", coordinates);
                    writer.WriteEndElement();
                    writer.WriteEndElement();

                    if (shadowLine)
                    {
                        writer.WriteStartElement("Placemark");
                        writer.WriteElementString("name", trk.name + " (Shadow)");
                        writer.WriteElementString("styleUrl", "#ShadowLine");
                        writer.WriteStartElement("LineString");
                        // The shadow copy drops to the terrain, and tessellate makes it follow the
                        // ground between points.
                        writer.WriteElementString("altitudeMode", "clampToGround");
                        writer.WriteElementString("tessellate", "1");
                        writer.WriteElementString("coordinates", coordinates);
                        writer.WriteEndElement();
                        writer.WriteEndElement();
                    }

                    if (twoAndHalfD)
                    {
                        writer.WriteStartElement("Placemark");
                        writer.WriteElementString("name", trk.name + " (Extrude)");
                        writer.WriteElementString("styleUrl", "#ExtrudeLine");
                        writer.WriteStartElement("LineString");
                        writer.WriteElementString("altitudeMode", "absolute");
                        // extrude draws walls from each point down to the ground, filled with the
                        // ExtrudeLine polygon colour.
                        writer.WriteElementString("extrude", "1");
                        writer.WriteElementString("coordinates", coordinates);
                        writer.WriteEndElement();
                        writer.WriteEndElement();
                    }
                }

                writer.WriteEndElement();

                if (replay)
                {
                    writer.WriteStartElement("Placemark");
                    writer.WriteElementString("name", "Replay");
                    writer.WriteElementString("styleUrl", "#Track");

                    foreach (var trk in gpx.trk)
                    {
                        writer.WriteStartElement("Track", "http://www.google.com/kml/ext/2.2");
                        writer.WriteElementString("altitudeMode", "absolute");
                        if (trk.trkseg != null)
                            foreach (var seg in trk.trkseg)
                                if (seg.trkpt != null)
                                    foreach (var point in seg.trkpt)
                                        writer.WriteElementString("when", point.time.ToString("O"));
                        if (trk.trkseg != null)
                            foreach (var seg in trk.trkseg)
                                if (seg.trkpt != null)
                                    foreach (var point in seg.trkpt)
                                        writer.WriteElementString("coord", "http://www.google.com/kml/ext/2.2", FormattableString.Invariant($"{point.lon:0.######} {point.lat:0.######} {point.ele:0.##}"));
                        writer.WriteEndElement();
                    }

                    writer.WriteEndElement();
                }

                // Waypoints have already passed FilterWaypoints, so this folder holds only the
                // selected event types.
                if (gpx.wpt != null)
                {
                    writer.WriteStartElement("Folder");
                    writer.WriteElementString("name", "Events");

                    foreach (var wpt in gpx.wpt)
                    {
                        writer.WriteStartElement("Placemark");
                        // Without a name, the placemark gets neither a name nor an icon style, so
                        // the viewer's default icon applies.
                        if (!string.IsNullOrEmpty(wpt.name))
                        {
                            writer.WriteElementString("name", wpt.name);

                            // Style
                            writer.WriteStartElement("Style");
                            writer.WriteStartElement("IconStyle");
                            writer.WriteStartElement("Icon");
                            // An exact, case-sensitive name match picks the icon; any other name,
                            // including a differently cased one, gets the default.
                            switch (wpt.name)
                            {
                                case "Takeoff":
                                    writer.WriteElementString("href", iconUrlTakeoff);
                                    break;
                                case "Landing":
                                    writer.WriteElementString("href", iconUrlLanding);
                                    break;
                                case "Crash":
                                    writer.WriteElementString("href", iconUrlCrash);
                                    break;
                                default:
                                    writer.WriteElementString("href", iconUrlDefault);
                                    break;
                            }
                            writer.WriteEndElement();
                            writer.WriteEndElement();
                            writer.WriteEndElement();
                        }
                        if (!string.IsNullOrEmpty(wpt.desc))
                            writer.WriteElementString("description", wpt.desc);

                        writer.WriteStartElement("Point");
                        // Written with default decimal formatting, so waypoint values keep all
                        // their digits, unlike the rounded track coordinates.
                        var s = FormattableString.Invariant($"{wpt.lon},{wpt.lat}");
                        if (wpt.eleSpecified)
                            s += FormattableString.Invariant($",{wpt.ele}");
                        writer.WriteElementString("coordinates", s);
                        writer.WriteElementString("altitudeMode", "absolute");
                        writer.WriteEndElement();

                        // A timestamp is written only when the Specified flag is set and the time
                        // is not the default value.
                        if (wpt.timeSpecified && wpt.time != default)
                        {
                            writer.WriteStartElement("TimeStamp");
                            writer.WriteElementString("when", wpt.time.ToUniversalTime().ToString(iso8601, CultureInfo.InvariantCulture));
                            writer.WriteEndElement();
                        }

                        writer.WriteEndElement();
                    }

                    writer.WriteEndElement();
                }

                // WriteEndDocument closes every element still open, here Document and kml.
                writer.WriteEndDocument();
            }

            // The whole KML is built in memory first, so the directory and the file are touched
            // only after writing succeeds.
            string directory = Path.GetDirectoryName(destFileName);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            // The writer block has ended and flushed its output; without rewinding, CopyTo would
            // start at the end and copy nothing.
            stream.Position = 0;
            // ToLower makes the check case-insensitive, so ".KMZ" is zipped too.
            if (Path.GetExtension(destFileName).ToLower() == ".kmz")  // https://developers.google.com/kml/documentation/kmzarchives
            {
                using var compressedStream = new MemoryStream();
                using (var archive = new System.IO.Compression.ZipArchive(compressedStream, System.IO.Compression.ZipArchiveMode.Create))
                {
                    // The single entry takes the destination's base name, so "trip.kmz" holds
                    // "trip.kml".
                    var entry = archive.CreateEntry(Path.GetFileNameWithoutExtension(destFileName) + ".kml");
                    using var entryStream = entry.Open();
                    stream.CopyTo(entryStream);
                }
                // ToArray runs after the archive is disposed, which is when ZipArchive writes its
                // central directory; reading any earlier would give an incomplete zip.
                File.WriteAllBytes(destFileName, compressedStream.ToArray());
            }
            else
            {
                // File.Create overwrites any existing file of that name.
                using var fileStream = File.Create(destFileName);
                stream.CopyTo(fileStream);
            }
        }
    }
}
