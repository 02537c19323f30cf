namespace ArcGISConnector
{
    using System;
    using System.IO;

    /// <summary>
    /// Generic debug logger to help debugging issues within DLL's etc.
    /// </summary>
    public class Debugger
    {
        /// <summary>
        /// Debugging directory with a trailing backslash.
        /// Can be set in the constructor, or with the Start
        /// method.
        /// </summary>
        public string Directory
        {
            get
            {
                return m_directory;
            }
        }

        /// <summary>
        /// Returns whether the debugger is enabled, which is
        /// determined by having properly established the target
        /// directory for logging.
        /// </summary>
        protected bool Enabled
        {
            get
            {
                // Enabled depends only on a log file name being set, not on the file existing.
                return !string.IsNullOrEmpty(m_logFile);
            }
        }

        /// <summary>
        /// Limit for debug logs file size in kB.
        /// If this size limit is exceeded when writing new rows,
        /// a new debug log file is created.
        /// </summary>
        public int MaxLogFileSize { get; set; }

        
        public Debugger()
        {
            m_logFile = "";
            MaxLogFileSize = 4096;
        }

        /// <summary>
        /// Debugger will not log anything unless a target directory is started with
        /// the Start method.
        /// </summary>
        public Debugger(string directory)
            : this()
        {
            // A null or empty directory leaves the debugger disabled.
            if (!string.IsNullOrEmpty(directory))
            {
                Start(directory);
            }
        }

        /// <summary>
        /// Initialize debugging to a given directory.
        /// Must be called before the debugger can perform any logging.
        /// </summary>
        /// <param name="directory">Directory to write log files to.</param>
        public void Start(string directory)
        {
            try
            {
                // Only a backslash is appended, so a path ending in '/' still gets '\' added.
                if (!directory.EndsWith(@"\"))
                {
                    directory += @"\";
                }

                m_directory = directory;
                m_logFile = directory + GenerateDebugLogFileName();

                // Creates or truncates the first log file. Any failure is swallowed, and the file
                // name stays set.
                var fs = File.Create(m_logFile);
                fs.Close();
            }
            catch
            {
            }
        }

        public void Stop()
        {
            // Disables logging. Start can enable it again with a new file.
            m_logFile = "";
        }

        /// <summary>
        /// Log a message to the debug log file.
        /// </summary>
        public void Log(String message)
        {
            // Every exception is swallowed, so logging never interrupts the caller.
            try
            {
                if (!Enabled)
                {
                    return;
                }
                FileInfo fInfo = new FileInfo(m_logFile);
                // MaxLogFileSize is in kB, so the default 4096 rolls over beyond 4,194,304 bytes,
                // and zero or less never rolls over. The check runs before writing, so a file can
                // exceed the limit by one message.
                if (MaxLogFileSize > 0 && fInfo.Length > 1024 * MaxLogFileSize)
                {
                    m_logFile = m_directory + GenerateDebugLogFileName();
                }
                // Append mode creates the rolled-over file on its first write.
                using (System.IO.StreamWriter file = new System.IO.StreamWriter(m_logFile, true))
                {
                    file.WriteLine(message);
                    file.Close();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Generate the debug log file name, utilizes the current time stamp.
        /// </summary>
        private string GenerateDebugLogFileName()
        {
            // Local time as yyyyMMddHHmmssfff plus ".txt". Names generated within the same
            // millisecond are equal.
            var now = DateTime.Now;
            return now.Year.ToString("d4") +
                   now.Month.ToString("d2") +
                   now.Day.ToString("d2") +
                   now.Hour.ToString("d2") +
                   now.Minute.ToString("d2") +
                   now.Second.ToString("d2") +
                   now.Millisecond.ToString("d3") +
                   ".txt";
        }

        private string m_logFile;
        private string m_directory;
    }
}
