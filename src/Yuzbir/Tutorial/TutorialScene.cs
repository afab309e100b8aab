/*
 * Runs a step-by-step tutorial. The scene keeps a step counter, and each Refresh dims the screen
 * through the BlockerLayer, cuts holes over the named sprites the player may touch at that step,
 * and queues the matching playground and tutorial states. ProcessStep advances the counter and
 * refreshes. A TutorialStone calls it on release, so each release moves the tutorial forward one
 * step. BLOCKER must be assigned before InitCompleted runs the first Refresh.
 */
using System.Runtime;
using Android.Content;
using Android.OS;
using Velleza;
using Calrario.Model;
using Microsoft.AppCenter.Crashes;
using OpenTK;
using OpenTK.Input;
using Yuzbir.Ui;
using Yuzbir.Model;



namespace Yuzbir.Tutorial {
	public class TutorialScene : Scene2D, IBindingContext {
        /// <summary>
        /// Member order sets the numbers CurrentStep is cast to, with Intro as 0 and Finish as 12.
        /// Each case in Refresh queues a "Tutorial:Step:N" state whose N follows this order, so
        /// inserting or reordering members shifts which state each step plays.
        /// </summary>
        public enum TutorialSteps {
            Intro,
            PickFromPlayer,
            PutBack,
            PickFromBoard1,
            OpenStones,
            ThrowStone,
            PickFromBoard2,
            OpenSet,
            OpenRun,
            TakeOkeyFromGround,
            OpenRun2,
            ThrowStoneFinish,
            Finish
        }

        /// <summary>
        /// Holds the step number for bound views; only ProcessStep updates it, with the new
        /// CurrentStep value.
        /// </summary>
        public Binding Step = new Binding(TutorialSteps.Intro);
        public Binding PlaygroundZoomed = new Binding(false);
        public Binding AvailableWidth = new Binding();
        public BlockerLayer BLOCKER;

        /// <summary>
        /// A value past Finish matches no case in Refresh, which leaves the screen fully dimmed
        /// with no hole and no step state queued.
        /// </summary>
        public int CurrentStep {
            get; set;
        }

        public StateManager<string>      _tutorialStateManager = new StateManager<string>();

        public override void Init() {
            // Half the horizontal margin in design units: the design width scaled to pixels is
            // taken from the screen width, converted back by the scale factor and halved. Example:
            // a 1920 px screen, 1280 design width and scale 1.25 give (1920 − 1600) / 1.25 / 2 =
            // 128.
            AvailableWidth.Value = (int)((Device.screenWidth - Stage2D.I.designSize.x * Stage2D.I.scaleFactor) / Stage2D.I.scaleFactor / 2);
        }

        public override void InitCompleted() {
            Refresh();
        }

        public void Refresh() {
            
            // Begin opens a batch that End closes, so every Add in the switch must come between
            // them.
            this._tutorialStateManager.Begin();
            // Rebuild wipes all holes and restores a single full dim fill; it runs before the
            // switch because it would remove any hole added earlier.
            BLOCKER.Rebuild();


            switch ((TutorialSteps)CurrentStep) {
                case TutorialSteps.Intro:
                    this._tutorialStateManager.Add("Tutorial:Step:0");
                break;
                case TutorialSteps.PickFromPlayer:
                    BLOCKER.Interactive = BLOCKER.InteractiveChildren = false;
                    // The offsets widen the hole by 4 on each side and lift it by 1: at scale 1, a
                    // 92×126 sprite at (100, 200) gives a 100×126 hole at (96, 199). If no sprite
                    // has that name, no hole is cut.
                    BLOCKER.AddHoleBySprite(GetChildByNameRecursive("THROWSTONE3GUIDE1"), -4, -1, 8, 0, "pickstone");
                    // Both playground states go in as one comma-joined entry, queued ahead of the
                    // step state.
                    this._tutorialStateManager.Add("Playground:ZoomedIn,Playground:ZoomedInMyTurn");
                    this._tutorialStateManager.Add("Tutorial:Step:1");
                   
                break;
                case TutorialSteps.PutBack:
                    BLOCKER.Interactive = BLOCKER.InteractiveChildren = false;
                    BLOCKER.AddHoleBySprite(GetChildByNameRecursive("THROWSTONE3GUIDE1"), -4, -1, 8, 0, "pickstone");
                    this._tutorialStateManager.Add("Tutorial:Step:2");
                break;
                case TutorialSteps.PickFromBoard1:
                    BLOCKER.Interactive = BLOCKER.InteractiveChildren = false;
                    BLOCKER.AddHoleBySprite(GetChildByNameRecursive("BOARDSTONEZONE"), -4, -1, 8, 0, "pickstone");
                    this._tutorialStateManager.Add("Tutorial:Step:3");
                break;
                case TutorialSteps.OpenStones:
                    BLOCKER.Interactive = BLOCKER.InteractiveChildren = false;
                    BLOCKER.AddHoleBySprite(GetChildByNameRecursive("OPENSERIAL"), -4, -1, 8, 0, "pickstone");
                    this._tutorialStateManager.Add("Tutorial:Step:4");
                break;
                case TutorialSteps.ThrowStone:
                    BLOCKER.Interactive = BLOCKER.InteractiveChildren = false;
                    BLOCKER.AddHoleBySprite(GetChildByNameRecursive("STEP5TARGET"), -4, -1, 8, 0, "pickstone");
                    // Each later hole splits the dim pieces left by the earlier one, so both the
                    // source and the target stay open.
                    BLOCKER.AddHoleBySprite(GetChildByNameRecursive("STEP5SOURCE"), -4, -1, 8, 0, "pickstone");
                    this._tutorialStateManager.Add("Tutorial:Step:5");
                break;

                // The zoom-out state is queued before the step state and the seat turns after it,
                // so they play in that order.
                case TutorialSteps.PickFromBoard2:
                    this._tutorialStateManager.Add("Playground:ZoomedOut");
                    this._tutorialStateManager.Add("Tutorial:Step:6");
                    this._tutorialStateManager.Add("Tutorial:Seat1:Turn");
                    this._tutorialStateManager.Add("Tutorial:Seat2:Turn");
                    this._tutorialStateManager.Add("Tutorial:Seat3:Turn");
                    BLOCKER.Interactive = BLOCKER.InteractiveChildren = false;
                    BLOCKER.AddHoleBySprite(GetChildByNameRecursive("BOARDSTONEZONE"), -4, -1, 8, 0, "pickstone");
                break;

                case TutorialSteps.OpenSet:
                    BLOCKER.Interactive = BLOCKER.InteractiveChildren = false;
                    BLOCKER.AddHoleBySprite(GetChildByNameRecursive("STEP8TARGET"), -4, -1, 8, 0, "pickstone");
                    BLOCKER.AddHoleBySprite(GetChildByNameRecursive("STEP8SOURCE"), -4, -1, 8, 0, "pickstone");
                    this._tutorialStateManager.Add("Playground:ZoomedIn,Playground:ZoomedInMyTurn");
                    this._tutorialStateManager.Add("Tutorial:Step:7");
                break;

                case TutorialSteps.OpenRun:
                    BLOCKER.Interactive = BLOCKER.InteractiveChildren = false;
                    BLOCKER.AddHoleBySprite(GetChildByNameRecursive("STEP10TARGET"), -4, -1, 8, 0, "pickstone");
                    BLOCKER.AddHoleBySprite(GetChildByNameRecursive("STEP10SOURCE"), -4, -1, 8, 0, "pickstone");
                    this._tutorialStateManager.Add("Tutorial:Step:8");
                break;

                case TutorialSteps.TakeOkeyFromGround:
                    BLOCKER.Interactive = BLOCKER.InteractiveChildren = false;
                    BLOCKER.AddHoleBySprite(GetChildByNameRecursive("OPENUSEFUL"), -4, -1, 8, 0, "pickstone");
                    this._tutorialStateManager.Add("Tutorial:Step:9");
                break;

                case TutorialSteps.OpenRun2:
                    BLOCKER.Interactive = BLOCKER.InteractiveChildren = false;
                    BLOCKER.AddHoleBySprite(GetChildByNameRecursive("STEP11TARGET"), -4, -1, 8, 0, "pickstone");
                    BLOCKER.AddHoleBySprite(GetChildByNameRecursive("STEP11SOURCE"), -4, -1, 8, 0, "pickstone");
                    this._tutorialStateManager.Add("Tutorial:Step:10");
                break;

                case TutorialSteps.ThrowStoneFinish:
                    BLOCKER.Interactive = BLOCKER.InteractiveChildren = false;
                    BLOCKER.AddHoleBySprite(GetChildByNameRecursive("STEP12SOURCE"), -4, -1, 8, 0, "pickstone");
                    BLOCKER.AddHoleBySprite(GetChildByNameRecursive("GOSTERGEZONE"), -4, -1, 8, 0, "pickstone");
                    this._tutorialStateManager.Add("Tutorial:Step:11");
                break;

                case TutorialSteps.Finish:
                    this._tutorialStateManager.Add("Tutorial:Step:12");
                    break;    

            }

            QueueAnimation = this._tutorialStateManager.End();
        }

        public void ProcessStep() {
            // Pre-increment: the new value goes to both CurrentStep and Step before Refresh builds
            // that step's screen.
            Step.Value = ++CurrentStep;
            Refresh();
        }

	}
}
