namespace Velleza.net
{
	using System;
	using System.Net.Http;
	using System.Threading.Tasks;

	public static class Http
	{
		static readonly HttpClient _client = new HttpClient();

		/// <summary>
		/// Downloads url as T (byte[] or string) off the game thread, then calls onComplete on the
		/// game thread with the body, or with null when the request fails. A protocol-relative url
		/// ("//host/...") goes over https.
		/// </summary>
		public static void load<T>(string url, Action<T> onComplete) where T : class
		{
			if (url.StartsWith("//"))
				url = "https:" + url;
			Task.Run(async () =>
			{
				T result = null;
				try
				{
					if (typeof(T) == typeof(byte[]))
						result = await _client.GetByteArrayAsync(url) as T;
					else
						result = await _client.GetStringAsync(url) as T;
				}
				catch (Exception)
				{
				}
				Threading.RunOnGameThread(() => onComplete(result));
			});
		}
	}
}
