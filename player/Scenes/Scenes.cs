// The game's scenes as code: each builder makes what the Unity scene would hold.
using UnityStandIn;

namespace ElteRel.Player
{
    public static class Scenes
    {
        public static void Register()
        {
            Engine.RegisterScene("MainMenu", MainMenuScene.Build);
            Engine.RegisterScene("Main", MainScene.Build);
            Engine.RegisterScene("Lab", LabScene.Build);
        }
    }
}
