/*
 * Static pointer hub: dispatchPointer records the latest position, then passes the action code
 * (PointerDown, PointerMove or PointerUp) and the coordinates to each registered listener in
 * registration order.
 */
using System;
using System.Collections.Generic;

namespace Velleza
{
	public static class Input
	{
		public const int PointerDown = 0;
		public const int PointerMove = 1;
		public const int PointerUp = 2;

		public static float pointerX { get; internal set; }
		public static float pointerY { get; internal set; }

		static List<Action<int,float,float>> pointerListeners = new List<Action<int, float,float>>();

		public static void addPointerListener(Action<int,float,float> listener)
		{
			// A delegate already registered is not added a second time.
			if (!pointerListeners.Contains(listener))
			{
				pointerListeners.Add(listener);
			}
		}

		public static void dispatchPointer(int action, float x, float y)
		{
			pointerX = x;
			pointerY = y;
			foreach (var listener in pointerListeners)
			{
				listener(action, x, y);
			}
		}
	}
}
