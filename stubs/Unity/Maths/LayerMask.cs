// Stand-in for the Unity engine (not Unity's code): layers, written from the game's calls and LayerMask's documented behaviour.
using System;

namespace UnityEngine
{
    // Only Unity's built-in layers exist: Default 0, TransparentFX 1, Ignore Raycast 2, Water 4, UI 5.
    [Serializable]
    public struct LayerMask
    {
        static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI" };

        [SerializeField] int m_Mask;

        public int value { get => m_Mask; set => m_Mask = value; }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static int NameToLayer(string layerName) => layerName == null ? -1 : Array.IndexOf(Names, layerName);
    }
}
