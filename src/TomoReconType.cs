namespace NovelReconManagerBus
{
    /// <summary>
    /// The Tomo reconstruction types, each with its own queue and task limit.
    /// </summary>
    public enum TomoReconType
    {
        Tomo_FBP,
        Tomo_OSEM
    }
}
