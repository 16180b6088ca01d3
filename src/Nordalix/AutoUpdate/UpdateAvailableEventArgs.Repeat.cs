/*
 * Event data naming the update concerned; it is null when a forced check found nothing.
 */
using System;

namespace Nordalix.AutoUpdate
{
    public class UpdateAvailableEventArgs : EventArgs
    {
        public Update Update { get; private set; }

        public UpdateAvailableEventArgs(Update update)
        {
            this.Update = update;
        }
    }
}
