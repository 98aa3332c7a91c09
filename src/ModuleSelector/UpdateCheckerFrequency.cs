namespace Renmeza.Torridon.ModuleSelector
{
    /// <summary>
    /// How often newly found modules are checked for firmware updates.
    /// </summary>
    public enum UpdateCheckerFrequency
    {
        Always,
        Daily,
        Never
    }
}
