/*
 * Walks a directory tree depth-first for a ReportGenerator. Each file and folder is handed to its
 * CheckCondition overloads. Each child folder's result table is merged into its parent's through
 * AccumulateChildDirectoryProperties before the parent folder itself is checked. The depth limit
 * and the choice of files, folders or both come from the report inputs. Junctions and other
 * reparse points below the root are not descended. stopEnumeration sets a flag that the walk
 * polls, and the walk aborts with ThreadInterruptedException, which is rethrown up through every
 * level.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Collections;
using System.IO;
using Agent.Log;
using System.Collections.Generic;
using Agent.Common;

namespace Agent.Reports.ServerReport
{
    internal class DirectoryEnumerator
    {
        public ReportGenerator reportObject;
        /// <summary>
        /// Numeric values: AllSublevel -1, NoSublevel 0, OneSublevel 1, TwoSublevel 2,
        /// CustomSublevel 3.
        /// </summary>
        public enum Sublevel { AllSublevel = -1, NoSublevel = 0, OneSublevel, TwoSublevel, CustomSublevel };
        volatile bool stopFlag = false;
        /// <summary>
        /// Maximum depth of folder recursion below the root. A negative value means unlimited.
        /// </summary>
        protected long sublevel = (long)Sublevel.AllSublevel;
        /// <summary>
        /// Both 1, FilesOnly 2, FoldersOnly 3.
        /// </summary>
        public enum MonitorType : int { Both = 1, FilesOnly, FoldersOnly };
        public MonitorType monitorType = MonitorType.Both;
        public DirectoryEnumerator(ReportGenerator _reportObject)
        {
            reportObject = _reportObject;
        }
        /// <summary>
        /// Reads only the exact keys "SUBLEVEL" and "MONITORTYPE" and ignores any others. An
        /// unknown enum name makes Enum.Parse throw out of the constructor.
        /// </summary>
        public DirectoryEnumerator(Hashtable reportInputs, ReportGenerator _reportObject)
        {
            foreach (DictionaryEntry pair in reportInputs)
            {
                if (pair.Key.Equals("SUBLEVEL"))
                {
                    Hashtable subLevel = JsonAPI.JsonToHashtable(pair.Value.ToString());
                    // SUBLEVEL is itself JSON. Its ALIAS_NAME picks the enum member, e.g.
                    // "TwoSublevel" gives depth 2. Only CustomSublevel reads the explicit
                    // SUBLEVEL_VALUE.
                    Sublevel levelAlias = (Sublevel)Enum.Parse(typeof(Sublevel), subLevel["ALIAS_NAME"].ToString());
                    if (levelAlias == Sublevel.CustomSublevel)
                        sublevel = long.Parse(subLevel["SUBLEVEL_VALUE"].ToString());
                    else
                        sublevel = (int)levelAlias;
                }
                else if (pair.Key.Equals("MONITORTYPE"))
                {

                    monitorType = (MonitorType)Enum.Parse(typeof(MonitorType), pair.Value.ToString());
                }
            }
            reportObject = _reportObject;
        }
        public void LoopThroughFiles(DirectoryInfo rootDirectory, Hashtable inputMap)
        {
            LoopThroughFiles(rootDirectory, inputMap, 0);
        }
        public void LoopThroughFiles(string folderPath, Hashtable inputMap)
        {
            try
            {
                // A bare root such as "C:" equals its own root. Without the added backslash,
                // DirectoryInfo would refer to the current directory on that drive instead of the
                // drive root.
                if (Path.GetPathRoot(folderPath).Equals(folderPath, StringComparison.OrdinalIgnoreCase))
                    folderPath = folderPath + "\\";
                DirectoryInfo dirInfo = new DirectoryInfo(folderPath);
                LoopThroughFiles(dirInfo, inputMap, 0);
            }
            catch (DirectoryNotFoundException)
            {
                Logger.ServerReports.ErrorFormat("directory {0} not found", folderPath);
            }
            catch (ThreadInterruptedException ex)
            {
                Logger.ServerReports.ErrorFormat("Ondemand Run stopped" + ex.Message);
                // Rethrown so a stop request ends the whole run instead of being logged like an
                // ordinary error.
                throw new ThreadInterruptedException();
            }
            catch (Exception ex)
            {
                Logger.ServerReports.ErrorFormat("error while looping through {0} : {1}", folderPath, ex);
            }

        }
        /// <summary>
        /// Returns the table built for this folder, which holds the merged child tables plus
        /// whatever CheckCondition wrote. Errors other than interruption are logged, and the
        /// partial table is still returned to the parent.
        /// </summary>
        private Hashtable LoopThroughFiles(DirectoryInfo parentDirectory, Hashtable inputMap, long parentSublevel)
        {
            Hashtable result = new Hashtable();
            Object lockobj = new Object();
            try
            {
                // The root is always entered, even if it is a reparse point. Deeper reparse points
                // are neither descended nor listed, but they still reach the folder check below.
                if (((parentDirectory.Attributes & FileAttributes.ReparsePoint) != FileAttributes.ReparsePoint) || parentSublevel.Equals(0))
                {
                    // Lets every CheckCondition call in the walk know which root it started from.
                    if (parentSublevel.Equals(0))
                        inputMap["parent"] = parentDirectory.FullName;
                    // Depth check. With sublevel 1, the root (0) recurses into its children (1),
                    // but 1 < 1 fails there, so grandchildren are skipped while the children's own
                    // files are still checked.
                    if (sublevel < 0 || parentSublevel < sublevel)
                    {
                        IEnumerable<DirectoryInfo> childDirectories = parentDirectory.GetDirectories();
                        foreach (DirectoryInfo childDirectory in childDirectories)
                        {
                            // Children are merged before this folder's files and the folder itself
                            // are checked, so the folder check sees totals from its whole subtree.
                            Hashtable childResult = LoopThroughFiles(childDirectory, inputMap, parentSublevel + 1);
                            lock (lockobj)
                                reportObject.AccumulateChildDirectoryProperties(childResult, result);
                        }
                    }
                    // the files of each folder reached, also at the last sublevel
                    FileInfo[] fileInfos = parentDirectory.GetFiles();
                    // FoldersOnly skips per-file checks.
                    if (monitorType != MonitorType.FoldersOnly)
                        foreach (FileInfo fileInfo in fileInfos)
                        {
                            // Checked before every file so a stop takes effect in the middle of a
                            // large folder.
                            if (stopFlag)
                                throw new ThreadInterruptedException();
                            reportObject.CheckCondition(fileInfo, inputMap, result);
                        }
                }
                // FilesOnly skips the per-folder check.
                if (monitorType != MonitorType.FilesOnly)
                {
                    if (stopFlag)
                        throw new ThreadInterruptedException();
                    reportObject.CheckCondition(parentDirectory, inputMap, result);
                }
            }
            catch (ThreadInterruptedException)
            {
                Logger.ServerReports.ErrorFormat("thread interrupted while looping through " + parentDirectory.FullName);
                // A fresh exception is thrown at each level, so every enclosing folder logs the
                // interruption once as it unwinds.
                throw new ThreadInterruptedException();
            }
            catch (Exception ex)
            {
                Logger.ServerReports.ErrorFormat("error while looping through " + parentDirectory.FullName + ex.ToString());
            }
            return result;
        }
        /// <summary>
        /// Only sets the volatile flag. The walking thread stops at its next flag check, not
        /// immediately.
        /// </summary>
        public void stopEnumeration()
        {
            Logger.ServerReports.InfoFormat("stopping thread");
            stopFlag = true;
        }
    }
}
