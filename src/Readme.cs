/*
 * A ScriptableObject asset holding an icon, a title and a list of sections, each with heading,
 * text and link fields.
 */
using System;
using UnityEngine;

public class Readme : ScriptableObject
{
    public Texture2D icon;
    public string title;
    public Section[] sections;
    public bool loadedLayout;

    /// <summary>
    /// Unity stores the sections array inside the asset only because this nested class is marked
    /// Serializable.
    /// </summary>
    [Serializable]
    public class Section
    {
        public string heading;
        public string text;
        public string linkText;
        public string url;
    }
}
