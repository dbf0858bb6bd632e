/*
 * Lists server report kinds; StorageReport, value 0, is the default.
 */
namespace Agent.Constants
{
    public enum ServerReportType
    {
        StorageReport = 0,
        FileInfoReport=1,
        FolderPermissions=2
    }
}
