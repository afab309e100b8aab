namespace Velleza
{
	/// <summary>
	/// Arguments of the layout opened last with arguments (XmlLoader.loadFromAsset(path, args));
	/// they stay until the next layout is opened with arguments.
	/// </summary>
	public static class Script
	{
		internal static object[] args = new object[0];

		/// <summary>
		/// The i-th argument, or null when fewer were given.
		/// </summary>
		public static object Arg(int i)
		{
			return i < args.Length ? args[i] : null;
		}
	}
}
