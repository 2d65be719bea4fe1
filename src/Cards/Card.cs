/*
 * Defines a playing card value with its display text, an asset that maps each card to a face
 * texture and holds shared materials, and a scene component that builds and dresses a card in 3D.
 * CardView.Create assembles a card from two quads and a box collider. Set then stores the value,
 * and Apply pulls the matching face from the CardDatabase. Face texture, tint and debuff level all
 * go through one MaterialPropertyBlock on the face renderer. Each write reads the block back
 * first, so earlier values survive. Seals and the debuff cross are extra child objects added and
 * removed on demand.
 */
using UnityEngine;

namespace Jam.Cards
{
    public enum Suit { Candle, Spark, Smoke, Moth }

    /// <summary>
    /// Equality and the hash use only suit and rank. The hash is suit * 100 + rank, so the Q of
    /// Smoke (suit 2, rank 12) hashes to 212, and no two of the 52 cards collide.
    /// </summary>
    [System.Serializable]
    public struct Card : System.IEquatable<Card>
    {
        public Suit suit;
        public int rank; // 2..10, 11 J, 12 Q, 13 K, 14 A

        public Card(Suit suit, int rank) { this.suit = suit; this.rank = rank; }

        /// <summary>
        /// Ranks 11 to 14 show as letters; any other rank prints its number.
        /// </summary>
        public string RankLabel => rank switch { 11 => "J", 12 => "Q", 13 => "K", 14 => "A", _ => rank.ToString() };
        /// <summary>
        /// Any value past the first three suits falls to the default arm, so the fourth name is
        /// also what an out-of-range enum value would show.
        /// </summary>
        public string SuitName => suit switch
        {
            Suit.Candle => "Свеча",
            Suit.Spark => "Искра",
            Suit.Smoke => "Дым",
            _ => "Мотылёк",
        };

        public override string ToString() => RankLabel + " " + SuitName;
        public bool Equals(Card o) => suit == o.suit && rank == o.rank;
        public override bool Equals(object obj) => obj is Card c && Equals(c);
        public override int GetHashCode() => (int)suit * 100 + rank;
    }

    [CreateAssetMenu(menuName = "Jam/Card Database")]
    public class CardDatabase : ScriptableObject
    {
        [Tooltip("Index = (int)suit * 13 + (rank - 2)")]
        public Texture2D[] faces = new Texture2D[52];
        public Texture2D back;
        public Material frontMaterial;
        public Material backMaterial;
        public Material crossMaterial;
        public Material[] sealMaterials = new Material[3];
        public Sprite[] suitIcons = new Sprite[4];

        /// <summary>
        /// Example: Spark (1) queen (12) gives 1 * 13 + 10 = 23. Ranks 2..14 across the four suits
        /// cover indices 0..51.
        /// </summary>
        public Texture2D GetFace(Card c) => faces[(int)c.suit * 13 + (c.rank - 2)];
    }

    /// <summary>Face texture and tint are set via MaterialPropertyBlock so the material stays
    /// shared — otherwise 52 cards would mean 52 material instances.</summary>
    public class CardView : MonoBehaviour
    {
        /// <summary>
        /// Card size in world units. MakeQuad scales the unit quad to it, and Create sizes the box
        /// collider with it.
        /// </summary>
        public const float Width = 0.075f;
        public const float Height = 0.105f;

        /// <summary>
        /// Shader property ids are looked up once and reused for every property block write.
        /// </summary>
        static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");
        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        static readonly int DebuffId = Shader.PropertyToID("_Debuff");

        public CardDatabase database;
        public Card card;
        public Renderer faceRenderer;
        public Renderer backRenderer;

        MaterialPropertyBlock _mpb;
        /// <summary>
        /// -1 means no seal. SetSeal stores whatever index it is given, even when no seal mesh is
        /// built for it.
        /// </summary>
        public int Seal { get; private set; } = -1;
        public bool Debuffed { get; private set; }
        Renderer _cross;
        GameObject _sealGo;

        public static readonly Color NormalTint = new(0.9f, 0.88f, 0.84f);
        public static readonly Color TableTint = new(0.86f, 0.84f, 0.8f);
        public static readonly Color ScoringTint = new(1f, 0.92f, 0.72f);
        public static readonly Color SelectedTint = new(1f, 0.95f, 0.8f);
        public static readonly Color HoverTint = new(0.97f, 0.95f, 0.9f);

        /// <summary>
        /// Renames the GameObject after the card so it reads in the hierarchy, then refreshes the
        /// face texture.
        /// </summary>
        public void Set(Card c) { card = c; name = "Card " + c.ToString(); Apply(); }

        public void Apply()
        {
            // Returns quietly until both the database and the face renderer are assigned. They are
            // still unassigned during Create's AddComponent call, when Awake runs.
            if (database == null || faceRenderer == null) return;
            _mpb ??= new MaterialPropertyBlock();
            // Reading the current block first keeps the tint and debuff values that other methods
            // wrote; only the base map is replaced.
            faceRenderer.GetPropertyBlock(_mpb);
            _mpb.SetTexture(BaseMapId, database.GetFace(card));
            faceRenderer.SetPropertyBlock(_mpb);
        }

        public void SetSeal(int seal)
        {
            Seal = seal;
            // Any previous seal is torn down first, so repeated calls never stack seals. Destroy
            // is deferred and only allowed in play mode, so edit mode uses DestroyImmediate.
            if (_sealGo != null)
            {
                if (Application.isPlaying) Destroy(_sealGo);
                else DestroyImmediate(_sealGo);
                _sealGo = null;
            }
            // A negative or out-of-range index, or no database, leaves the card without a seal
            // object.
            if (seal < 0 || database == null || database.sealMaterials == null || seal >= database.sealMaterials.Length) return;
            _sealGo = new GameObject("Seal");
            _sealGo.transform.SetParent(transform, false);
            // Sits slightly above the face quad (0.0004), toward the left side of the card.
            _sealGo.transform.localPosition = new Vector3(-Width * 0.3f, 0.0008f, -Height * 0.05f);
            // The seal is two flattened spheres: a round blob and a smaller drip offset from it.
            Drop(Vector3.zero, new Vector3(0.022f, 0.004f, 0.022f));
            Drop(new Vector3(0.004f, 0f, -0.013f), new Vector3(0.01f, 0.003f, 0.016f));

            void Drop(Vector3 p, Vector3 s)
            {
                var g = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                var col = g.GetComponent<Collider>();
                // The sphere's collider is removed so only the card's own box collider answers
                // raycasts.
                if (Application.isPlaying) Destroy(col);
                else DestroyImmediate(col);
                g.transform.SetParent(_sealGo.transform, false);
                g.transform.localPosition = p;
                g.transform.localScale = s;
                var r = g.GetComponent<Renderer>();
                r.sharedMaterial = database.sealMaterials[seal];
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
        }

        public void SetDebuffed(bool on)
        {
            Debuffed = on;
            if (faceRenderer == null) return;
            _mpb ??= new MaterialPropertyBlock();
            faceRenderer.GetPropertyBlock(_mpb);
            // Debuff strength is 0.85 when on and 0 when off, written into the same block as the
            // texture and tint.
            _mpb.SetFloat(DebuffId, on ? 0.85f : 0f);
            faceRenderer.SetPropertyBlock(_mpb);
            // The cross quad is built lazily on the first debuff, at 0.0007 so it sits over the
            // face at 0.0004. After that it is only shown or hidden.
            if (on && _cross == null && database != null && database.crossMaterial != null)
            {
                _cross = MakeQuad("Cross", transform, database.crossMaterial,
                    Quaternion.Euler(90f, 0f, 0f), 0.0007f);
                _cross.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            if (_cross != null) _cross.enabled = on;
        }

        public void SetTint(Color c)
        {
            if (faceRenderer == null) return;
            _mpb ??= new MaterialPropertyBlock();
            faceRenderer.GetPropertyBlock(_mpb);
            _mpb.SetColor(BaseColorId, c);
            faceRenderer.SetPropertyBlock(_mpb);
        }

        /// <summary>
        /// Reapplies the face when the card or database is edited in the inspector, but only for an
        /// active, enabled component.
        /// </summary>
        void OnValidate() { if (isActiveAndEnabled) Apply(); }
        void Awake() => Apply();

        /// Builds a card from quads and a box collider.
        public static CardView Create(CardDatabase db, Card c, Transform parent = null)
        {
            var go = new GameObject("Card");
            go.transform.SetParent(parent, false);
            var view = go.AddComponent<CardView>();
            view.database = db;
            // The face quad is rotated to face up and the back quad is flipped to face down. They
            // are stacked 0.0004 and 0.0001 above the card origin so the two never overlap in
            // depth.
            view.faceRenderer = MakeQuad("Face", go.transform, db.frontMaterial, Quaternion.Euler(90f, 0f, 0f), 0.0004f);
            view.backRenderer = MakeQuad("Back", go.transform, db.backMaterial, Quaternion.Euler(-90f, 180f, 0f), 0.0001f);
            var col = go.AddComponent<BoxCollider>();
            // A thin box around both quads gives raycasts, such as the hand's hover picking,
            // something to hit.
            col.size = new Vector3(Width, 0.0006f, Height);
            col.center = new Vector3(0f, 0.0004f, 0f);
            // database and faceRenderer are assigned before Set, so its Apply actually writes the
            // face.
            view.Set(c);
            return view;
        }

        static Renderer MakeQuad(string n, Transform parent, Material mat, Quaternion rot, float y)
        {
            var g = GameObject.CreatePrimitive(PrimitiveType.Quad);
            g.name = n;
            var col = g.GetComponent<Collider>();
            if (Application.isPlaying) Destroy(col);
            else DestroyImmediate(col);
            g.transform.SetParent(parent, false);
            g.transform.localRotation = rot;
            g.transform.localPosition = new Vector3(0f, y, 0f);
            // Unity's quad mesh is 1 by 1, so this scale makes it exactly Width by Height.
            g.transform.localScale = new Vector3(Width, Height, 1f);
            var mr = g.GetComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            return mr;
        }
    }
}
