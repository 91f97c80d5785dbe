namespace RalviNor.App
{
    /// <summary>
    /// None is last with value 3; a default-initialized value selects RalviNor, not silence.
    /// </summary>
    public enum StartSound
    {
        RalviNor = 0,
        Soft = 1,
        Click = 2,
        None = 3,
    }
}
