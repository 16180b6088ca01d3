namespace Nordalix.AutoUpdate
{
    using System.Threading;

    /// <summary>
    /// Class that represents the parameters passed to the background thread.
    /// </summary>
    public class BackgroundThreadParameters
    {
        /// <summary>
        /// Gets or sets the Cancellation token.
        /// </summary>
        /// <value>The cancellation token.</value>
        public CancellationToken CancellationToken { get; set; }
    }
}
