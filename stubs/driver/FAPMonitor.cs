// Stand-in for FAPMonitor.sys, the Windows file-system driver binary, laid in ..\lib\UNIX: only its file
// version, which FsMonitorService compares with the installed driver's version before (re)installing it.
[assembly: System.Reflection.AssemblyFileVersion("4.3.0.2")]
