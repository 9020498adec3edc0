/*
 * Draws a heads-up flight bar for the local rider of a RavenMount, using immediate-mode GUI only
 * during repaint events. OnGUI stops early unless a local mount exists, the HUD setting is on and
 * the player can take input, then scales all layout from a 1080-pixel reference height. Pilots get
 * a stamina bar with speed and altitude text, and passengers get a seat label. Either seat gets
 * key hints while seated under 14 seconds, and EnsureStyles caches the text styles per screen
 * height.
 */
using UnityEngine;

namespace RavenFlight
{
    /// <summary>
    /// Slim flight bar: stamina, speed, altitude.
    /// Drawn in OnGUI during the Repaint pass only.
    /// </summary>
    public class RavenHud : MonoBehaviour
    {
        private GUIStyle _label;
        private GUIStyle _small;
        private int _styleHeight;

        private void Awake()
        {
            // Every rect here is absolute, so the layout event pass is not needed.
            useGUILayout = false;
        }

        private void OnGUI()
        {
            RavenMount mount = RavenMount.Local;
            if (mount == null || !RavenFlightPlugin.ShowHud.Value)
            {
                return;
            }
            // Only the repaint event produces visible output, so other events skip the drawing
            // work.
            if (Event.current.type != EventType.Repaint)
            {
                return;
            }
            Player player = Player.m_localPlayer;
            if (player == null || !GameApi.TakeInput(player))
            {
                return;
            }

            EnsureStyles();
            // At 1080 pixels tall s is 1; at 2160 it is 2, so the 320-wide bar becomes 640 pixels.
            float s = Screen.height / 1080f;
            float width = 320f * s;
            float x = (Screen.width - width) * 0.5f;
            float bottom = Screen.height - 210f * s;

            if (mount.LocalSeat == RavenMount.Seat.Pilot)
            {
                float barH = 9f * s;
                // The dark backing is padded by 2 unscaled pixels on each side to frame the bar.
                DrawRect(new Rect(x - 2f, bottom - 2f, width + 4f, barH + 4f), new Color(0f, 0f, 0f, 0.55f));
                Color barColor = mount.HudBoosting
                    ? new Color(1f, 0.82f, 0.35f, 0.95f)
                    : new Color(0.55f, 0.78f, 1f, 0.9f);
                // Below a quarter stamina, the warning colour overrides both the boost and normal
                // colours.
                if (mount.HudStamina01 < 0.25f)
                {
                    barColor = new Color(0.95f, 0.4f, 0.3f, 0.95f);
                }
                // The fill width follows HudStamina01, so 0.5 fills half the bar and zero draws
                // nothing.
                DrawRect(new Rect(x, bottom, width * mount.HudStamina01, barH), barColor);
                string text = GameApi.Loc("$rf_hud_speed") + " " + mount.HudSpeed.ToString("0") +
                              "    " + GameApi.Loc("$rf_hud_alt") + " " + Mathf.Max(0f, mount.HudHeight).ToString("0");
                Shadowed(new Rect(x - 100f * s, bottom - 30f * s, width + 200f * s, 26f * s), text, _label);
            }
            else
            {
                Shadowed(new Rect(x - 100f * s, bottom - 30f * s, width + 200f * s, 26f * s),
                    GameApi.Loc("$rf_hud_passenger"), _label);
            }

            if (RavenFlightPlugin.ShowHints.Value && mount.SeatedFor < 14f)
            {
                string keys = RavenFlightPlugin.BagKey.Value + " - " + GameApi.Loc("$rf_hint_bag") +
                              "    " + RavenFlightPlugin.EquipKey.Value + " - " + GameApi.Loc("$rf_hint_equip");
                string hints = mount.LocalSeat == RavenMount.Seat.Pilot
                    ? GameApi.Loc("$rf_hint_move") + "\n" + GameApi.Loc("$rf_hint_vert") + "\n" + GameApi.Loc("$rf_hint_misc") + "    " + keys
                    : GameApi.Loc("$rf_hint_misc") + "    " + keys;
                Shadowed(new Rect(x - 300f * s, bottom - 110f * s, width + 600f * s, 76f * s), hints, _small);
            }
        }

        private void EnsureStyles()
        {
            // Font sizes depend on Screen.height, so styles are rebuilt only when it differs from
            // the height they were built for.
            if (_label != null && _styleHeight == Screen.height)
            {
                return;
            }
            _styleHeight = Screen.height;
            float s = Screen.height / 1080f;
            _label = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = Mathf.RoundToInt(17f * s),
                fontStyle = FontStyle.Bold
            };
            _small = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.LowerCenter,
                fontSize = Mathf.RoundToInt(14f * s)
            };
        }

        private static void DrawRect(Rect rect, Color color)
        {
            // GUI.color tints the white texture, and restoring it keeps later GUI calls
            // unaffected.
            Color prev = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = prev;
        }

        private static void Shadowed(Rect rect, string text, GUIStyle style)
        {
            Color prev = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.8f);
            // A dark copy offset 1.5 pixels down and right is drawn first, giving the light text
            // drawn on top a drop shadow.
            GUI.Label(new Rect(rect.x + 1.5f, rect.y + 1.5f, rect.width, rect.height), text, style);
            GUI.color = new Color(1f, 0.96f, 0.86f, 1f);
            GUI.Label(rect, text, style);
            GUI.color = prev;
        }
    }
}
