// Scene "Lab" as code: what the Unity scene would hold.
using ElteRel.Core;
using ElteRel.Game;
using ElteRel.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityStandIn;

namespace ElteRel.Player
{
    public static class LabScene
    {
        public static void Build()
        {
            var camera = new GameObject("Main Camera");
            camera.tag = "MainCamera";
            camera.AddComponent<Camera>();

            var events = new GameObject("EventSystem");
            events.AddComponent<EventSystem>();
            events.AddComponent<InputSystemUIInputModule>();

            // The preview table plays on a private copy of the PoolSettings asset (isolatedSettings' tooltip).
            var settings = ScriptableObject.CreateInstance<PoolSettings>();
            settings.name = "PoolSettings";
            var table = new GameObject("PoolGame");
            var game = table.AddComponent<PoolGameManager>();
            Engine.SetField(game, "settings", settings);
            Engine.SetField(game, "isolatedSettings", true);
            table.AddComponent<LabDemo>();

            var lab = new GameObject("PhysicsLab").AddComponent<PhysicsLabScreen>();
            lab.settingsAsset = settings;
        }
    }
}
