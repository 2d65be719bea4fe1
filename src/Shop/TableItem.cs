/*
 * Builds the clickable objects the shop lays on the table and animates them. SpawnSeal and
 * SpawnNote assemble collider-free primitives under a new root and hand it to Finish, while Spawn
 * instantiates the catalog model and scales it to a common size. Each ends by fitting one padded
 * BoxCollider around the renderers' combined bounds, placing the root and saving restPos. Hover
 * and Pulse then animate around restPos with DOTween, and Hover relies on the id Pulse gives its
 * punch scale.
 */
using DG.Tweening;
using Jam.Cards;
using UnityEngine;

namespace Jam.Shop
{
    // An object placed on the table: a seal, a note or an item.
    // Each of the three kinds is for its own offer.
    public class TableItem : MonoBehaviour
    {
        public OfferKind kind;
        public ItemId id;             // item
        public SealType seal;         // seal
        public HandType hand;         // note (secret upgrade letter)
        public bool owned;            // this item is already in the player's collection
        public Vector3 restPos;

        public Items.Def Def => Items.Get(id);

        public static TableItem SpawnSeal(ItemCatalog cat, SealType s, Vector3 pos, float yRot)
        {
            var go = new GameObject("Seal " + s);
            var t = go.AddComponent<TableItem>();
            t.kind = OfferKind.Seal;
            t.seal = s;
            // Three overlapping flattened spheres in the seal's material make one lump; the
            // material is taken from cat.sealMaterials by the enum value.
            Blob(go.transform, cat.sealMaterials[(int)s], new Vector3(0, 0.012f, 0), new Vector3(0.055f, 0.024f, 0.05f));
            Blob(go.transform, cat.sealMaterials[(int)s], new Vector3(0.022f, 0.006f, 0.014f), new Vector3(0.03f, 0.012f, 0.026f));
            Blob(go.transform, cat.sealMaterials[(int)s], new Vector3(-0.018f, 0.005f, -0.02f), new Vector3(0.022f, 0.01f, 0.02f));
            Finish(go, pos, yRot);
            return t;
        }

        public static TableItem SpawnNote(ItemCatalog cat, HandType h, Vector3 pos, float yRot)
        {
            var go = new GameObject("Note " + h);
            var t = go.AddComponent<TableItem>();
            t.kind = OfferKind.Note;
            t.hand = h;
            var paper = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // DestroyImmediate removes the primitive's collider at once, leaving the root
            // BoxCollider as the object's only collider.
            Object.DestroyImmediate(paper.GetComponent<Collider>());
            paper.transform.SetParent(go.transform, false);
            paper.transform.localPosition = new Vector3(0, 0.004f, 0);
            paper.transform.localRotation = Quaternion.Euler(-8f, 0, 4);
            paper.transform.localScale = new Vector3(0.075f, 0.003f, 0.1f);
            paper.GetComponent<Renderer>().sharedMaterial = cat.noteMaterial;
            Finish(go, pos, yRot);
            return t;
        }

        static void Blob(Transform parent, Material m, Vector3 p, Vector3 s)
        {
            var o = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Object.DestroyImmediate(o.GetComponent<Collider>());
            o.transform.SetParent(parent, false);
            o.transform.localPosition = p; o.transform.localScale = s;
            o.GetComponent<Renderer>().sharedMaterial = m;
        }

        static void Finish(GameObject go, Vector3 pos, float yRot)
        {
            // Bounds are measured while the root is still unrotated, so the box fits the children
            // along the object's own axes; the padding adds 0.01 on each side.
            var b = Bounds(go);
            var col = go.AddComponent<BoxCollider>();
            col.center = go.transform.InverseTransformPoint(b.center);
            col.size = b.size + Vector3.one * 0.02f;
            go.transform.SetPositionAndRotation(pos, Quaternion.Euler(0, yRot, 0));
            // restPos is the anchor Hover returns to.
            go.GetComponent<TableItem>().restPos = pos;
        }

        public static TableItem Spawn(ItemCatalog cat, ItemId id, Vector3 pos, float yRot)
        {
            var go = new GameObject("Item " + id);
            var ti = go.AddComponent<TableItem>();
            ti.id = id;
            var prefab = cat.models[(int)id];
            if (prefab != null)
            {
                var m = Object.Instantiate(prefab, go.transform);
                m.transform.localPosition = Vector3.zero;
                var b = Bounds(m);
                // Scales the model so its largest extent equals cat.targetSize: a model 0.5 tall
                // with targetSize 0.1 gets k = 0.2. The 0.0001 floor avoids dividing by zero for a
                // model with no size.
                float k = cat.targetSize / Mathf.Max(0.0001f, Mathf.Max(b.size.x, b.size.y, b.size.z));
                m.transform.localScale *= k;
                b = Bounds(m);
                // Bounds are measured again after scaling, and the model is shifted so the bottom
                // center of its bounds sits on the root's origin.
                m.transform.position -= new Vector3(b.center.x, b.min.y, b.center.z) - go.transform.position;
            }
            // Without a prefab, the fallback from Bounds yields a 0.06 cube collider.
            var bb = Bounds(go);
            var col = go.AddComponent<BoxCollider>();
            col.center = go.transform.InverseTransformPoint(bb.center);
            col.size = bb.size + Vector3.one * 0.01f;
            go.transform.SetPositionAndRotation(pos, Quaternion.Euler(0, yRot, 0));
            ti.restPos = pos;
            return ti;
        }

        static Bounds Bounds(GameObject go)
        {
            var rs = go.GetComponentsInChildren<Renderer>();
            // An object without renderers gets a 0.05 cube at its position; otherwise the result
            // is the world-space box around all renderers.
            if (rs.Length == 0) return new Bounds(go.transform.position, Vector3.one * 0.05f);
            var b = rs[0].bounds;
            foreach (var r in rs) b.Encapsulate(r.bounds);
            return b;
        }

        public void Hover(bool on)
        {
            // Killing tweens first stops a quick hover-off from fighting the hover-on move. A running
            // Pulse's punch scale is finished first, so the kill can't leave the scale off rest.
            DOTween.Complete(this);
            transform.DOKill();
            // A small lift above the resting position.
            transform.DOMove(restPos + (on ? Vector3.up * 0.015f : Vector3.zero), 0.15f).SetEase(Ease.OutCubic);
        }

        public void Pulse()
        {
            // Completing running tweens first, such as a Hover move, makes the punch start from
            // the final pose.
            transform.DOComplete();
            transform.DOPunchScale(Vector3.one * 0.25f, 0.35f, 6, 0.6f).SetId(this);
            transform.DOPunchPosition(Vector3.up * 0.02f, 0.35f, 4, 0.5f);
        }
    }
}
