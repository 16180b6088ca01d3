/*
 * Event data for update events; Update is set only in the constructor and may be null.
 */
namespace Nordalix.AutoUpdate
{
	using System;

	public class UpdateAvailableEventArgs : EventArgs
	{
		public Update Update { get; private set; }

		public UpdateAvailableEventArgs(Update update)
		{
			Update = update;
		}
	}
}
