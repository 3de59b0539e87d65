namespace GenericMessagingPlugin.Utilities
{
    /// <summary>Device filters and hypothesis groups, as the service calculates them.</summary>
    internal interface IDeviceFilterHelper
    {
        bool CalcFilter(string filter);

        string GetHypothesisGroup(string group);
    }
}
