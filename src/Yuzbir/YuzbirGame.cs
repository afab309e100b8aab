using Calrario;
using Velleza;

namespace Yuzbir
{
    /// <summary>
    /// The game the activity runs: joins the stage, the controller with the table model, analytics
    /// and notifications, clears the scenes' stored frame rates, registers the fonts of the config
    /// and opens the login scene.
    /// </summary>
    public class YuzbirGame : Game
    {
        public override void Start()
        {
            Stage2D.Setup(new Point2D(1280, 720));
            CalrarioController.Setup(new YuzbirController(), new YuzbirTableModel());
            Analytics.Setup(new YuzbirAnalytics());
            Notification.Singleton = new YuzbirNotification();
            FPSCounter.Init(new[] { nameof(LoginScene), nameof(LobbyScene), nameof(TableScene), nameof(Tutorial.TutorialScene) });
            TruetypeFont.RegisterFromConfig(Xml.Parse(Asset.Load<string>("config.xml")));
            Scene2D.GotoByLayout("layout/login.scene.xml");
        }
    }
}
