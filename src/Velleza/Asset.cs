using System.IO;
using Android.App;

namespace Velleza
{
    public static class Asset
    {
        /// <summary>
        /// Reads an asset as byte[] or string (UTF-8); null when there is no such asset.
        /// </summary>
        public static T Load<T>(string path)
        {
            try
            {
                using (var stream = Application.Context.Assets.Open(path))
                {
                    if (typeof(T) == typeof(string))
                        return (T)(object)new StreamReader(stream).ReadToEnd();
                    var bytes = new MemoryStream();
                    stream.CopyTo(bytes);
                    return (T)(object)bytes.ToArray();
                }
            }
            catch (IOException)
            {
                return default(T);
            }
        }
    }
}
