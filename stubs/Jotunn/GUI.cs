// Stand-in for Jotunn's GUIManager: IsHeadless (no graphics device) and BlockInput, whose holds are counted (the stand-in game has no player input to hold).
using UnityEngine;
using UnityEngine.Rendering;

namespace Jotunn.Managers
{
    public partial class GUIManager
    {
        private static int _blocks;

        /// <summary>True on a dedicated server: no graphics device, so no GUI.</summary>
        public static bool IsHeadless() => SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;

        /// <summary>Each true adds a hold, each false takes one off.</summary>
        public static void BlockInput(bool state)
        {
            _blocks = state ? _blocks + 1 : Mathf.Max(0, _blocks - 1);
        }
    }
}
