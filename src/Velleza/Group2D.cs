namespace Velleza
{
	/// <summary>
	/// Container sprite; with FullScreen it covers the whole screen, mapped into its parent's space.
	/// </summary>
	public class Group2D : UISprite
	{
		public bool FullScreen;

		public override void InvalidateContent()
		{
			if (FullScreen && Parent != null)
			{
				Point2D p1 = Parent.GlobalToLocal(0, 0);
				Point2D p2 = Parent.GlobalToLocal(Device.screenWidth, Device.screenHeight);
				Width = p2.x - p1.x;
				Height = p2.y - p1.y;
				Left = p1.x;
				Top = p1.y;
			}
			base.InvalidateContent();
		}
	}
}
