namespace BrivoRix.Common
{
    /// <summary>
    /// One start-up step; EvritraAdaptiveModesInitialization runs a list of these in order.
    /// </summary>
    public interface IEvritraAdaptiveModesInitialization
    {
        void Execute();
    }
}
