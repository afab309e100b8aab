namespace Velleza
{
	/// <summary>
	/// Text lookup by key. The game ships no string table, so a key is shown as it is.
	/// </summary>
	public static class Locale
	{
		public static string get(string key)
		{
			return key;
		}
	}
}
