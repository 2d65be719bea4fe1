/*
 * Builds the whole playable table from code on each scene load: placeholder card and item assets,
 * the candle, a camera rig carrying the player's hand, table anchor points, the shadow figure,
 * effects, audio, post-processing and a UI canvas with HUD, menu and tutorial, all then handed to
 * one DuelController. Init subscribes the scene-load handler, and that handler calls Build, which
 * returns the controller. Everything is parented under a fresh "Table" root that stays inactive
 * until every field has been assigned. Small static helpers create each object at a local position
 * under its parent and return the component that the caller wires next.
 */
using System;
using Jam.Audio;
using Jam.Cards;
using Jam.Duel;
using Jam.Fx;
using Jam.Shop;
using Jam.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Jam
{
    /// <summary>
    /// The game's start: builds the table in code on every scene load, as the scene would, so the
    /// restart after a run (DuelController reloads the scene) builds it again.
    /// </summary>
    public static class Boot
    {
        // Earlier than PlatformQuality's BeforeSceneLoad, so its handler runs after this one and finds the table.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterAssembliesLoaded)]
        static void Init()
        {
            // Removing the handler before adding it keeps a single subscription even if Init runs
            // more than once in the same domain, so one scene load never builds two tables.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        /// <summary>
        /// Both arguments are ignored, so every load, additive loads included, adds another
        /// complete Table root; the returned controller is dropped here.
        /// </summary>
        static void OnSceneLoaded(Scene s, LoadSceneMode m) => Build();

        /// <summary>
        /// Everything goes under one inactive root, activated last, so each Awake finds its fields wired.
        /// </summary>
        public static DuelController Build()
        {
            var root = new GameObject("Table");
            // New GameObjects start active, so this has to happen before any child or component
            // exists; components added below an inactive root wait for the SetActive(true) at the
            // end of Build before they wake.
            root.SetActive(false);
            var t = root.transform;

            // ----- data assets -----
            var db = ScriptableObject.CreateInstance<CardDatabase>();
            // The loops here rely on CardDatabase creating its faces and suitIcons arrays itself:
            // they only fill existing slots, however many there are, and a null array would throw.
            // Each face gets its own 2×2 texture named by index, "Face 0", "Face 1" and so on.
            for (int i = 0; i < db.faces.Length; i++) db.faces[i] = new Texture2D(2, 2) { name = "Face " + i };
            db.back = new Texture2D(2, 2) { name = "Back" };
            db.frontMaterial = Mat("Front");
            db.backMaterial = Mat("Back");
            db.crossMaterial = Mat("Cross");
            // One array of three seal materials goes to both the database and the item catalog, so
            // both hold the very same Material objects.
            var seals = new[] { Mat("Seal Red"), Mat("Seal Gold"), Mat("Seal Black") };
            db.sealMaterials = seals;
            // Each suit icon is a sprite over the whole 2×2 placeholder texture with its pivot at
            // the centre.
            for (int i = 0; i < db.suitIcons.Length; i++)
                db.suitIcons[i] = Sprite.Create(new Texture2D(2, 2), new Rect(0, 0, 2, 2), new Vector2(0.5f, 0.5f));
            var catalog = ScriptableObject.CreateInstance<ItemCatalog>();
            catalog.noteMaterial = Mat("Note");
            catalog.sealMaterials = seals;
            // Indexed by ItemId; models stay empty, which TableItem.Spawn handles.
            catalog.models = new GameObject[Enum.GetValues(typeof(ItemId)).Length];

            // ----- candle -----
            var candleGo = Node("Candle", t, new Vector3(0f, 0.9f, 0.2f));
            // No other object built here has a collider, and this box is also handed to the menu
            // as candleCollider. Centre 0.06 and height 0.14 span local y −0.01 to 0.13, enclosing
            // the wax (0 to 0.075) and the flame (0.075 to 0.105).
            var candleBox = candleGo.AddComponent<BoxCollider>();
            candleBox.center = new Vector3(0f, 0.06f, 0f);
            candleBox.size = new Vector3(0.07f, 0.14f, 0.07f);
            var wax = Node("Wax", candleGo.transform, Vector3.zero).transform;
            // The cube inside sits at y 0.5 with unit size, so it spans 0 to 1 in Wax space: with
            // a y scale of 0.075 the candle is 0.075 tall, and any change to this node's y scale
            // keeps the bottom of the wax fixed and moves only its top.
            wax.localScale = new Vector3(0.045f, 0.075f, 0.045f);
            var waxMesh = Prim(PrimitiveType.Cube, "WaxMesh", wax, new Vector3(0f, 0.5f, 0f), Vector3.one, Mat("Wax"));
            // A sphere squashed to 0.012 by 0.03 makes a tall flame; its centre at 0.09 sits just
            // above the wax top at 0.075, with the glow quad at the same height.
            var flame = Prim(PrimitiveType.Sphere, "Flame", candleGo.transform, new Vector3(0f, 0.09f, 0f), new Vector3(0.012f, 0.03f, 0.012f), Mat("Flame"));
            var glow = Prim(PrimitiveType.Quad, "Glow", candleGo.transform, new Vector3(0f, 0.09f, 0f), Vector3.one * 0.1f, Mat("Glow"));
            // The point light sits at 0.11, just above the flame's top at 0.105, and reaches 3
            // units.
            var candleLight = Node("CandleLight", candleGo.transform, new Vector3(0f, 0.11f, 0f)).AddComponent<Light>();
            candleLight.type = LightType.Point;
            candleLight.range = 3f;
            var flicker = candleGo.AddComponent<CandleFlicker>();
            flicker.candleLight = candleLight;
            flicker.flameRenderer = flame;
            flicker.glowRenderer = glow;
            flicker.waxRenderer = waxMesh;
            var burn = candleGo.AddComponent<CandleBurn>();
            burn.wax = wax;
            // The flame, glow and light are the three parts placed above the wax top, given to
            // CandleBurn as its movers alongside the wax node and the flicker.
            burn.movers = new[] { flame.transform, glow.transform, candleLight.transform };
            burn.flicker = flicker;

            // ----- camera: the rig leans and follows the pointer, the camera inside it breathes -----
            var rigPos = new Vector3(0f, 1.32f, -0.62f);
            var rig = Node("CameraRig", t, rigPos);
            // The rig looks at a point 0.06 above the candle's base, (0, 0.96, 0.2); from (0,
            // 1.32, −0.62) that direction is (0, −0.36, 0.82), a downward tilt of about 24°.
            // rigPos is a local position used here against a world one, which agrees only while
            // the Table root stays at the origin, unrotated and unscaled.
            rig.transform.rotation = Quaternion.LookRotation(candleGo.transform.position + new Vector3(0f, 0.06f, 0f) - rigPos, Vector3.up);
            var parallax = rig.AddComponent<CameraParallax>();
            parallax.focus = candleGo.transform;
            var camGo = Node("Main Camera", rig.transform, Vector3.zero);
            // The MainCamera tag is what Camera.main looks up.
            camGo.tag = "MainCamera";
            var cam = camGo.AddComponent<Camera>();
            cam.fieldOfView = 60f;
            camGo.AddComponent<UniversalAdditionalCameraData>();
            camGo.AddComponent<CameraBreath>();
            // The hand hangs below the view, so the cards stay in sight whatever the camera does.
            var hand = Node("PlayerHand", camGo.transform, new Vector3(0f, -0.148f, 0.42f)).AddComponent<PlayerHandView>();

            var deckPoint = Node("DeckPoint", t, new Vector3(0.45f, 0.92f, -0.2f)).transform;
            // Rolled 180° about its forward axis, so the point's local up faces down towards the
            // table.
            deckPoint.rotation = Quaternion.Euler(0f, 0f, 180f);
            var playRow = Node("PlayRow", t, new Vector3(0f, 0.9f, 0.02f)).transform;
            // Both rows have five slots at table height 0.9: shop slots on z 0, owned slots on z
            // 0.4. The owned row leaves x −0.18 to 0.18 empty in the middle, and the shop row is
            // off centre, running from −0.42 to 0.31.
            var shopSlots = Slots("ShopSlot", t, new[] { -0.42f, -0.25f, -0.09f, 0.14f, 0.31f }, 0f);
            var ownedSlots = Slots("OwnedSlot", t, new[] { -0.5f, -0.34f, -0.18f, 0.18f, 0.34f }, 0.4f);
            // A spot 1.8 above the table centre, pitched 90° so it points straight down; it starts
            // at zero intensity and disabled, and only the DuelController receives it.
            var shopLight = Node("ShopLight", t, new Vector3(0f, 1.8f, 0f)).AddComponent<Light>();
            shopLight.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            shopLight.type = LightType.Spot;
            shopLight.shadows = LightShadows.Soft;
            shopLight.intensity = 0f;
            shopLight.enabled = false;

            // ----- the shadow across the table -----
            var shadowGo = Node("Shadow", t, new Vector3(0f, 0.85f, 1.1f));
            // Each Mat call makes a new Material, so body and head get two separate materials that
            // merely share the name "Shadow".
            var body = Prim(PrimitiveType.Sphere, "Body", shadowGo.transform, new Vector3(0f, 0.3f, 0f), new Vector3(0.5f, 0.8f, 0.3f), Mat("Shadow"));
            var head = Prim(PrimitiveType.Sphere, "Head", shadowGo.transform, new Vector3(0f, 0.78f, 0f), Vector3.one * 0.3f, Mat("Shadow"));
            var eyeMat = Mat("Eyes");
            eyeMat.SetFloat("_Intensity", 2.4f);
            // In the head's own space the sphere has radius 0.5; each eye centre, at (±0.17, 0.1,
            // −0.48), lies about 0.52 from it, just past the surface on the −z side that faces the
            // camera. Both eyes share the one eyeMat.
            var eyes = new[]
            {
                Prim(PrimitiveType.Sphere, "EyeL", head.transform, new Vector3(-0.17f, 0.1f, -0.48f), Vector3.one * 0.1f, eyeMat),
                Prim(PrimitiveType.Sphere, "EyeR", head.transform, new Vector3(0.17f, 0.1f, -0.48f), Vector3.one * 0.1f, eyeMat),
            };
            var shadow = shadowGo.AddComponent<ShadowCreature>();
            shadow.body = body.transform;
            shadow.head = head.transform;
            shadow.eyes = eyes;
            // Only body and head are listed as shadow parts and get a ShadowWisp below; the eyes
            // get neither.
            shadow.shadowParts = new[] { body, head };
            body.gameObject.AddComponent<ShadowWisp>();
            head.gameObject.AddComponent<ShadowWisp>();

            // ----- room: fx, audio, post-processing -----
            var fx = Node("Fx", t, Vector3.zero).AddComponent<FxManager>();
            fx.emberMaterial = Mat("Ember");
            fx.smokeMaterial = Mat("Smoke");
            // The effects and the audio each get a one-element array holding the same
            // CandleFlicker.
            fx.candles = new[] { flicker };
            var audio = Node("Audio", t, Vector3.zero).AddComponent<GameAudio>();
            audio.candles = new[] { flicker };
            audio.shadow = shadowGo.transform;
            // Clip lengths are in seconds at 44100 mono samples a second: this 8 s wind has
            // 352,800 samples, the 0.2 s ember tick 8,820.
            audio.roomWind = Clip("roomWind", 8f);
            audio.candleCrackle = Clip("candleCrackle", 4f);
            audio.shadowDrone = Clip("shadowDrone", 8f);
            audio.heartbeat = Clip("heartbeat", 1f);
            // Sounds given as arrays get a single clip each here.
            audio.cardSlide = new[] { Clip("cardSlide", 0.3f) };
            audio.cardPlace = new[] { Clip("cardPlace", 0.3f) };
            audio.cardShove = new[] { Clip("cardShove", 0.3f) };
            audio.cardFan = new[] { Clip("cardFan", 0.5f) };
            audio.cardShuffle = Clip("cardShuffle", 1f);
            audio.packTakeOut = Clip("packTakeOut", 0.5f);
            audio.gust = new[] { Clip("gust", 1.5f) };
            audio.extinguish = Clip("extinguish", 1.5f);
            audio.emberTick = Clip("emberTick", 0.2f);
            audio.impact = Clip("impact", 1f);
            audio.shadowExhale = Clip("shadowExhale", 1.5f);
            audio.stingWin = Clip("stingWin", 3f);
            audio.stingLose = Clip("stingLose", 4f);
            var profile = ScriptableObject.CreateInstance<VolumeProfile>();
            // Add<T>(true) marks every parameter of the new effect as overridden, so each effect
            // applies with its parameters' default values until something changes them.
            profile.Add<Vignette>(true);
            profile.Add<ColorAdjustments>(true);
            profile.Add<Bloom>(true).highQualityFiltering.value = true; // as the scene has it, so WebGL has it to turn off
            profile.Add<DepthOfField>(true);
            profile.Add<FilmGrain>(true);
            profile.Add<ChromaticAberration>(true);
            profile.Add<LensDistortion>(true);
            var volume = Node("Volume", t, Vector3.zero).AddComponent<Volume>();
            // sharedProfile makes the volume use this profile object itself.
            volume.sharedProfile = profile;

            // ----- screen -----
            Node("EventSystem", t, Vector3.zero).AddComponent<EventSystem>();
            var canvasGo = new GameObject("Canvas", typeof(RectTransform));
            canvasGo.transform.SetParent(t, false);
            canvasGo.AddComponent<Canvas>();
            var canvas = canvasGo.transform;

            // Ui leaves anchors at the centre; moving both anchors to the corners with a zero size
            // delta then stretches the HUD exactly over the canvas, so all HUD positions below are
            // offsets from the canvas centre.
            var hudRt = Ui("HUD", canvas, Vector2.zero, Vector2.zero);
            hudRt.anchorMin = Vector2.zero;
            hudRt.anchorMax = Vector2.one;
            hudRt.sizeDelta = Vector2.zero;
            var hud = hudRt.gameObject.AddComponent<CanvasGroup>();
            var ui = canvasGo.AddComponent<DuelUI>();
            // Positions are pixels from the parent's centre: runInfo at (−700, 470) sits 700 left
            // of and 470 above the middle of the HUD.
            ui.runInfo = Label("runInfo", hudRt, new Vector2(-700f, 470f), new Vector2(460f, 90f));
            ui.ruleText = Label("ruleText", hudRt, new Vector2(-700f, 400f), new Vector2(500f, 50f));
            // Siblings draw in creation order, later on top, so the 48-pixel icon covers the
            // middle of the 56-pixel backing.
            ui.ruleIconBacking = Img("ruleIconBacking", hudRt, new Vector2(-900f, 400f), new Vector2(56f, 56f));
            ui.ruleIcon = Img("ruleIcon", hudRt, new Vector2(-900f, 400f), new Vector2(48f, 48f));
            ui.targetText = Label("targetText", hudRt, new Vector2(0f, 470f), new Vector2(400f, 100f));
            ui.progressFill = Img("progressFill", hudRt, new Vector2(0f, 410f), new Vector2(400f, 12f));
            ui.waxPanel = Ui("waxPanel", hudRt, new Vector2(720f, 470f), new Vector2(420f, 110f));
            ui.waxText = Label("waxText", ui.waxPanel, new Vector2(0f, 25f), new Vector2(150f, 50f));
            // Reserve zone, ghost and fill share one 390×24 rect and stack in that order, fill on
            // top; the 4×36 marker after them is a bare RectTransform with no graphic.
            ui.waxReserveZone = Img("waxReserveZone", ui.waxPanel, new Vector2(0f, -20f), new Vector2(390f, 24f));
            ui.waxGhost = Img("waxGhost", ui.waxPanel, new Vector2(0f, -20f), new Vector2(390f, 24f));
            ui.waxFill = Img("waxFill", ui.waxPanel, new Vector2(0f, -20f), new Vector2(390f, 24f));
            ui.waxMarker = Ui("waxMarker", ui.waxPanel, new Vector2(0f, -20f), new Vector2(4f, 36f));
            ui.waxMarkerLabel = Label("waxMarkerLabel", ui.waxPanel, new Vector2(0f, -50f), new Vector2(60f, 24f));
            ui.resourcesText = Label("resourcesText", hudRt, new Vector2(720f, 360f), new Vector2(420f, 80f));
            ui.preview = Label("preview", hudRt, new Vector2(0f, -60f), new Vector2(1200f, 50f));
            ui.calcText = Label("calcText", hudRt, new Vector2(0f, 120f), new Vector2(600f, 200f));
            ui.message = Label("message", hudRt, new Vector2(0f, 220f), new Vector2(1200f, 200f));

            ui.controls = Group("controls", hudRt, new Vector2(760f, -380f), new Vector2(360f, 220f));
            // Button labels are children centred on their buttons, 20 pixels narrower and 10
            // shorter.
            ui.playButton = Btn("playButton", ui.controls.transform, new Vector2(0f, 50f), new Vector2(320f, 80f));
            ui.playLabelText = Label("playLabelText", ui.playButton.transform, Vector2.zero, new Vector2(300f, 70f));
            ui.discardButton = Btn("discardButton", ui.controls.transform, new Vector2(0f, -50f), new Vector2(320f, 80f));
            ui.discardLabel = Label("discardLabel", ui.discardButton.transform, Vector2.zero, new Vector2(300f, 70f));

            ui.combosButton = Btn("combosButton", hudRt, new Vector2(-860f, -480f), new Vector2(160f, 60f));
            ui.combosPanel = Group("combosPanel", hudRt, new Vector2(0f, 40f), new Vector2(1100f, 720f));
            // This background is created with raycastTarget on, so pointer rays inside the
            // 1100×720 panel stop on it instead of on whatever lies behind; the tutorial panel's
            // background does the same.
            Img("combosBackground", ui.combosPanel.transform, Vector2.zero, new Vector2(1100f, 720f)).raycastTarget = true;
            ui.combosNames = Label("combosNames", ui.combosPanel.transform, new Vector2(-350f, 0f), new Vector2(340f, 640f));
            ui.combosExamples = Label("combosExamples", ui.combosPanel.transform, new Vector2(50f, 0f), new Vector2(440f, 640f));
            ui.combosValues = Label("combosValues", ui.combosPanel.transform, new Vector2(420f, 0f), new Vector2(200f, 640f));
            // At (500, 320) in a panel whose half-size is (550, 360), the close button sits near
            // its top-right corner.
            ui.combosClose = Btn("combosClose", ui.combosPanel.transform, new Vector2(500f, 320f), new Vector2(60f, 60f));

            ui.tooltip = Group("tooltip", hudRt, Vector2.zero, new Vector2(420f, 200f));
            // With blocksRaycasts off, the tooltip and its labels never catch the pointer
            // themselves.
            ui.tooltip.blocksRaycasts = false;
            ui.tooltipTitle = Label("tooltipTitle", ui.tooltip.transform, new Vector2(0f, 70f), new Vector2(400f, 50f));
            ui.tooltipBody = Label("tooltipBody", ui.tooltip.transform, new Vector2(0f, -10f), new Vector2(400f, 100f));
            // Five price labels, the same count as the shop slots, though nothing here ties the
            // two arrays together; all start at the HUD centre and nothing in Build moves them.
            ui.priceLabels = new Text[5];
            for (int i = 0; i < ui.priceLabels.Length; i++)
                ui.priceLabels[i] = Label("priceLabels" + i, hudRt, Vector2.zero, new Vector2(160f, 40f));
            ui.shopControls = Group("shopControls", hudRt, new Vector2(0f, -470f), new Vector2(420f, 90f));
            ui.continueButton = Btn("continueButton", ui.shopControls.transform, Vector2.zero, new Vector2(400f, 80f));

            // Unlike the HUD, the menu and tutorial keep centre anchors with a fixed 1920×1080
            // size rather than stretching with the canvas.
            var menuRt = Ui("Menu", canvas, Vector2.zero, new Vector2(1920f, 1080f));
            var menu = menuRt.gameObject.AddComponent<MainMenu>();
            menu.group = menuRt.gameObject.AddComponent<CanvasGroup>();
            menu.title = Label("title", menuRt, new Vector2(0f, 400f), new Vector2(1000f, 120f));
            menu.subtitle = Label("subtitle", menuRt, new Vector2(0f, 320f), new Vector2(1000f, 60f));
            menu.hint = Label("hint", menuRt, new Vector2(0f, -240f), new Vector2(800f, 50f));
            menu.startButton = Btn("startButton", menuRt, new Vector2(0f, -310f), new Vector2(300f, 70f));
            menu.volume = Ui("volume", menuRt, new Vector2(0f, -400f), new Vector2(300f, 30f)).gameObject.AddComponent<Slider>();
            menu.volumeLabel = Label("volumeLabel", menuRt, new Vector2(0f, -365f), new Vector2(300f, 40f));
            menu.tutorialButton = Btn("tutorialButton", menuRt, new Vector2(-220f, -470f), new Vector2(300f, 60f));
            menu.tutorialLabel = Label("tutorialLabel", menu.tutorialButton.transform, Vector2.zero, new Vector2(280f, 50f));
            menu.fullscreenButton = Btn("fullscreenButton", menuRt, new Vector2(220f, -470f), new Vector2(300f, 60f));
            // The menu gets the same box collider that encloses the candle.
            menu.candleCollider = candleBox;

            var tutRt = Ui("Tutorial", canvas, Vector2.zero, new Vector2(1920f, 1080f));
            var tutorial = tutRt.gameObject.AddComponent<TutorialUI>();
            tutorial.group = tutRt.gameObject.AddComponent<CanvasGroup>();
            // highlight is a bare rect whose only graphic is the frame image created as its child.
            tutorial.highlight = Ui("highlight", tutRt, Vector2.zero, new Vector2(100f, 100f));
            Img("highlightFrame", tutorial.highlight, Vector2.zero, new Vector2(100f, 100f));
            tutorial.panel = Ui("panel", tutRt, Vector2.zero, new Vector2(720f, 300f));
            Img("panelBackground", tutorial.panel, Vector2.zero, new Vector2(720f, 300f)).raycastTarget = true;
            tutorial.title = Label("title", tutorial.panel, new Vector2(0f, 110f), new Vector2(660f, 50f));
            tutorial.body = Label("body", tutorial.panel, Vector2.zero, new Vector2(660f, 200f));
            tutorial.okButton = Btn("okButton", tutorial.panel, new Vector2(0f, -120f), new Vector2(160f, 56f));

            // ----- the duel -----
            var duel = Node("Duel", t, Vector3.zero).AddComponent<DuelController>();
            // Every reference the DuelController gets is assigned while the root is still
            // inactive.
            duel.database = db;
            duel.playerHand = hand;
            duel.deckPoint = deckPoint;
            duel.playRow = playRow;
            duel.candle = flicker;
            duel.candleBurn = burn;
            duel.ui = ui;
            duel.view = parallax;
            duel.shadow = shadow;
            duel.volume = volume;
            duel.itemCatalog = catalog;
            duel.shopSlots = shopSlots;
            duel.ownedSlots = ownedSlots;
            duel.shopLight = shopLight;
            duel.menu = menu;
            duel.tutorial = tutorial;
            duel.hud = hud;

            // Activating the root wakes every component created above in one pass; until this line
            // none of them has run.
            root.SetActive(true);
            // OnSceneLoaded discards this result; other callers can use it.
            return duel;
        }

        /// <summary>
        /// Shader.Find returns null when the URP Lit shader is not in the build. Every call makes a
        /// new Material, even for a repeated name.
        /// </summary>
        static Material Mat(string n) => new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = n };

        // Silent placeholder sounds of the given length.
        static AudioClip Clip(string n, float seconds) => AudioClip.Create(n, (int)(seconds * 44100), 1, 44100, false);

        static GameObject Node(string n, Transform parent, Vector3 localPos)
        {
            var g = new GameObject(n);
            // worldPositionStays false keeps the identity local rotation and unit scale under the
            // new parent.
            g.transform.SetParent(parent, false);
            g.transform.localPosition = localPos;
            return g;
        }

        // A primitive without its collider, so only the colliders the game reads answer ray casts.
        static Renderer Prim(PrimitiveType type, string n, Transform parent, Vector3 localPos, Vector3 scale, Material m)
        {
            var g = GameObject.CreatePrimitive(type);
            g.name = n;
            // DestroyImmediate removes the collider at once; Destroy would leave it until the end
            // of the frame, during which ray casts could still hit it.
            UnityEngine.Object.DestroyImmediate(g.GetComponent<Collider>());
            g.transform.SetParent(parent, false);
            g.transform.localPosition = localPos;
            g.transform.localScale = scale;
            var r = g.GetComponent<Renderer>();
            // sharedMaterial sets the given material itself instead of a per-renderer copy.
            r.sharedMaterial = m;
            return r;
        }

        static Transform[] Slots(string n, Transform parent, float[] xs, float z)
        {
            var slots = new Transform[xs.Length];
            // Names run from n + 0, e.g. "ShopSlot0" to "ShopSlot4", and every slot sits at y 0.9.
            for (int i = 0; i < xs.Length; i++) slots[i] = Node(n + i, parent, new Vector3(xs[i], 0.9f, z)).transform;
            return slots;
        }

        static RectTransform Ui(string n, Transform parent, Vector2 pos, Vector2 size)
        {
            var rt = (RectTransform)new GameObject(n, typeof(RectTransform)).transform;
            rt.SetParent(parent, false);
            // New RectTransforms anchor at the parent's centre, so sizeDelta here is the full size
            // and anchoredPosition an offset from the centre.
            rt.sizeDelta = size;
            rt.anchoredPosition = pos;
            return rt;
        }

        static Text Label(string n, Transform parent, Vector2 pos, Vector2 size)
        {
            var text = Ui(n, parent, pos, size).gameObject.AddComponent<Text>();
            text.fontSize = 28;
            // Labels ignore pointer rays so they never block the buttons or panels under them.
            text.raycastTarget = false;
            return text;
        }

        static Image Img(string n, Transform parent, Vector2 pos, Vector2 size)
        {
            var img = Ui(n, parent, pos, size).gameObject.AddComponent<Image>();
            // Images start out ignoring pointer rays; Btn and the two panel backgrounds turn it
            // back on.
            img.raycastTarget = false;
            return img;
        }

        static Button Btn(string n, Transform parent, Vector2 pos, Vector2 size)
        {
            var img = Img(n, parent, pos, size);
            // A button needs its image to take rays to be clicked, and targetGraphic names that
            // image as the one its transitions tint.
            img.raycastTarget = true;
            var b = img.gameObject.AddComponent<Button>();
            b.targetGraphic = img;
            return b;
        }

        /// <summary>
        /// A CanvasGroup lets the alpha, interactivity and ray blocking of the whole subtree be set
        /// at once.
        /// </summary>
        static CanvasGroup Group(string n, Transform parent, Vector2 pos, Vector2 size) =>
            Ui(n, parent, pos, size).gameObject.AddComponent<CanvasGroup>();
    }
}
