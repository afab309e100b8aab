using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Velleza
{
	/// <summary>
	/// Keys over time (ms) for a sprite's position offset (AnimX, AnimY), scale offset
	/// (AnimScale), Alpha and Visible. Between two keys a value moves with the later key's ease
	/// (linear when none); before a track's first key it is left alone, after its last key it
	/// stays; Visible takes the last key reached. In a layout:
	/// <code>
	/// &lt;Animation Name="Auth:Privacy,Auth:Show"&gt;
	///     &lt;Key Target="PrivacyPanel" Time="0" Visible="true" Alpha="0"/&gt;
	///     &lt;Key Target="PrivacyPanel" Time="300" Alpha="1" Y="0" Ease="backOut"/&gt;
	/// &lt;/Animation&gt;
	/// </code>
	/// Target is a Name inside the UISprite that owns the animation (none: that sprite).
	/// </summary>
	public class Animation
	{
		private const int X = 0, Y = 1, SCALE = 2, ALPHA = 3, VISIBLE = 4;

		private class Key
		{
			public float Time, Value;
			public Func<float, float> Ease;
		}

		private class Track
		{
			public string Target;
			public int Channel;
			public List<Key> Keys = new List<Key>();
		}

		/// <summary>
		/// Runs one play of an animation on the sprite it is added to.
		/// </summary>
		private class Run : Behaviour
		{
			public Animation Anim;
			public Sprite2D Target;
			public float Speed, Delay;

			public override bool Update(float time)
			{
				float t = (time - Delay) * Speed;
				if (t < 0)
					return true;
				Anim.Apply(Parent, Target, t);
				return t < Anim.Length;
			}
		}

		/// <summary>
		/// Platform time at which the animations played on a sprite end, for queued plays.
		/// </summary>
		private static readonly ConditionalWeakTable<Sprite2D, StrongBox<float>> _busyUntil = new ConditionalWeakTable<Sprite2D, StrongBox<float>>();

		private readonly List<Track> _tracks = new List<Track>();
		private int[] _building;

		/// <summary>
		/// One name or a comma list (UISprite.AddAnimation registers each).
		/// </summary>
		public string Name;
		public bool Enabled = true;

		/// <summary>
		/// As a sprite's ShowAnimation: false hides the sprite when it is first drawn, so the
		/// animation's keys show it.
		/// </summary>
		public bool VisibleOnShow = true;

		/// <summary>
		/// Time of the last key, in ms.
		/// </summary>
		private float Length
		{
			get
			{
				float length = 0;
				foreach (var track in _tracks)
					length = Math.Max(length, track.Keys[track.Keys.Count - 1].Time);
				return length;
			}
		}

		private void AddKey(string target, int channel, float time, float value, Func<float, float> ease)
		{
			Track track = _tracks.Find(t => t.Target == target && t.Channel == channel);
			if (track == null)
			{
				track = new Track { Target = target, Channel = channel };
				_tracks.Add(track);
			}
			int i = track.Keys.FindLastIndex(k => k.Time <= time) + 1;
			track.Keys.Insert(i, new Key { Time = time, Value = value, Ease = ease });
		}

		/// <summary>
		/// A layout key: &lt;Key Target Time X Y Scale Alpha Visible Ease/&gt;, where Ease names a
		/// curve of the Ease class.
		/// </summary>
		internal void AddKey(Xml key)
		{
			float time = key["Time"] == null ? 0 : float.Parse(key["Time"], CultureInfo.InvariantCulture);
			var easeField = key["Ease"] == null ? null : typeof(Ease).GetField(key["Ease"]);
			if (key["Ease"] != null && easeField == null)
				throw new ArgumentException("no Ease." + key["Ease"]);
			var ease = easeField == null ? null : (Func<float, float>)easeField.GetValue(null);
			string[] names = { "X", "Y", "Scale", "Alpha", "Visible" };
			for (int channel = X; channel <= VISIBLE; channel++)
			{
				string v = key[names[channel]];
				if (v != null)
					AddKey(key["Target"], channel, time, channel == VISIBLE ? ((bool)XmlLoader.To(v, typeof(bool)) ? 1 : 0) : float.Parse(v, CultureInfo.InvariantCulture), ease);
			}
		}

		/// <summary>
		/// Following Key1/Key2 calls key AnimX and AnimY, until End.
		/// </summary>
		public Animation AnimPosition()
		{
			_building = new[] { X, Y };
			return this;
		}

		/// <summary>
		/// Following Key1/Key2 calls key AnimScale, until End.
		/// </summary>
		public Animation AnimScale()
		{
			_building = new[] { SCALE };
			return this;
		}

		/// <summary>
		/// A key of the current tracks: a for the first (AnimX, AnimScale), b for AnimY.
		/// </summary>
		public Animation Key2(float time, float a, float b, Func<float, float> ease = null)
		{
			for (int i = 0; i < _building.Length; i++)
				AddKey(null, _building[i], time, i == 0 ? a : b, ease);
			return this;
		}

		public Animation Key1(float time, float value, Func<float, float> ease = null)
		{
			return Key2(time, value, value, ease);
		}

		public Animation End()
		{
			_building = null;
			return this;
		}

		/// <summary>
		/// Shows the sprite while the keys so far run, and hides it at their end.
		/// </summary>
		public Animation Hide()
		{
			float end = Length;
			AddKey(null, VISIBLE, 0, 1, null);
			AddKey(null, VISIBLE, end, 0, null);
			return this;
		}

		/// <summary>
		/// Length in ms, the same for every sprite.
		/// </summary>
		public float Duration(Sprite2D sprite)
		{
			return Length;
		}

		/// <summary>
		/// Plays on sprite (targets by Name inside it; keys without Target move target, or sprite
		/// when null) at speed times normal; queue waits for the animations played on sprite to end.
		/// The state at time 0 is applied at once.
		/// </summary>
		public void Play(Sprite2D sprite, Sprite2D target = null, float speed = 1, bool queue = false)
		{
			float now = Platform.GetTimer();
			var busy = _busyUntil.GetOrCreateValue(sprite);
			float delay = queue ? Math.Max(0, busy.Value - now) : 0;
			busy.Value = Math.Max(busy.Value, now + delay + Length / speed);

			var run = new Run { Anim = this, Target = target ?? sprite, Speed = speed, Delay = delay };
			if (delay == 0)
				Apply(sprite, run.Target, 0);
			sprite.AddBehaviour(run);
		}

		private void Apply(Sprite2D owner, Sprite2D target, float t)
		{
			foreach (var track in _tracks)
			{
				Sprite2D s = track.Target == null ? target : owner.GetChildByNameRecursive(track.Target);
				if (s == null || track.Keys[0].Time > t)
					continue;

				int k = track.Keys.FindLastIndex(key => key.Time <= t);
				Key a = track.Keys[k];
				float v = a.Value;
				if (k + 1 < track.Keys.Count && track.Channel != VISIBLE)
				{
					Key b = track.Keys[k + 1];
					v += (b.Value - a.Value) * (b.Ease ?? Ease.linear)((t - a.Time) / (b.Time - a.Time));
				}

				switch (track.Channel)
				{
					case X: s.AnimX = v; break;
					case Y: s.AnimY = v; break;
					case SCALE: s.AnimScale = v; break;
					case ALPHA: s.Alpha = v; break;
					case VISIBLE: s.Visible = v != 0; break;
				}
			}
		}
	}
}
