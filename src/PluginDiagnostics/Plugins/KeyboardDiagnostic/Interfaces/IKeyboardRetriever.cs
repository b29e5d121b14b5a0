using Torritix.TechHub.Common;

namespace Torritix.TechHub.Plugins
{
    /// <summary>
    /// Source of keyboard telemetry records; the token lets callers stop collection early.
    /// </summary>
    public interface IKeyboardRetriever
    {
        /// <summary>
        /// Collecting the telemetry data of the connected keyboard.
        /// </summary>
        /// <returns>The list of connected keyboard's telemetry data.</returns>
        List<CommodityDataCommonFormat> CollectData(System.Threading.CancellationToken cancellationToken);
    }
}
