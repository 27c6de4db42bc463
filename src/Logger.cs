using System;
using System.IO;
namespace CBLWinService
{
    /// <summary>
    /// Class for saving log messges to file
    /// </summary>
    public class Logger
    {
        private string mLogFile;
        // The service's two threads and the executors write the same file: one entry at a time.
        private static readonly object mLock = new object();

        public Logger(string aFile)
        {
            mLogFile = aFile;
        }

        /// <summary>
        /// The file is opened and closed on every call, so no handle stays open between entries.
        /// FileMode.Append creates the file if it is missing.
        /// </summary>
        public void Write(string aMsg)
        {
            lock (mLock)
            {
                FileStream lStream = null;
                StreamWriter lWriter = null;
                try
                {
                    lStream = new FileStream(mLogFile, FileMode.Append, FileAccess.Write);
                    lWriter = new StreamWriter(lStream);
                    // The timestamp uses the local time and the current culture's format.
                    lWriter.Write(DateTime.Now.ToString());
                    lWriter.Write("    ");
                    lWriter.Write(aMsg);
                    lWriter.Write(lWriter.NewLine);
                } // try
                finally
                {
                    // Closing the writer flushes the text before the stream is closed.
                    if (lWriter != null)
                        lWriter.Close();
                    if (lStream != null)
                        lStream.Close();
                } // finally
            }
        }
    }
}
