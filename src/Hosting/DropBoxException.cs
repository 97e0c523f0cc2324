using System;

namespace SimFlightPath.Hosting
{
    /// <summary>
    /// Any failure of <see cref="DropBox"/>: an HTTP error, a refused sign-in or no network. The
    /// message is shown to the user.
    /// </summary>
    public class DropBoxException : Exception
    {
        public DropBoxException(string message) : base(message) { }
    }
}
