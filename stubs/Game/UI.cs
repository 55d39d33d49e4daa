// Stand-in for the game's UI: console and chat, HUD, map, and the text-input states that block hotkeys.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

/// <summary>A text console; it knows none of the game's own commands.</summary>
public class Terminal : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        if (!silentFail) AddString("Unknown command: " + text);
    }

    /// <summary>
    /// Here the text goes only to the Unity log; the game's terminal adds it to its on-screen
    /// output.
    /// </summary>
    public void AddString(string text) { Debug.Log("[Console] " + text); }
}

public class Console : Terminal
{
    public static Console instance;
    public static bool s_visible;
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => s_visible;
}

public class Chat : Terminal
{
    public static Chat instance;
    public bool m_hasFocus;
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    public bool HasFocus() => m_hasFocus;
}

public static class TextInput
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public static class Menu
{
    public static bool s_active;
    public static bool IsActive() => s_active;
}

public static class InventoryGui
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public static class ZInput
{
    public static bool VirtualKeyboardOpen { get; set; }
}

public sealed class BuildPanel
{
    public bool SearchFieldFocused { get; set; }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public BuildPanel m_buildUi = new BuildPanel();
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
}

/// <summary>
/// The map: a small map in the top-right corner and a large one in the middle of the screen,
/// each showing the whole world (pixel size × texture size) centred on the world origin.
/// </summary>
public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }
    public static Minimap instance;
    public static bool s_inTextInput;
    public MapMode m_mode;
    public RawImage m_mapImageSmall, m_mapImageLarge;
    public float m_pixelSize = 10f;
    public int m_textureSize = 2048;

    public static bool InTextInput() => s_inTextInput;

    void Awake()
    {
        instance = this;
        var canvas = gameObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        m_mapImageSmall = CreateImage("small", new Vector2(1f, 1f), new Vector2(-20f, -20f), 220f);
        m_mapImageLarge = CreateImage("large", new Vector2(0.5f, 0.5f), Vector2.zero, 1000f);
        SetMapMode(MapMode.Small);
    }

    void OnDestroy() { if (instance == this) instance = null; }

    RawImage CreateImage(string imageName, Vector2 anchor, Vector2 position, float size)
    {
        var go = new GameObject(imageName);
        go.transform.SetParent(transform, false);
        var rt = (RectTransform)go.transform;
        rt.anchorMin = rt.anchorMax = rt.pivot = anchor;
        rt.anchoredPosition = position;
        rt.sizeDelta = new Vector2(size, size);
        return go.AddComponent<RawImage>();
    }

    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        m_mapImageSmall.gameObject.SetActive(mode == MapMode.Small);
        m_mapImageLarge.gameObject.SetActive(mode == MapMode.Large);
    }

    /// <summary>
    /// This is empty in this stub; the game's map handles its input, zoom, mode changes and pins
    /// here every frame.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update() { }

    /// <summary>The world point under a screen point on the open map image.</summary>
    Vector3 ScreenToWorldPoint(Vector3 screenPoint)
    {
        var image = m_mode == MapMode.Large ? m_mapImageLarge : m_mapImageSmall;
        var corners = new Vector3[4];
        image.rectTransform.GetWorldCorners(corners);
        float u = (screenPoint.x - corners[0].x) / (corners[2].x - corners[0].x);
        float v = (screenPoint.y - corners[0].y) / (corners[2].y - corners[0].y);
        Rect uv = image.uvRect;
        float worldSize = m_pixelSize * m_textureSize;
        return new Vector3((uv.x + u * uv.width - 0.5f) * worldSize, 0f, (uv.y + v * uv.height - 0.5f) * worldSize);
    }
}
