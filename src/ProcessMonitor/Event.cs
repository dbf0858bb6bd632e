/*
 * Wraps one file-system event as a Hashtable of properties keyed by name, with accessors that pull
 * out paths, file names, extensions and the user SID. Clone gives each consumer its own map, so
 * adding or removing keys does not affect the original, while the value objects stay shared.
 */
using System;
using System.Collections;
using Agent.Log;
using Agent.Common;

namespace Agent.ProcessMonitor
{

   public class Event
   {
       /// <summary>
       /// Hashtable.Clone is shallow: a value object changed in place is seen by both events, but
       /// entries added or removed are not.
       /// </summary>
       public Event Clone()
       {
           return new Event((Hashtable)eventMap.Clone());
       }

       public Hashtable eventMap = new Hashtable();

       /// <summary>
       /// Accessors look entries up by member name, e.g. EventProperties.UserSID.ToString() gives
       /// the key "UserSID"; the numeric values play no part in those lookups.
       /// </summary>
       public enum EventProperties
       {
           ProcessID = 0,
           ThreadID = 1,
           AccessMask = 2,
           AccessType = 3,
           IrpFlags = 4,
           Flags = 5,
           FileAttributes = 6,
           Status = 7,
           CallbackMajorID = 8,
           CallbackMinorID = 9,
           TokenSource = 10,
           IsSuccessEvent = 11,
           IsFileNameAvailable = 12,
           IsValid = 13,
           IsRename = 14,
           IsDelete = 15,
           IsDirectory = 16,
           CreationTime = 17,
           LastAccessTime = 18,
           LastWriteTime = 19,
           OriginatingTime = 20,
           CompletionTime = 21,
           UserSID = 22,
           CurrentFileName = 23,
           OldFileName = 24,
           ProcessName = 25,
           ActionID = 26,
           ActionString = 27,
           CurrentSharePath = 28,
           OldSharePath = 29,
           FolderID = 30,
           ProfileID = 31,
           ProfileType = 32,
           IsEmailNotificationEnabled = 33,
           Severity = 34,
           FileType = 35,
           ServerID = 36,
           ClusterEvent = 37,
           

       };

       public Event(Hashtable _eventMap)
       {
           eventMap = _eventMap;
       }

       /// <summary>
       /// Reads the "NewFileName" entry and keeps the text after the last backslash:
       /// "C:\data\a.txt" gives "a.txt", and a path with no backslash is returned whole, since
       /// LastIndexOf gives -1 and plus one is 0. A missing entry throws NullReferenceException.
       /// </summary>
       public string CurrentFileName()
       {
           string currentFile = (string)eventMap["NewFileName"];
           string currentFileName = currentFile.Substring(currentFile.LastIndexOf('\\') + 1);
           return currentFileName;
       }
       public string LocalPath()
       {
           string localPath = (string)eventMap[EventProperties.OldFileName.ToString()];

           return localPath;
       }

       public string FileFolderName()
       {
            return OldFileName();
       }

       /// <summary>
       /// Same trimming as CurrentFileName, applied to the OldFileName entry; LocalPath returns
       /// that entry untrimmed.
       /// </summary>
       public string OldFileName()
       {
           string localPath = (string)eventMap[EventProperties.OldFileName.ToString()];
           string localPathName = localPath.Substring(localPath.LastIndexOf('\\') + 1);
           return localPathName;
       }

       public string ImageFileName()
       {
           return (string)eventMap["ImageFileName"];
       }

       /// <summary>
       /// Takes the text after the last dot of the old file name, so "report.tar.gz" gives "gz" and
       /// a name without a dot gives an empty string; newFileTypeExtension does the same with the
       /// new file name.
       /// </summary>
       public string FileTypeExtension()
       {
           string fileFolderName = OldFileName();

           string fileTypeExtension = "";
           try
           {
               if (fileFolderName.Contains("."))
               {
                   fileTypeExtension = fileFolderName.Substring(fileFolderName.LastIndexOf('.') + 1);
               }
           }
           catch (Exception)
           {

               Logger.Event.ErrorFormat("old file name has no extension");
           }
           return fileTypeExtension;
       }

       public string newFileTypeExtension()
       {
           string fileFolderName = CurrentFileName();
           string fileTypeExtension = "";
           try
           {
               if (fileFolderName.Contains("."))
               {
                   fileTypeExtension = fileFolderName.Substring(fileFolderName.LastIndexOf('.') + 1);
               }
           }
           catch (Exception)
           {

               Logger.Event.ErrorFormat("new file name has no extension");
           }
           return fileTypeExtension;
       }

       public string UserSID()
       {
           return (string)eventMap[EventProperties.UserSID.ToString()];
       }

       /// <summary>
       /// Counts an event as a system event when its SID is missing or equals S-1-5-18, the
       /// LocalSystem account, compared case-insensitively.
       /// </summary>
       public bool IsSystemEvent()
       {
           string systemSID = "S-1-5-18";
           bool isSystemEvent = false;
          
           string sid = (string)eventMap[EventProperties.UserSID.ToString()];
           if (sid == null || sid.Equals(systemSID, StringComparison.OrdinalIgnoreCase))
           {
               isSystemEvent = true;

               Logger.Event.InfoFormat("System Event : OldFileName : " + eventMap[EventProperties.OldFileName.ToString()]);
           }
           return isSystemEvent;
       }
   }
}
