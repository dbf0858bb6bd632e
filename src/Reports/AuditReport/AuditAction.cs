using System;
using System.Collections.Generic;
using System.Linq;

namespace Agent.Reports.AuditReport
{
    public static class AuditAction
    {
        private static string RecycleBinFolderName;

        private static List<String> ChkModifyList;

        public static void setRecycleBinFolderName(string folderName) 
        {
            AuditAction.RecycleBinFolderName = folderName;
        }

        static AuditAction() 
        {
            AuditAction.RecycleBinFolderName = "\\$RECYCLE.BIN\\";
            ChkModifyList = new List<String>() { ".docx", ".doc", ".xlsx", ".xls", ".pptx", ".ppt", ".one" };
        }

        public static bool Validate(Agent.ProcessMonitor.Event evt)
        {
            bool result = false;
            result = DirectEvent(evt);
            if (!result)
            {
                result = FileMovedOrRenamed(evt);
            }
            return result;
        }

        private static bool DirectEvent(Agent.ProcessMonitor.Event evt)
        {
            bool result = false;
            long accessType = (long)evt.eventMap["AccessType"];
            switch (accessType)
            {
                case 2L:
                    evt.eventMap["ActionID"] = 2L;
                    result = true;
                    break;
                case 1L:
                    evt.eventMap["ActionID"] = 1L;
                    result = true;
                    break;
                case 4L:
                    evt.eventMap["ActionID"] = 3L;
                    result = true;
                    break;
                case 512L:
                    if (3 == ((long)evt.eventMap["ElevationType"]))
                    {
                        result = false;
                    }
                    else
                    {
                        evt.eventMap["ActionID"] = 11L;
                        result = true;
                    }
                    break;
                case 1024L:
                    if (3 == ((long)evt.eventMap["ElevationType"]))
                    {
                        result = false;
                    }
                    else
                    {
                        evt.eventMap["ActionID"] = 12L;
                        result = true;
                    }
                    break;
                case 2048L:
                    if(3 == ((long)evt.eventMap["ElevationType"]))
                    {
                        result = false;
                    }
                    else
                    {
                        evt.eventMap["ActionID"] = 13L;
                        result = true;
                    }
                    break;
                case 64L:
                    evt.eventMap["ActionID"] = 7L;
                    result = true;
                    break;
                case 128L:
                    evt.eventMap["ActionID"] = 8L;
                    result = true;
                    break;
                case 256L:
                    evt.eventMap["ActionID"] = 9L;
                    result = true;
                    break;
                case 16L:
                    evt.eventMap["ActionID"] = 10L;
                    result = true;
                    break;
                case 32L:
                    evt.eventMap["ActionID"] = 6L;
                    result = true;
                    break;
            }
            return result;
        }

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

            if (accessType == 8L)
            {
                string sourcefileName = (string)evt.eventMap["NewFileName"];
                string destinationfileName = (string)evt.eventMap["OldFileName"];
                if (!(sourcefileName.Equals(destinationfileName, StringComparison.OrdinalIgnoreCase)))
                {
                    string srcFileName = sourcefileName.Substring(sourcefileName.LastIndexOf('\\') + 1);
                    string dstFileName = destinationfileName.Substring(destinationfileName.LastIndexOf('\\') + 1);
                    string srcFolderName = sourcefileName.Substring(0, sourcefileName.LastIndexOf('\\') + 1);
                    string dstFolderName = destinationfileName.Substring(0, destinationfileName.LastIndexOf('\\') + 1);

                    if (srcFolderName.Equals(dstFolderName, StringComparison.OrdinalIgnoreCase) && !(srcFileName.Equals(dstFileName, StringComparison.OrdinalIgnoreCase)))
                    {
                        evt.eventMap["ActionID"] = 5L;
                        result = true;

                        if (sourcefileName.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                        {
                            foreach (string file in ChkModifyList)
                            {
                                if (destinationfileName.EndsWith(file, StringComparison.OrdinalIgnoreCase))
                                {
                                    result = true;
                                    evt.eventMap["ActionID"] = 2L;
                                    evt.eventMap["NewFileName"] = evt.eventMap["OldFileName"];
                                    evt.eventMap["NewSharePath"] = evt.eventMap["OldSharePath"];
                                    break;
                                }
                            }
                        }

                        if (!(evt.FileTypeExtension()).Equals(evt.newFileTypeExtension()))
                        {
                            evt.eventMap["ActionID"] = 15L;
                        }

                    }
                    else
                    {
                        evt.eventMap["ActionID"] = 4L;
                        if (sourcefileName.ToLower().Contains(RecycleBinFolderName.ToLower()))
                        {
                            evt.eventMap["ActionID"] = 3L;
                            evt.eventMap["NewFileName"] = evt.eventMap["OldFileName"];
                            evt.eventMap["NewSharePath"] = evt.eventMap["OldSharePath"];
                        }
                        else if (destinationfileName.ToLower().Contains(RecycleBinFolderName.ToLower()))
                        {
                            evt.eventMap["ActionID"] = 14L;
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
