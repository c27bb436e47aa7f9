// Part of the Unity engine stand-in: immediate-mode GUI (GUI, GUILayout, GUIStyle, GUISkin). Plain: nothing
// is drawn and no input reaches it, so layout calls just keep going, buttons are never clicked and text
// fields keep their text. Once a frame the loop calls OnGUI on every live behaviour that has one.
using System.Reflection;

namespace UnityEngine
{
    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { richText = other.richText; }

        public bool richText { get; set; }
    }

    public sealed class GUISkin : Object
    {
        public GUIStyle box { get; set; } = new GUIStyle();
        public GUIStyle label { get; set; } = new GUIStyle();
    }

    public sealed class GUILayoutOption
    {
        internal GUILayoutOption() { }
    }

    public static class GUI
    {
        public static bool enabled { get; set; } = true;
        public static GUISkin skin { get; set; } = new GUISkin();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Install() => EngineLoop.OnGUIPhase = CallOnGUI;

        static void CallOnGUI()
        {
            foreach (MonoBehaviour mb in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
            {
                if (!mb.m_Live || mb.m_Destroyed || !mb.m_Started)
                    continue;
                MethodInfo m = Messages.Find(mb.GetType(), "OnGUI");
                if (m != null && m.GetParameters().Length == 0)
                    EngineLoop.Guard(() => m.Invoke(mb, null));
            }
        }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption();

        public static void BeginArea(Rect screenRect, GUIStyle style) { }
        public static void EndArea() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void Space(float pixels) { }
        public static void Label(string text, params GUILayoutOption[] options) { }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { }
        public static bool Button(string text, params GUILayoutOption[] options) => false;
        public static string TextField(string text, params GUILayoutOption[] options) => text;
        public static string PasswordField(string password, char maskChar, params GUILayoutOption[] options) => password;
    }
}
