/*
 * Names the Windows directory bit of a file attribute mask for bitwise tests.
 */
namespace Agent.Constants
{
   public static class FileAttribute
    {
       public const int FILE_ATTRIBUTE_DIRECTORY = 16; //0x00000010
    }
}
