namespace Velleza
{
	/// <summary>
	/// Solid rectangle of its Color (0xAARRGGBB) over its natural size.
	/// </summary>
	public class Fill : UISprite
	{
		public override void Draw()
		{
			Render2D.setBlendMode(BlendMode);
			Render2D.fillRect(0, 0, GetNaturalWidth(), GetNaturalHeight(), Color, 1);
		}
	}
}
