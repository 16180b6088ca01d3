/*
 * Carries the cancellation token handed to a background thread.
 */
using System.Threading;

namespace Nordalix.AutoUpdate
{
    public class BackgroundThreadParameters
    {
        public CancellationToken CancellationToken { get; set; }
    }
}
