namespace Velleza
{
	/// <summary>
	/// Per-frame logic attached to a sprite with AddBehaviour.
	/// </summary>
	public class Behaviour
	{
		public Sprite2D Parent { get; internal set; }

		internal bool _started;
		internal float _startTime;

		/// <summary>
		/// Called once, when the behaviour is attached (Parent is set).
		/// </summary>
		public virtual void Init()
		{
		}

		/// <summary>
		/// Called every frame with the milliseconds since its first update; returning false
		/// detaches the behaviour.
		/// </summary>
		public virtual bool Update(float time)
		{
			return true;
		}
	}
}
