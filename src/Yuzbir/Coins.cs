/*
 * Shows coin changes as a popup, one change at a time. Update queues each change and opens the
 * popup only when no Coins sprite is on the stage. Start copies the head of the queue into the
 * static bindings and adds the popup layout to the stage. The queue moves on only when Finish is
 * called, which drops the head and starts the next entry.
 */
using System.Collections.Generic;
using Velleza;
using Calrario;
using Calrario.Model;

namespace Yuzbir
{
	public class Coins : UISprite, IBindingContext
	{
		public static Binding NewCoins = new Binding();
		public static Binding OldCoins = new Binding();
		public static Binding Amount = new Binding();
		public static Binding Reason = new Binding();
		public static Binding Icon = new Binding();

		private static readonly List<Dynamic> queue = new List<Dynamic>();

		public static void Update(long newcoins, long oldcoins, string reason = "bonus", long diff = 0)
		{
			// A positive diff overrides the caller's values: with myMoney 500 and diff 100,
			// oldcoins becomes 400 and newcoins 500.
			if(diff > 0) {
				newcoins = GlobalModel.myMoney;
				oldcoins = newcoins - diff;
			}

			queue.Add(new Dynamic{
				{"newcoins", newcoins},
				{"oldcoins", oldcoins},
				{"reason", reason}
			});

			Coins sprite = Stage2D.I.GetChild<Coins>();
			// While a popup is on the stage, the new entry waits in the queue for Finish.
			if (sprite == null && queue.Count > 0)
			{
				Start();
			}
		}
		
		private static void Start()
		{
			// The bindings must be set before the layout loads.
			SetBindings(queue[0].ToLong("newcoins"), queue[0].ToLong("oldcoins"), queue[0].ToString("reason"));
			Sprite2D sprite = XmlLoader.loadFromAsset("layout/coins.update.xml");
			Stage2D.I.AddChild(sprite);
		}
		
		private static void SetBindings(long newcoins, long oldcoins, string reason)
		{
			NewCoins.Value = newcoins;
			OldCoins.Value = oldcoins;
			// Amount is the signed change, e.g. 500 - 400 = 100.
			Amount.Value = newcoins - oldcoins;
			Reason.Value = reason;
		}
		
		/// <summary>
		/// Removes the entry just shown, then shows the next one if any remain.
		/// </summary>
		public static void Finish()
		{
			if (queue.Count > 0)
			{
				queue.RemoveAt(0);
			}
			
			if (queue.Count > 0)
			{
				Start();
			}
		}
	}
}
