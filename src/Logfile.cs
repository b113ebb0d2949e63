/*
 * Appends timestamped, formatted lines to log files, keeping one open append writer per file name
 * in a static dictionary. Each writer is created on first use, along with any missing folder, and
 * is reused on later calls. One lock around the lookup and the write keeps concurrent callers from
 * interleaving lines, and every line is flushed at once.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PokerGameServer
{
    public static class Logfile
    {
        #region Private constant definitions

        private const string LockFile = "LockFile";
        #endregion

        #region Private variable declaration


        private static readonly Dictionary<string, StreamWriter> FileWriter = new Dictionary<string, StreamWriter>();
        #endregion

        #region Public Methods


        public static void Log(string filename, string data, params object[] args)
        {
            try    
            {
                lock (LockFile)
                {
                    // Check if already created
                    StreamWriter writer;
                    // The key is the file name string exactly as passed.
                    if (!FileWriter.TryGetValue(filename, out writer))
                    {
                        // If not create
                        var folder = Path.GetDirectoryName(filename);
                        if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
                        {
                            Directory.CreateDirectory(folder);
                        }

                        writer = File.AppendText(filename);
                        FileWriter.Add(filename, writer);
                    }

                    writer.Write(DateTime.Now);
                    writer.Write(" ");
                    // data is a composite format string filled from args; a format or I/O error
                    // goes to the empty catch, and that line is not written.
                    writer.WriteLine(string.Format(data, args));
                    writer.Flush();
                }
            }
            catch (Exception)
            {

            }
        }
        #endregion
    }
}
