// TEMPORARY stand-in for engine types that the game stand-in (branch stubs-s2) is written against
// while the engine helper adds the real ones to Unity.cs (colliders with trigger tests, keys set by
// the host, TextMeshPro). Only the members the game files use. Drop this file at merge.
namespace UnityEngine
{
    public class Collider : Component
    {
        public bool isTrigger { get; set; }
        public bool enabled { get; set; } = true;
        public Bounds bounds => new(transform.position, transform.lossyScale);
    }

    public class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
    }

    public class CapsuleCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
    }

    public enum KeyCode { None = 0, Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9, R = 114, E = 101, F = 102, Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9 }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => false;
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text { get; set; } = "";
        public bool richText { get; set; }
        public void SetText(string value) => text = value;
    }

    public class TextMeshPro : TMP_Text { }
}
