/*
 * Shows a level and a progress thumb sized by percent, using the summary's old values or, when
 * forced, the current ones.
 */
using Android.Graphics;
using Velleza;
using Calrario.Model;
using Yuzbir.Model;

namespace Yuzbir.Ui
{
	public class LevelBar : Group2D, IBindingContext {
		public static int Min = 5;
		public static int Max = 200;
		public static Binding Level = new Binding();
		public static Binding NewLevel = new Binding();
		public static Image THUMB;

		public override void Init()
		{
			SetValues();
        }

        public void SetValues(bool forced = false)
        {
            if (forced)
            {
                Level.Value = GlobalModel.myLevelId;
                // Percent × 200 / 100, clamped to 5..200: 50% gives 100, while 1% gives 2 and is
                // raised to 5. THUMB must be set first.
                THUMB.Width = Mathf.Clamp(GlobalModel.levelPercent * Max / 100, Min, Max);
            }
            else
            {
                Level.Value = SummaryModel.OldLevel;
                THUMB.Width = Mathf.Clamp(SummaryModel.OldPercent * Max / 100, Min, Max);
            }
        }

        public void Refresh()
        {
            if (SummaryModel.Ready)
            {
                // Adds another copy of the level-up layout on each call made while the summary is
                // ready.
                Stage2D.I.AddChild(XmlLoader.loadFromAsset("layout/level.xp.up.xml"));
            }
            
        }

    }
}
