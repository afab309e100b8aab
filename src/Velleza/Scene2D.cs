/*
 * Scene2D is a root sprite that Goto places on the Stage2D singleton, replacing the previous scene
 * held in the static currentScene. Its natural size is either the design size or the screen,
 * optionally limited to the safe area, converted into the parent's coordinates; InvalidateContent
 * recomputes it. When it enters the stage, every sprite in its tree gets
 * InvalidateContentIfRequired. Animation names set through Animation or QueueAnimation are passed
 * to each UISprite below it. While the stage hides scenes, its children are not drawn, and they
 * fade back in afterwards.
 */
using System;

namespace Velleza
{
    public class SceneTransition
    {
        public virtual void Run(Scene2D from, Scene2D to)
        {
        }
    }

    public class Scene2D : Sprite2D
    {
        public const string ACTION_SCENECHANGED = "Scene2DChanged";

        public static Scene2D currentScene = null;
        public static Type TransitionType = null;

        public bool FullScreen;
        public bool SafeScreen;

        private float _width = 0;
        private float _height = 0;

        internal bool _invalidationCalled;

        /// <summary>
        /// Starts centred on the design area with INTERACTIVE_CHILDREN set.
        /// </summary>
        public Scene2D()
        {
            setFlags(INTERACTIVE_CHILDREN);
            X = Stage2D.I.designSize.x / 2;
            Y = Stage2D.I.designSize.y / 2;
            Depth = 0;
        }

        public override void Init()
        {
            base.Init();
            MarkContentInvalid();
        }

        public virtual void InitCompleted()
        {
        }

        /// <summary>
        /// Converts the screen's left and right edges, inset by the safe margins when SafeScreen is
        /// set, at the top and bottom into Parent's space, so this branch needs a parent. Example:
        /// screen width 1000, safe left 40 and safe right 30 give screen x from 40 to 970.
        /// </summary>
        public override void InvalidateContent()
        {
            if (FullScreen || SafeScreen)
            {
                int left = SafeScreen ? Device.screenSafeLeft : 0;
                int right = Device.screenWidth;

                if (SafeScreen)
                {
                    right -= Device.screenSafeRight;
                }

                Point2D p = Parent.GlobalToLocal(left, 0);
                float x1 = p.x;
                float y1 = p.y;
                p = Parent.GlobalToLocal(right, Device.screenHeight);
                float x2 = p.x;
                float y2 = p.y;

                _width = x2 - x1;
                _height = y2 - y1;
            }
            else
            {
                _width = Stage2D.I.designSize.x;
                _height = Stage2D.I.designSize.y;
            }

            setFlags(LOCAL_DIRTY | WORLD_DIRTY);
        }

        public override float GetNaturalWidth()
        {
            return _width;
        }

        public override float GetNaturalHeight()
        {
            return _height;
        }

        /// <summary>
        /// The new scene is added before the old one is removed. The texture cleanup is deferred
        /// with InvokeLater instead of running during the swap.
        /// </summary>
        public static void Goto(Scene2D scene, SceneTransition transition = null)
        {
            Scene2D old = currentScene;
            currentScene = scene;

            if (currentScene != null)
            {
                Stage2D.I.AddChild(currentScene);
            }

            if (old != null && old.Parent != null)
            {
                old.RemoveSelf();
            }

            Stage2D.I.InvokeLater(() => { Texture2D.GarbageCollect(); });
        }

        public static Scene2D GotoByLayout(string path, SceneTransition transition = null)
        {
            Scene2D scene = XmlLoader.loadFromAsset(path) as Scene2D;
            Goto(scene, transition);
            return scene;
        }

        /// <summary>
        /// Loads only when the current scene's exact type differs from T; otherwise the existing
        /// scene is returned and path is not read.
        /// </summary>
        public static T Goto<T>(string path, SceneTransition transition = null) where T : Scene2D
        {
            if (currentScene == null || currentScene.GetType() != typeof(T))
            {
                return (T)GotoByLayout(path, transition);
            }
            return (T)currentScene;
        }

        /// <summary>
        /// Walks the whole subtree depth-first, parents before children.
        /// </summary>
        private void InvalidateSpriteForInit(Sprite2D sprite)
        {
            sprite.InvalidateContentIfRequired();

            for (Sprite2D it = sprite.FirstChild; it != null; it = it.Next)
            {
                InvalidateSpriteForInit(it);
            }
        }

        internal override void SetInStage()
        {
            base.SetInStage();
            InvalidateSpriteForInit(this);
        }

        /// <summary>
        /// Descent stops at a UISprite. Returns the largest value PlayAnimation gave, or 0 when no
        /// UISprite is found.
        /// </summary>
        public float SetAnimation(Sprite2D sprite, string[] name, bool queue = false)
        {
            float max = 0;
            if (sprite is UISprite)
            {
                max = Mathf.Max((sprite as UISprite).PlayAnimation(name, queue), max);
            }
            else
            {
                for (Sprite2D child = sprite.FirstChild; child != null; child = child.Next)
                {
                    max = Mathf.Max(SetAnimation(child, name, queue), max);
                }
            }
            return max;
        }

        /// <summary>
        /// The setter splits a comma-separated list; the getter always returns an empty string.
        /// </summary>
        public string Animation
        {
            get { return ""; }
            set { if (value != null) SetAnimation(this, value.Split(",", System.StringSplitOptions.None)); }
        }

        public string QueueAnimation
        {
            get { return ""; }
            set { if (value != null) SetAnimation(this, value.Split(",", System.StringSplitOptions.None), true); }
        }

        private int AfterHideTimer = -1;

        /// <summary>
        /// While HideSceneCount is nonzero, the children are not drawn and AfterHideTimer restarts
        /// each frame. Afterwards, Alpha rises linearly over 250 timer units; for example, 125
        /// units after the last hidden frame, Alpha is 0.5.
        /// </summary>
        public override void DrawChildren()
        {
            if (Stage2D.I.HideSceneCount == 0)
            {
                if (AfterHideTimer != -1)
                {
                    float p = (Platform.GetTimer() - AfterHideTimer) / 250.0f;
                    if (p >= 1)
                    {
                        Alpha = 1;
                        AfterHideTimer = -1;
                    }
                    else
                    {
                        Alpha = p;
                    }
                }

                base.DrawChildren();
            }
            else
            {
                AfterHideTimer = Platform.GetTimer();
            }
        }
    }
}
