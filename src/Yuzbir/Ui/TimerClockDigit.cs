/*
 * Animates one clock digit with two labels that swap on each change: the new digit drops in while
 * the old one slides out and hides.
 */
using Velleza;

namespace Yuzbir.Ui {
    class TimerClockDigit
    {
        /// <summary>
        /// Starts at -1, so the first SetValue with any other value always animates.
        /// </summary>
        private int value = -1;
        public Label label0, label1;

        public void SetValue(int value)
        {
            if (value != this.value)
            {
                this.value = value;
                // The hidden label takes the new digit. Both label0 and label1 must be assigned
                // first.
                Label first = label0.Visible ? label1 : label0;
                first.Text = value.ToString();
                first.Visible = true;
                new Animation()
                .AnimPosition()
                    .Key2(0, 0, -50, null)
                    .Key2(600, 0, 0, Ease.backOut)
                    .End()
                    .Play(first);
                // The other label still shows the old digit while it slides out.
                Label second = first == label1 ? label0 : label1;

                second.AnimY = 0;
                second.Visible = false;

                new Animation()
                    .AnimPosition()
                        .Key2(0, 0, 0, null)
                        .Key2(250, 0, 50, null)
                        .End()
                    .Hide()
                    .Play(second);

            }
        }
    }
}
