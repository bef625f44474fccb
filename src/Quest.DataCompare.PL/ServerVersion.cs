using System;

namespace Quest.DataCompare.PL
{
    /// <summary>
    /// The version of the server that a database was loaded from.
    /// </summary>
    public class ServerVersion
    {
        public string Value { get; set; }

        /// <summary>
        /// The first number of the version, 0 while the version is unknown.
        /// </summary>
        public int Major
        {
            get
            {
                int major;
                return int.TryParse((Value ?? string.Empty).Split('.')[0], out major) ? major : 0;
            }
        }
    }
}
