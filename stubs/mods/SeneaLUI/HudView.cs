// Stand-in for SeneaL UI's HUD: its compass on the game's HUD, whose rig it ticks each frame, and its build info panel.
using SeneaLUI.Core;
using UnityEngine;

namespace SeneaLUI.Hud
{
    public class HudView : MonoBehaviour
    {
        private ElemRig _compass;

        private void Update()
        {
            global::Hud hud = global::Hud.instance;
            if (hud == null)
            {
                return;
            }
            BuildInfoView.Tick(Player.m_localPlayer);
            // A new game HUD gets the compass again; the old one went with its HUD.
            if (_compass == null || _compass.Layer == null)
            {
                var compass = new GameObject("SeneaL compass");
                compass.transform.SetParent(hud.transform, false);
                CanvasGroup group = compass.AddComponent<CanvasGroup>();
                _compass = new ElemRig(Prefs.Compass, group, group);
            }
            _compass.Tick(hud.gameObject.activeInHierarchy);
        }
    }
}
