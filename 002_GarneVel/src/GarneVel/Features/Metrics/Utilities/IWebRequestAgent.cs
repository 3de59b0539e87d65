using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace GarneVel.Features.Metrics.Utilities
{
    /// <summary>Posts metrics; answers the reason phrase of a success and the status code (-1 with no response).</summary>
    public interface IWebRequestAgent
    {
        Task<Tuple<string, int>> PostAsync(Uri url, StringContent content, CancellationToken cancellationToken);
    }
}
