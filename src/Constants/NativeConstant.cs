/*
 * Holds the Win32 error code 1060, returned when a named service is not installed.
 */
namespace Agent.Constants
{
  public static class NativeConstant
    {
     public const int ERROR_SERVICE_DOES_NOT_EXIST=1060;
 
    }
}
