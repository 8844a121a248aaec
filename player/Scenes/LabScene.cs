// Scene "Lab" as code: what the Unity scene would hold.
using UnityEngine;

namespace ElteRel.Player
{
    public static class LabScene
    {
        public static void Build()
        {
        }
    }
}
