/*
 * Tells audit profiles from alert profiles; AuditProfile, value 0, is the default.
 */
namespace Agent.Constants
{
  public  enum ProfileType
    {
      AuditProfile=0,
      AlertProfile=1
    }
}
