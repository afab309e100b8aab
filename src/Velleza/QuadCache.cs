/*
 * Recycles Quad arrays through a shared Bag used as a stack: Get pops one and grows it with
 * Array.Resize when it is shorter than size, so results can be longer than asked, and Release
 * keeps at most 4096.
 */
using Velleza;
using System;

namespace Velleza
{
    /// <summary>
    /// shared cache for arrays of quads.
    /// </summary>
    public static class QuadCache
    {
        static Bag<Quad[]> _cache = new Bag<Quad[]>(4096);

        public static Quad[] Get(int size)
        {
            var popped = _cache.Pop();

            if (popped == null)
                return new Quad[size];

            if (popped.Length < size)
                Array.Resize(ref popped, size);

            return popped;
        }

        public static void Release(Quad[] quads)
        {
            if (quads != null && _cache.Count < 4096)
                _cache.Add(quads);
        }
    }
}
