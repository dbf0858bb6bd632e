/*
 * Lists file criteria numbered from 1, so the default value 0 matches no member.
 */
namespace Agent.Constants
{
   public enum FileInfoType
    {
       created_before=1,
     accessed_before=2,
     modified_before=3,
     larger_than=4,
     media_file=5,
     hidden=6,
    }
}
