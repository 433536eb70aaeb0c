/*
 * Stand-in for Unity's player loop and input devices, which are not here. The host program (the
 * example or a test) queues key presses, clicks and typed characters, then runs frames: each frame
 * advances game time, runs Start and Update, resumes coroutines, then calls OnGUI once per queued
 * event and once more to repaint, which refills Drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class GameHost
    {
        private static readonly List<Event> events = new List<Event>();

        /// <summary>
        /// What OnGUI drew in the last frame's repaint, in drawing order.
        /// </summary>
        public static readonly List<DrawnControl> Drawn = new List<DrawnControl>();

        public static void Key(KeyCode key)
        {
            Input.pressed.Add(key);
            events.Add(new Event { type = EventType.KeyDown, keyCode = key });
        }

        public static void Type(string text)
        {
            foreach (char c in text) events.Add(new Event { type = EventType.KeyDown, character = c });
        }

        public static void Click(Vector2 position) => events.Add(new Event { type = EventType.MouseDown, mousePosition = position });

        public static void Frame()
        {
            Time.deltaTime = 1f / 60f;
            Time.time += Time.deltaTime;
            var behaviours = Object.FindObjectsByType<MonoBehaviour>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).Where(b => b.enabled).ToList();
            foreach (var behaviour in behaviours.Where(b => !b.started))
            {
                behaviour.started = true;
                behaviour.Call("Start");
            }
            foreach (var behaviour in behaviours.Where(b => b != null)) behaviour.Call("Update");
            foreach (var behaviour in behaviours.Where(b => b != null))
            {
                foreach (var coroutine in behaviour.coroutines.ToList())
                {
                    if (coroutine.Ready && !coroutine.Step()) behaviour.coroutines.Remove(coroutine);
                }
            }

            events.Add(new Event { type = EventType.Repaint });
            foreach (var e in events)
            {
                if (e.type == EventType.MouseDown) GUIUtility.keyboardControl = 0;
                if (e.type == EventType.Repaint) Drawn.Clear();
                Event.current = e;
                foreach (var behaviour in behaviours.Where(b => b != null))
                {
                    GUI.enabled = true;
                    GUI.color = Color.white;
                    GUI.matrix = Matrix4x4.identity;
                    GUI.controlCount = 0;
                    GUILayoutUtility.Clear();
                    behaviour.Call("OnGUI");
                }
            }
            events.Clear();
            Input.pressed.Clear();
        }

        /// <summary>
        /// Runs frames until the given game time has passed.
        /// </summary>
        public static void Wait(float seconds)
        {
            for (int i = 0; i < Math.Ceiling(seconds * 60f - 0.001f); i++) Frame();
        }

        /// <summary>
        /// Ends the game as a quit would: every object is destroyed, time starts again and
        /// PlayerPrefs are read afresh from their file.
        /// </summary>
        public static void Reset()
        {
            foreach (var gameObject in GameObject.All.ToList()) Object.Destroy(gameObject);
            events.Clear();
            Input.pressed.Clear();
            Drawn.Clear();
            Time.time = 0f;
            GUIUtility.keyboardControl = 0;
            PlayerPrefs.Forget();
        }
    }
}
