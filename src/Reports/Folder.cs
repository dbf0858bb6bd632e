/*
 * Declares Folder, a MonitorObject whose constructor hands its Hashtable to the base class.
 */
namespace Agent.Reports
{
    public class Folder : MonitorObject
    {
        public Folder(System.Collections.Hashtable folderInfo)
            : base(folderInfo)
        {
        }
    }
}
