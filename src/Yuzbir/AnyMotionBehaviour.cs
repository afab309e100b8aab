/*
 * Animates a parent object procedurally on each update: sine waves drive its scale, its offset
 * along one fixed direction and its alpha, while rotation grows steadily. Init replaces unset
 * phase offsets with random degrees, and Update stops the behaviour after an optional duration.
 */
using Velleza;

namespace Yuzbir
{
    public class AnyMotionBehaviour : Behaviour
    {
        /// <summary>
        /// float.MaxValue marks the value as unset, so Init can tell an explicit phase from a
        /// missing one.
        /// </summary>
        public float ScaleStart = float.MaxValue;
        public float ScaleSpeed;
        public float ScaleSize;
        public float RotationSpeed;
        public float MoveStart = float.MaxValue;
        public float MoveDirection = Util.Random.Float(0, 360);
        public float MoveSpeed;
        public float MoveSize;
        public float AlphaSpeed;
        public float AlphaSize;
        public float Delay;
        public float Duration;

        public override void Init()
        {
            base.Init();
            if (ScaleStart == float.MaxValue) { ScaleStart = Velleza.Util.Random.Float(0, 360); }
            if (MoveStart == float.MaxValue) { MoveStart = Velleza.Util.Random.Float(0, 360); }
        }

        public override bool Update(float time)
        {
            if (time < Delay) { return true; }
            // A Duration of zero or less never ends the behaviour, and returning false ends it.
            if (Duration > 0 && time - Delay > Duration) { return false; }
            Parent.AnimScale = Mathf.SinDeg(time * ScaleSpeed + ScaleStart) * ScaleSize;
            // Rotation grows by a fixed step per call rather than by elapsed time.
            Parent.Rotation += RotationSpeed;
            Parent.AnimX = Mathf.SinDeg(MoveDirection) * Mathf.SinDeg(time * MoveSpeed + MoveStart) * MoveSize;
            Parent.AnimY = Mathf.CosDeg(MoveDirection) * Mathf.SinDeg(time * MoveSpeed + MoveStart) * MoveSize;
            // The result ranges from -AlphaSize to 0; with AlphaSize 1, a sine of 1 gives -1 and a
            // sine of -1 gives 0.
            Parent.AnimAlpha = -(Mathf.SinDeg(time * AlphaSpeed) * AlphaSize / 2 + AlphaSize / 2);
            return true;
        }
    }
}
