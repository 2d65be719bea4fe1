/*
 * Lays out the hand's CardViews in a leaning, fanned arc and handles mouse hover and click
 * selection. The caller adds and removes cards and then calls Layout. Layout sorts by rank then
 * suit, picks each card's lift and tint from selection and hover, and tweens it to the place Pose
 * computes. Update raycasts from the main camera each frame while interactable, re-laying out only
 * when the hovered card changes or a click toggles selection. SelectionChanged tells listeners
 * that the selected list changed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using DG.Tweening;

namespace Jam.Cards
{
    /// <summary>
    /// The player's hand laid out as a fan, sorted by rank. Hover lifts a card; click to
    /// select — up to maxSelected.
    /// </summary>
    public class PlayerHandView : MonoBehaviour
    {
        public float spacing = 0.047f;
        public float arc = 0.0028f;
        public float fanDegrees = 4f;
        public float lean = -68f;
        public float selectLift = 0.03f;
        public float hoverLift = 0.008f;
        public int maxSelected = 5;
        public bool interactable;

        public readonly List<CardView> cards = new();
        public readonly List<CardView> selected = new();
        CardView _hover;
        Camera _cam;

        public event Action SelectionChanged;

        /// <summary>
        /// World position is kept, so a card arriving from elsewhere stays put until the next
        /// Layout tweens it into the fan.
        /// </summary>
        public void Add(CardView v) { v.transform.SetParent(transform, true); cards.Add(v); }

        public void Remove(CardView v)
        {
            cards.Remove(v);
            // SelectionChanged fires only if the card was selected, and no relayout happens here.
            if (selected.Remove(v)) SelectionChanged?.Invoke();
            if (_hover == v) _hover = null;
        }

        public void ClearSelection()
        {
            selected.Clear();
            SelectionChanged?.Invoke();
            Layout(0.2f);
        }

        /// where card i of n goes, in local space.
        public void Pose(int i, int n, float lift, out Vector3 pos, out Quaternion rot)
        {
            // t centres the index. For n = 5, i = 0 gives t = -2 and i = 2 gives 0, so the fan is
            // symmetric around the middle card.
            float t = i - (n - 1) / 2f;
            var leanRot = Quaternion.Euler(lean, 0f, 0f);
            rot = leanRot * Quaternion.AngleAxis(t * fanDegrees, Vector3.up);
            var across = leanRot * Vector3.right;
            var depth = leanRot * Vector3.forward;
            var stand = leanRot * Vector3.up;
            // With the defaults, t = -2 puts a card 0.094 across and 0.0112 down the arc. Each
            // later index stands 0.0022 higher so overlapping cards stack in order, and any lifted
            // card rises another 0.02.
            pos = across * (t * spacing)
                + depth * (-t * t * arc + lift)
                + stand * (i * 0.0022f + (lift > 0f ? 0.02f : 0f));
        }

        public void Layout(float duration = 0.25f)
        {
            // Sorting by rank, then suit, makes each card's slot independent of the order cards
            // were added.
            cards.Sort((a, b) => a.card.rank != b.card.rank ? a.card.rank.CompareTo(b.card.rank) : a.card.suit.CompareTo(b.card.suit));
            for (int i = 0; i < cards.Count; i++)
            {
                var v = cards[i];
                bool sel = selected.Contains(v);
                bool hov = v == _hover && interactable;
                float lift = (sel ? selectLift : 0f) + (hov ? hoverLift : 0f);
                v.SetTint(sel ? CardView.SelectedTint : hov ? CardView.HoverTint : CardView.NormalTint);
                Pose(i, cards.Count, lift, out var pos, out var rot);
                // Killing running tweens stops a previous layout from pulling the card toward an
                // old slot. A duration of zero or less snaps the card instead.
                v.transform.DOKill();
                if (duration <= 0f) { v.transform.localPosition = pos; v.transform.localRotation = rot; }
                else
                {
                    v.transform.DOLocalMove(pos, duration).SetEase(Ease.OutCubic);
                    v.transform.DOLocalRotateQuaternion(rot, duration).SetEase(Ease.OutCubic);
                }
            }
        }

        void Update()
        {
            // When interaction turns off, the hover highlight is dropped once and the cards
            // settle.
            if (!interactable) { if (_hover != null) { _hover = null; Layout(0.15f); } return; }
            if (_cam == null) _cam = Camera.main;
            if (_cam == null) return;

            if (Mouse.current == null) return;
            var pos = Mouse.current.position.ReadValue();
            bool click = Mouse.current.leftButton.wasPressedThisFrame;

            CardView under = null;
            if (UnityEngine.EventSystems.EventSystem.current != null && UnityEngine.EventSystems.EventSystem.current.IsPointerOverGameObject())
            {
                // UI overlay is in the way; drop any hover highlight and stop here
                if (_hover != null) { _hover = null; Layout(0.12f); }
                return;
            }
            var ray = _cam.ScreenPointToRay(pos);
            // Of everything hit within 3 units, only the nearest card belonging to this hand
            // counts.
            var hits = Physics.RaycastAll(ray, 3f);
            float best = float.MaxValue;
            foreach (var h in hits)
            {
                var v = h.collider.GetComponent<CardView>();
                if (v != null && cards.Contains(v) && h.distance < best) { best = h.distance; under = v; }
            }
            if (under != _hover) { _hover = under; Layout(0.12f); }

            if (click && under != null)
            {
                // At maxSelected, clicking an unselected card leaves the selection as it is but
                // still plays the sound and raises SelectionChanged.
                if (selected.Contains(under)) selected.Remove(under);
                else if (selected.Count < maxSelected) selected.Add(under);
                Audio.GameAudio.I?.CardPick();
                SelectionChanged?.Invoke();
                Layout(0.15f);
            }
        }
    }
}
