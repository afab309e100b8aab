namespace Velleza.util
{
	public class Crypto
	{
		public class MD5
		{
			private readonly byte[] _bytes;

			public MD5(byte[] bytes)
			{
				_bytes = bytes;
			}

			/// <summary>
			/// The digest as 32 lowercase hex digits.
			/// </summary>
			public string getMD5()
			{
				return System.Convert.ToHexStringLower(System.Security.Cryptography.MD5.HashData(_bytes));
			}
		}
	}
}
