/*
 * Asset holding visuals for items, notes and seals. models and sealMaterials are indexed by
 * casting ItemId and SealType to int; the asset also holds the note material and a targetSize
 * value.
 */
using System;
using UnityEngine;
using Jam.Cards;

namespace Jam.Shop
{
    /// <summary>
    /// Материалы и 3D-модели предметов, записок и печатей.
    /// </summary>
    [CreateAssetMenu(menuName = "Jam/Item Catalog")]
    public class ItemCatalog : ScriptableObject
    {
        public Material noteMaterial;
        [Tooltip("Index = (int)ItemId")]
        public GameObject[] models = new GameObject[8];
        public float targetSize = 0.12f;
        [Tooltip("Index = (int)SealType")]
        public Material[] sealMaterials = new Material[3];
    }
}
