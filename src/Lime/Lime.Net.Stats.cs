namespace Lime.Net.Stats
{
    /// <summary>
    /// The host's provider of usage statistics; it traces each event it is sent.
    /// </summary>
    public class StatsProvider : IStatsProvider
    {
        /// <summary>
        /// Sends one event, given as "name;category;key=value;...".
        /// </summary>
        public virtual void SendStatEvent(string Event)
        {
            System.Diagnostics.Trace.WriteLine("Stat event: " + Event);
        }
    }
}
