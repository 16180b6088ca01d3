namespace Nordalix.AutoUpdate.Logging
{
	/// <summary>
	/// A logger; the message is a format string for the values.
	/// </summary>
	public interface ILogger
	{
		void Debug(string message, params object[] values);

		void Info(string message, params object[] values);

		void Warn(string message, params object[] values);

		void Error(string message, params object[] values);

		void Fatal(string message, params object[] values);
	}
}
