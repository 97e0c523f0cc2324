using SimFlightPath.Formats;
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace SimFlightPath.Model
{
    /// <summary>
    /// One GPX file of the flights folder, with the FlightMetadata read from its track extension.
    /// </summary>
    public class LogFile
    {
        private static readonly XmlSerializer metadataSerializer = new XmlSerializer(typeof(FlightMetadata));

        public FileInfo FileInfo { get; }

        /// <summary>
        /// Never null: empty for a GPX without the extension, or a file that can't be read, for
        /// example while it is still being written.
        /// </summary>
        public FlightMetadata FlightMetadata { get; } = new FlightMetadata();

        public LogFile(FileInfo fileInfo)
        {
            FileInfo = fileInfo;

            gpxType gpx;
            try
            {
                gpx = LoadGpx();
            }
            catch (Exception e) when (e is IOException || e is InvalidOperationException)
            {
                return;
            }

            var element = gpx?.trk?.FirstOrDefault()?.extensions?.Any?.FirstOrDefault(e => e.Name == nameof(FlightMetadata));
            if (element != null)
            {
                FlightMetadata = (FlightMetadata)metadataSerializer.Deserialize(new XmlNodeReader(element));
            }

            // The name written by FlightViewModel.SaveName
            if (!string.IsNullOrEmpty(gpx?.metadata?.name))
            {
                FlightMetadata.FlightName = gpx.metadata.name;
            }
        }

        public gpxType LoadGpx()
        {
            return Gpx.LoadFromFile(FileInfo.FullName);
        }

        public void SaveGpx(gpxType gpx)
        {
            Gpx.SaveToFile(FileInfo.FullName, gpx);
        }
    }
}
