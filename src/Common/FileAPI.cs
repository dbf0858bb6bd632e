/*
 * Wraps common file and directory operations so that each failure is logged and turned into a null
 * or false result instead of an exception. AppendFile, OverwriteFile and CreateOrOverwriteFile
 * share one private writer that chooses between append and overwrite.
 */
using Agent.Log;
using System;
using System.IO;

namespace Agent.Common
{
    public static class FileAPI
    {
        public static String GetFileAsString(String fileName)
        {
            String data = null;
            try
            {
                Logger.Default.InfoFormat("READING file '{0}'...", fileName);
                // Returns null on any read error, so callers must test for null rather than catch.
                data = File.ReadAllText(fileName);
            }
            catch (Exception e)
            {
                Logger.Default.ErrorFormat("Error while reading file '{0}' : {1}", fileName, e);
            }
            return data;
        }

        /// <summary>
        /// Returns true when the file already exists as well as when it is created; only an error
        /// while creating gives false.
        /// </summary>
        public static Boolean CreateFile(String fileName)
        {
            Boolean success = true;
            if (!File.Exists(fileName))
            {
                try
                {
                    // The using block closes the new empty file at once, so later writes can open
                    // it.
                    using (FileStream fs = File.Create(fileName))
                    {
                        Logger.Default.InfoFormat("CREATED file '{0}'", fileName);
                    }
                }
                catch (Exception e)
                {
                    Logger.Default.ErrorFormat("Error while creating file '{0}' : {1}", fileName, e);
                    success = false;
                }
            }
            else
            {
                Logger.Default.WarnFormat("Trying to create existing file '{0}' !!", fileName);
            }
            return success;
        }

        /// <summary>
        /// StreamWriter creates a missing file in both modes, so appending to a new name behaves
        /// like a fresh write.
        /// </summary>
        private static Boolean WriteFile(String fileName, String content, Boolean appendFlag)
        {
            Boolean success = true;
            try
            {
                using (StreamWriter file = new StreamWriter(fileName, appendFlag/*append*/))
                {
                    file.Write(content);
                }
                Logger.Default.InfoFormat("UPDATED file '{0}'", fileName);
            }
            catch (Exception e)
            {
                Logger.Default.ErrorFormat("Error while writing file '{0}' : {1}", fileName, e);
                success = false;
            }
            return success;
        }

        public static Boolean AppendFile(String fileName, String content)
        {
            return WriteFile(fileName, content, true);
        }

        public static Boolean OverwriteFile(String fileName, String content)
        {
            return WriteFile(fileName, content, false);
        }

        public static Boolean CreateOrOverwriteFile(String fileName, String content)
        {
            // The result of CreateFile is ignored; the outcome comes only from the write, which
            // creates the file in any case.
            CreateFile(fileName);
            return WriteFile(fileName, content, false);
        }

        public static Boolean DeleteFile(String fileName)
        {
            Boolean success = true;
            try
            {
                // File.Delete does not throw for a missing file, so a missing file still yields
                // true and a DELETED log line.
                File.Delete(fileName);
                Logger.Default.InfoFormat("DELETED file '{0}'", fileName);
            }
            catch (Exception e)
            {
                Logger.Default.ErrorFormat("Error while deleting file '{0}' : {1}", fileName, e);
                success = false;
            }
            return success;
        }

        public static Boolean DeleteDirectory(String dirName)
        {
            Boolean success = true;
            try
            {
                // The true flag deletes all contents recursively; a missing directory throws and
                // yields false.
                Directory.Delete(dirName, true);
                Logger.Default.InfoFormat("DELETED directory '{0}'", dirName);
            }
            catch (Exception e)
            {
                Logger.Default.ErrorFormat("Error while deleting directory '{0}' : {1}", dirName, e);
                success = false;
            }
            return success;
        }
    }
}
