/*
 * Holds the single load option, whether system objects are read, and sends a schema load's
 * progress and failure messages to System.Diagnostics.Trace, whose configured listeners decide
 * where the text ends up. The Log__ constants are fixed progress texts, each naming a stage of
 * reading a schema or its end, and the four methods write them, or any other text, at information,
 * warning or error level.
 */
using System;
using System.Diagnostics;

namespace Quest.DataCompare.PL
{
    /// <summary>
    /// Settings of a schema load, and its log, written to the trace listeners.
    /// </summary>
    public class Settings
    {
        #region log texts

        public const string Log__ReadingServerParameters = ">>>Reading server parameters";
        public const string Log__ReadingUsers = ">>>Reading users";
        public const string Log__ReadingSchemas = ">>>Reading schemas";
        public const string Log__ReadingTables = ">>>Reading tables";
        public const string Log__ReadingViews = ">>>Reading views";
        public const string Log__ReadingColumns = ">>>Reading columns";
        public const string Log__ReadingIndexes = ">>>Reading indexes";
        public const string Log__ReadingForeignKeys = ">>>Reading foreign keys";
        public const string Log__ReadingTriggers = ">>>Reading triggers";
        /// <summary>
        /// Marks the failure of a single object, unlike the fatal text below, which marks the
        /// failure of the whole schema.
        /// </summary>
        public const string Log__ExtractionError = ">>>An object could not be read";
        public const string Log__ExtractingCompleted = ">>>Extracting completed";
        public const string Log__FatalReadingError = ">>>The schema could not be read";
        public const string Log__ReadingCompleted = ">>>Reading completed";

        #endregion

        /// <summary>
        /// Whether system objects are loaded too.
        /// </summary>
        public bool ShowSystemObjects { get; set; }

        #region log

        public void LogInfo(string message)
        {
            // The Trace methods are conditional on the TRACE symbol, so in a build without it
            // every call in this region compiles away and nothing is logged.
            Trace.TraceInformation(message);
        }

        public void LogWarning(string message)
        {
            Trace.TraceWarning(message);
        }

        public void LogError(string message)
        {
            Trace.TraceError(message);
        }

        /// <summary>
        /// Writes the exception's full ToString, with its type, message, stack trace and inner
        /// exceptions, at error level. A null exception throws NullReferenceException here rather
        /// than logging anything.
        /// </summary>
        public void LogException(Exception ex)
        {
            Trace.TraceError(ex.ToString());
        }

        #endregion
    }
}
