using System.Collections.Generic;
using Android.Media;

namespace Velleza
{
    /// <summary>
    /// Plays sound effects (paths under the Assets folder) through the device's SoundPool; each
    /// effect is loaded once, when it is first played.
    /// </summary>
    public static class AudioManager
    {
        private static SoundPool _pool;
        private static readonly Dictionary<string, int> _sounds = new Dictionary<string, int>();

        public static void PlayEffect(string path)
        {
            if (_pool == null)
                _pool = new SoundPool.Builder().SetMaxStreams(4).Build();
            int id;
            if (!_sounds.TryGetValue(path, out id))
                _sounds[path] = id = _pool.Load(path, 1);
            _pool.Play(id, 1, 1, 1, 0, 1);
        }
    }
}
