namespace Agent.Constants
{
    /// <summary>
    /// Numbering starts at 1, so Full is 2, Limited is 3, and 0 is unnamed.
    /// </summary>
    public enum ElevationTypeEnum : int
    {
        TokenElevationTypeDefault = 1,
        TokenElevationTypeFull,
        TokenElevationTypeLimited
    }
}
