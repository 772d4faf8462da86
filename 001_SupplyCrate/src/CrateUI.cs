/*
 * Drives a crate's sprite indicators: the constructor sorts the SpriteRenderers under the "UI"
 * child into misc parts, one backlit part and one part per supply type, remembering each starting
 * color. Apply shows only the given type's icon, tints the backlight with that icon's color and
 * paints everything red when unavailable. Without a "UI" child nothing is collected and Apply does
 * nothing.
 */
using GTFO.API;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SupplyCrate;

internal class CrateUI
{
    public const string UI_ROOT = "UI";
    public const string MISC = "UI_Misc";
    public const string BACKLIT = "UI_Backlit";

    /// <summary>
    /// Type icons match by exact, case-sensitive object name; the first renderer found per type
    /// wins.
    /// </summary>
    private static readonly (string Type, string[] Names)[] TypeNames =
    [
        ("Medi", ["UI_Medi"]),
        ("Ammo", ["UI_Ammo"]),
        ("Tool", ["UI_Tool"]),
        ("Disinfect", ["UI_Disinfect"]),
        ("Gear", ["UI_Gear"]),
    ];
    private static readonly Color RED = new(1f, 0f, 0f, 1f);

    private Part? m_backlit;
    private readonly List<Part> m_misc = [];
    private readonly Dictionary<string, Part> m_types = new(StringComparer.OrdinalIgnoreCase);

    private struct Part
    {
        public SpriteRenderer Renderer;
        public Color Default;
    }

    public CrateUI(GameObject root, string crateName)
    {
        var container = root.transform.Find(UI_ROOT);
        if (container == null)
        {
            Plugin.L.LogWarning($"Crate '{crateName}': child '{UI_ROOT}' not found, UI disabled");
            return;
        }

        foreach (var sr in container.GetComponentsInChildren<SpriteRenderer>(true))
        {
            string name = sr.gameObject.name;
            var part = new Part { Renderer = sr, Default = sr.color };

            if (name.StartsWith(MISC))
            {
                m_misc.Add(part);
            }
            else if (name.StartsWith(BACKLIT))
            {
                // Only the first backlit renderer is kept.
                m_backlit ??= part;
            }
            else
            {
                foreach (var (type, names) in TypeNames)
                {
                    if (Array.IndexOf(names, name) < 0) continue;
                    if (!m_types.ContainsKey(type)) m_types[type] = part;
                    break;
                }
            }
        }

        Plugin.Debug($"Crate '{crateName}' UI: misc={m_misc.Count} backlit={m_backlit.HasValue} types={string.Join(",", m_types.Keys)}");
    }

    public void Apply(string type, bool available)
    {
        foreach (var p in m_misc)
            Set(p, true, available ? p.Default : RED);

        // Apply("Ammo", true) keeps misc colors, gives the backlight the Ammo icon's color and
        // shows only UI_Ammo; an unknown or null type hides every icon and leaves the backlight
        // its own color.
        Part typed = default;
        bool isKnown = type != null && m_types.TryGetValue(type, out typed);

        if (m_backlit is { } bl)
            Set(bl, true, available ? (isKnown ? typed.Default : bl.Default) : RED);

        foreach (var kv in m_types)
        {
            bool show = isKnown && kv.Key.Equals(type, StringComparison.OrdinalIgnoreCase);
            Set(kv.Value, show, available ? kv.Value.Default : RED);
        }
    }

    /// <summary>
    /// Skips a destroyed renderer and toggles the object only when its state changes.
    /// </summary>
    private static void Set(Part p, bool active, Color c)
    {
        if (p.Renderer == null) return;

        var go = p.Renderer.gameObject;
        if (go.activeSelf != active) go.SetActive(active);

        p.Renderer.color = c;
    }
}
