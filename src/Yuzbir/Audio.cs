/*
 * Wraps AudioManager.PlayEffect with fixed effect paths for game events. The stone throw and stone
 * pick sounds each choose one of three numbered variants from one shared Random.
 */
using System;
using Velleza;

namespace Yuzbir
{
	public class Audio
	{
		public static Random _random = new Random();
		public static void ButtonClick()
        {
            AudioManager.PlayEffect("new/click.mp3");
        }

        public static void StoneThrowFull()
        {
            // _random.Next(1, 4) returns 1, 2 or 3, so a call plays e.g.
            // new/thrownstone-full2.mp3.
            AudioManager.PlayEffect("new/thrownstone-full" + _random.Next(1, 4) + ".mp3");
        }

        public static void StoneThrowEmpty()
        {
            AudioManager.PlayEffect("new/throwstone-empty" + _random.Next(1, 4) + ".mp3");
        }

        public static void StonePick()
        {
            AudioManager.PlayEffect("new/pickstone" + _random.Next(1, 4) + ".mp3");
        }

        public static void StoneShuffle()
        {
            AudioManager.PlayEffect("new/shuffle.mp3");
        }

        public static void GameStart()
        {
            AudioManager.PlayEffect("game_start.mp3");
        }

        public static void OutOfTime()
        {
            AudioManager.PlayEffect("outoftime.mp3");
        }

        /// <summary>
        /// Plays any effect path the caller passes, unchanged.
        /// </summary>
        public static void Play(string sound)
        {
            AudioManager.PlayEffect(sound);
        }
	}
}
