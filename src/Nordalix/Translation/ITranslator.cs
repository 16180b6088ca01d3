namespace Nordalix.Translation
{
	/// <summary>
	/// Provides the UI text in the user's language.
	/// </summary>
	public interface ITranslator
	{
		/// <summary>
		/// Gets the text of a key, or the key itself when there is no text for it.
		/// </summary>
		string GetString(string key);
	}
}
