using SimFlightPath.Model;
using SimFlightPath.Properties;
using System;
using System.IO;

namespace SimFlightPath.Tests
{
    /// <summary>
    /// Base of the tests that write flights: each test gets a fresh flights folder.
    /// </summary>
    public abstract class FlightsFolderTests
    {
        protected readonly string folder = Path.Combine(Path.GetTempPath(), "SimFlightPathTests", Guid.NewGuid().ToString());

        protected FlightsFolderTests()
        {
            Settings.Default.LogFilesPath = folder;
            LogFiles.Instance.FilesPath = folder;
            // The tests refresh the list themselves; a watcher refresh of a file still being
            // written could replace it afterwards.
            LogFiles.Instance.Watcher.EnableRaisingEvents = false;
        }
    }
}
