// Stands in for Android.Media.SoundPool, the device's player of short sound effects: it keeps the
// path of each loaded sound and prints one line for each sound it is asked to play.
using System;
using System.Collections.Generic;

namespace Android.Media
{
    public class SoundPool
    {
        readonly List<string> _paths = new List<string>();

        public class Builder
        {
            public Builder SetMaxStreams(int maxStreams) { return this; }
            public SoundPool Build() { return new SoundPool(); }
        }

        /// <summary>
        /// The sound's id (from 1).
        /// </summary>
        public int Load(string path, int priority)
        {
            _paths.Add(path);
            return _paths.Count;
        }

        /// <summary>
        /// The stream's id, 0 for an unknown sound.
        /// </summary>
        public int Play(int soundId, float leftVolume, float rightVolume, int priority, int loop, float rate)
        {
            if (soundId < 1 || soundId > _paths.Count)
                return 0;
            Console.WriteLine("[SoundPool] play " + _paths[soundId - 1]);
            return soundId;
        }
    }
}
