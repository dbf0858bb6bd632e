/*
 * Lists match operations with explicit values 1 to 9, so the default 0 names none.
 */
namespace Agent.Constants
{
    public enum Operations
    {
        IsEqual= 1,
        NotEqual = 2,
        Contains = 3,
        DoesNotContain = 4,
        StartsWith = 5,
        DoesNotStartWith = 6,
        EndsWith = 7,
        DoesNotEndWith = 8,
        MatchesRegex = 9
    }
}
