using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace RavenFlight
{
    /// <summary>
    /// The plug-in's one place for game calls whose shape differs between game builds. Private or
    /// reshaped members are looked up once in Init; a missing one logs a warning and its callers get
    /// a safe answer.
    /// </summary>
    internal static class GameApi
    {
        private static ManualLogSource _log;
        private static MethodInfo _takeInput;
        private static MethodInfo _attachStart;
        private static FieldInfo _doodadController;

        public static void Init(ManualLogSource log)
        {
            _log = log;
            _takeInput = Check(AccessTools.Method(typeof(Player), "TakeInput"), "Player.TakeInput");
            _attachStart = Check(AccessTools.Method(typeof(Player), "AttachStart"), "Player.AttachStart");
            _doodadController = Check(AccessTools.Field(typeof(Player), "m_doodadController"), "Player.m_doodadController");
        }

        private static T Check<T>(T member, string name) where T : MemberInfo
        {
            if (member == null && _log != null) _log.LogWarning("Game member not found: " + name);
            return member;
        }

        /// <summary>The game's localization of the text, with its $tokens replaced.</summary>
        public static string Loc(string text)
        {
            return Localization.instance != null ? Localization.instance.Localize(text) : text;
        }

        /// <summary>False while a window such as the inventory has the input.</summary>
        public static bool TakeInput(Player player)
        {
            if (player == null) return false;
            // Without the member nothing would ever take input, so it counts as true.
            if (_takeInput == null) return true;
            try
            {
                return (bool)_takeInput.Invoke(player, null);
            }
            catch (Exception ex)
            {
                _log.LogWarning("TakeInput: " + ex.Message);
                return true;
            }
        }

        public static bool KeyDown(KeyCode key)
        {
            return Input.GetKeyDown(key);
        }

        public static bool Button(string name)
        {
            return ZInput.GetButton(name);
        }

        public static bool ButtonDown(string name)
        {
            return ZInput.GetButtonDown(name);
        }

        /// <summary>
        /// Calls the player's AttachStart, filling its parameters by name and type: weapons hidden,
        /// not a bed, not a ship, the animation and the offset, defaults for the rest.
        /// </summary>
        public static bool AttachStart(Player player, Transform attachPoint, GameObject colliderRoot, string animation, Vector3 detachOffset)
        {
            if (player == null || _attachStart == null) return false;
            ParameterInfo[] ps = _attachStart.GetParameters();
            object[] args = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                Type type = ps[i].ParameterType;
                if (type == typeof(Transform) && ps[i].Name == "attachPoint") args[i] = attachPoint;
                else if (type == typeof(GameObject)) args[i] = colliderRoot;
                else if (type == typeof(string)) args[i] = animation;
                else if (type == typeof(Vector3)) args[i] = detachOffset;
                else if (type == typeof(bool)) args[i] = ps[i].Name == "hideWeapons";
                else if (ps[i].HasDefaultValue) args[i] = ps[i].DefaultValue;
                else args[i] = type.IsValueType ? Activator.CreateInstance(type) : null;
            }
            try
            {
                _attachStart.Invoke(player, args);
                return true;
            }
            catch (Exception ex)
            {
                _log.LogWarning("AttachStart: " + ex.Message);
                return false;
            }
        }

        /// <summary>The controller the player hands its controls to, or null.</summary>
        public static IDoodadController GetDoodadController(Player player)
        {
            if (player == null || _doodadController == null) return null;
            return _doodadController.GetValue(player) as IDoodadController;
        }
    }
}
