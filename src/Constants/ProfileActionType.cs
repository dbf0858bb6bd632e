/*
 * Lists profile actions; UpdateAll is 0, so it is the default value.
 */
namespace Agent.Constants
{
   public enum ProfileActionType
    {
       UpdateAll = 0,
       Update = 1,
       Disable = 2,
       Delete = 3,
    }
}
