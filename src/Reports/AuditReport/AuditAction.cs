/*
 * Classifies a monitored file event by writing an ActionID into its eventMap and returning whether
 * the event is reported. Validate tries a direct mapping from AccessType first and falls back to
 * the move-or-rename analysis only when that mapping yields false. The rename analysis turns a
 * rename from a listed Office extension to a .tmp name into a modification. It also turns moves
 * into or out of the RecycleBinFolderName path into deletions or restores. The folder name and the
 * extension list are static state shared by all calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Agent.Constants;

namespace Agent.Reports.AuditReport
{
    public static class AuditAction
    {
        /// <summary>
        /// Matched as a substring of full paths, ignoring case, in FileMovedOrRenamed. It starts as
        /// RecycleBin.FolderName2008R2 and is replaced by setRecycleBinFolderName, which must not
        /// be given null because ToLower is called on it.
        /// </summary>
        private static string RecycleBinFolderName;

        /// <summary>
        /// Extensions, compared ignoring case, that an old name must end with for a rename to a
        /// .tmp name to count as a modification.
        /// </summary>
        private static List<String> ChkModifyList;

        public static void setRecycleBinFolderName(string folderName) 
        {
            AuditAction.RecycleBinFolderName = folderName;
        }

        static AuditAction() 
        {
            AuditAction.RecycleBinFolderName = RecycleBin.FolderName2008R2;
            ChkModifyList = new List<String>() { ".docx", ".doc", ".xlsx", ".xls", ".pptx", ".ppt", ".one" };
        }

        /// <summary>
        /// Returns false and leaves ActionID unset when neither step recognises the event. A deny
        /// event under a limited token also reaches FileMovedOrRenamed, which returns false because
        /// its AccessType is not MoveOrRename.
        /// </summary>
        public static bool Validate(Agent.ProcessMonitor.Event evt)
        {
            bool result = DirectEvent(evt);
            if (!result)
            {
                result = FileMovedOrRenamed(evt);
            }
            return result;
        }

        /// <summary>
        /// AccessType, and ElevationType in the deny cases, must be stored as boxed longs or the
        /// casts throw. Any AccessType without a case here, including MoveOrRename, returns false.
        /// </summary>
        private static bool DirectEvent(Agent.ProcessMonitor.Event evt)
        {
            bool result = false;
            long accessType = (long)evt.eventMap["AccessType"];
            switch (accessType)
            {
                case AccessType.Write:
                    evt.eventMap["ActionID"] = ActionConstant.FILE_FOLDER_MODIFIED;
                    result = true;
                    break;
                case AccessType.Create:
                    evt.eventMap["ActionID"] = ActionConstant.FILE_FOLDER_CREATED;
                    result = true;
                    break;
                case AccessType.Delete:
                    evt.eventMap["ActionID"] = ActionConstant.FILE_FOLDER_DELETED;
                    result = true;
                    break;
                case AccessType.ReadDeny:
                    // A denied access under a limited elevation token is dropped, and any other
                    // elevation type is reported as a failed read; the write-deny and delete-deny
                    // cases below follow the same rule.
                    if ((long)ElevationTypeEnum.TokenElevationTypeLimited == ((long)evt.eventMap["ElevationType"]))
                    {
                        result = false;
                    }
                    else
                    {
                        evt.eventMap["ActionID"] = ActionConstant.FILE_FOLDER_READ_FAILED;
                        result = true;
                    }
                    break;
                case AccessType.WriteDeny:
                    if ((long)ElevationTypeEnum.TokenElevationTypeLimited == ((long)evt.eventMap["ElevationType"]))
                    {
                        result = false;
                    }
                    else
                    {
                        evt.eventMap["ActionID"] = ActionConstant.FILE_FOLDER_WRITE_FAILED;
                        result = true;
                    }
                    break;
                case AccessType.DeleteDeny:
                    if ((long)ElevationTypeEnum.TokenElevationTypeLimited == ((long)evt.eventMap["ElevationType"]))
                    {
                        result = false;
                    }
                    else
                    {
                        evt.eventMap["ActionID"] = ActionConstant.FILE_FOLDER_DELETE_FAILED;
                        result = true;
                    }
                    break;
                case AccessType.PermissionChange:
                    evt.eventMap["ActionID"] = ActionConstant.FILE_FOLDER_PERMISSION_CHANGE;
                    result = true;
                    break;
                case AccessType.OwnerChange:
                    evt.eventMap["ActionID"] = ActionConstant.FILE_FOLDER_OWNER_CHANGE;
                    result = true;
                    break;
                case AccessType.SaclChange:
                    evt.eventMap["ActionID"] = ActionConstant.FILE_FOLDER_SACL_CHANGE;
                    result = true;
                    break;
                case AccessType.Read:
                    evt.eventMap["ActionID"] = ActionConstant.FILE_FOLDER_READ;
                    result = true;
                    break;
                case AccessType.Overwrite:
                    evt.eventMap["ActionID"] = ActionConstant.FILE_FOLDER_OVERWRITTEN;
                    result = true;
                    break;
            }
            return result;
        }

        /// <summary>
        /// Reads NewFileName for every event that reaches here, not only moves, so it must be a
        /// non-null string. A leading \??\ is cut off and stored back, so \??\C:\d\a.txt becomes
        /// C:\d\a.txt.
        /// </summary>
        private static bool FileMovedOrRenamed(Agent.ProcessMonitor.Event evt)
        {
            bool result = false;
            long accessType = (long)evt.eventMap["AccessType"];
            String newfilename = (String)evt.eventMap["NewFileName"];
            if (newfilename.StartsWith("\\??\\")) 
            {
                newfilename = newfilename.Substring(4);
                evt.eventMap["NewFileName"] = newfilename;
            }

            if (accessType == AccessType.MoveOrRename)
            {
                // Despite the names, sourcefileName holds the new path and destinationfileName the
                // old one. Paths that differ only in case, such as a.txt renamed to A.txt, return
                // false with no ActionID.
                string sourcefileName = (string)evt.eventMap["NewFileName"];
                string destinationfileName = (string)evt.eventMap["OldFileName"];
                if (!(sourcefileName.Equals(destinationfileName, StringComparison.OrdinalIgnoreCase)))
                {
                    string srcFileName = sourcefileName.Substring(sourcefileName.LastIndexOf('\\') + 1);
                    string dstFileName = destinationfileName.Substring(destinationfileName.LastIndexOf('\\') + 1);
                    // Folder parts keep their trailing backslash, and file parts are whatever
                    // follows the last backslash. A path with no backslash gives an empty folder
                    // and uses the whole path as the file name.
                    string srcFolderName = sourcefileName.Substring(0, sourcefileName.LastIndexOf('\\') + 1);
                    string dstFolderName = destinationfileName.Substring(0, destinationfileName.LastIndexOf('\\') + 1);

                    // The same folder with a different file name is a rename, for example
                    // C:\d\a.txt to C:\d\b.txt. Because the full paths already differ, a different
                    // folder always leads to the move branch.
                    if (srcFolderName.Equals(dstFolderName, StringComparison.OrdinalIgnoreCase) && !(srcFileName.Equals(dstFileName, StringComparison.OrdinalIgnoreCase)))
                    {
                        evt.eventMap["ActionID"] = ActionConstant.FILE_FOLDER_RENAMED;
                        result = true;

                        // When the new name ends in .tmp and the old name has a listed extension,
                        // for example report.docx renamed to ~x.tmp, the event becomes a
                        // modification of the old path. The new name and new share path are
                        // overwritten with the old ones.
                        if (sourcefileName.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                        {
                            foreach (string file in ChkModifyList)
                            {
                                if (destinationfileName.EndsWith(file, StringComparison.OrdinalIgnoreCase))
                                {
                                    result = true;
                                    evt.eventMap["ActionID"] = ActionConstant.FILE_FOLDER_MODIFIED;
                                    evt.eventMap["NewFileName"] = evt.eventMap["OldFileName"];
                                    evt.eventMap["NewSharePath"] = evt.eventMap["OldSharePath"];
                                    break;
                                }
                            }
                        }

                        // This check runs last, so a differing extension overrides both the rename
                        // and the modification set above.
                        if (!(evt.FileTypeExtension()).Equals(evt.newFileTypeExtension()))
                        {
                            evt.eventMap["ActionID"] = ActionConstant.FILETYPE_EXTENSION_CHANGE;
                        }

                    }
                    else
                    {
                        // The new path is tested first, so a pair in which both paths contain the
                        // folder name counts as deleted. Deletion copies the old path over the new
                        // one, and restore copies the new path over the old one.
                        evt.eventMap["ActionID"] = ActionConstant.FILE_FOLDER_MOVED;
                        if (sourcefileName.ToLower().Contains(RecycleBinFolderName.ToLower()))
                        {
                            evt.eventMap["ActionID"] = ActionConstant.FILE_FOLDER_DELETED;
                            evt.eventMap["NewFileName"] = evt.eventMap["OldFileName"];
                            evt.eventMap["NewSharePath"] = evt.eventMap["OldSharePath"];
                        }
                        else if (destinationfileName.ToLower().Contains(RecycleBinFolderName.ToLower()))
                        {
                            evt.eventMap["ActionID"] = ActionConstant.FILE_FOLDER_RESTORED;
                            evt.eventMap["OldFileName"] = evt.eventMap["NewFileName"];
                            evt.eventMap["OldSharePath"] = evt.eventMap["NewSharePath"];
                        }
                        result = true;
                    }
                }
            }
            return result;
        }
    }
}
