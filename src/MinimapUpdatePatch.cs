/*
 * After each Minimap Update, when the large map is open and a place or cancel hotkey is down over
 * the bare map image, the mouse position is turned into a world point through a reflected
 * ScreenToWorldPoint, and a zone, next or cancelzone request goes out through the plugin.
 * DrawZoneCircles projects the current and next zone circles from world space onto the active map
 * image's GUI rect and draws them as clipped segments, using Unity GUI calls that are only valid
 * during OnGUI. A 1x1 white texture is created on first draw and released by Cleanup. Private
 * Minimap fields are read by reflection, and when one is missing the code falls back to a default
 * or returns early.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValheimBattleRoyale;

[HarmonyPatch(typeof(Minimap), "Update")]
internal static class MinimapUpdatePatch
{
    /// <summary>
    /// Looked up once, by exact name and a single Vector3 parameter; if no such method exists it
    /// stays null and Postfix does nothing.
    /// </summary>
    private static readonly MethodInfo ScreenToWorldPoint = FindMethod(
        "ScreenToWorldPoint", typeof(Vector3));

    /// <summary>
    /// Any of these can be null if the field is absent; every use either applies ?. or hands the
    /// field to GetNumericField, which returns its fallback.
    /// </summary>
    private static readonly FieldInfo MapImageLargeField = AccessTools.Field(typeof(Minimap), "m_mapImageLarge");
    private static readonly FieldInfo MapImageSmallField = AccessTools.Field(typeof(Minimap), "m_mapImageSmall");
    private static readonly FieldInfo PixelSizeField = AccessTools.Field(typeof(Minimap), "m_pixelSize");
    private static readonly FieldInfo TextureSizeField = AccessTools.Field(typeof(Minimap), "m_textureSize");
    /// <summary>
    /// Shared by every line drawn; DrawLine creates it on first use and Cleanup destroys it.
    /// </summary>
    private static Texture2D _lineTex;

    /// <summary>
    /// Parameter types must match exactly and in order, with no assignability check; the first
    /// match in reflection order is returned, or null when none matches.
    /// </summary>
    private static MethodInfo FindMethod(string name, params Type[] parameterTypes)
    {
        foreach (var candidate in typeof(Minimap).GetMethods(
                     BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
        {
            if (!string.Equals(candidate.Name, name, StringComparison.Ordinal)) continue;
            var parameters = candidate.GetParameters();
            if (parameters.Length != parameterTypes.Length) continue;
            var matched = true;
            for (int i = 0; i < parameters.Length; i++)
            {
                if (parameters[i].ParameterType != parameterTypes[i])
                {
                    matched = false;
                    break;
                }
            }
            if (matched) return candidate;
        }
        return null;
    }

    private static void Postfix(Minimap __instance)
    {
        var plugin = ValheimBattleRoyalePlugin.Instance;
        // Large-map clicks need the plugin, a local player and the reflected conversion method.
        if (plugin == null || Player.m_localPlayer == null || ScreenToWorldPoint == null) return;
        if (__instance.m_mode != Minimap.MapMode.Large) return;

        bool place = plugin.PlaceZoneHotkey.Value.IsDown();
        bool cancel = plugin.CancelZoneHotkey.Value.IsDown();
        // Nothing happens unless a hotkey is down and CanUseMapInput confirms the pointer is over
        // the large map image and not over a control.
        if ((!place && !cancel) || !CanUseMapInput(__instance)) return;

        // Cancel is checked first, so when both hotkeys are down in the same frame only the cancel
        // is handled.
        if (cancel)
        {
            if (ZoneState.Phase == ZonePhase.Shrinking)
            {
                ValheimBattleRoyalePlugin.Log.LogInfo("Map Ctrl+Click ignored: zone shrinking is already in progress.");
                return;
            }
            ValheimBattleRoyalePlugin.Log.LogInfo(ZoneState.HasNext ? "Map Ctrl+Click: cancel next zone" : "Map Ctrl+Click: cancel current/start zone");
            // The log picks "next" or "current/start" from local HasNext, but the request itself
            // names no target, only a zero position and radius.
            plugin.SendRequest("cancelzone", Vector3.zero, 0f);
            return;
        }

        if (place)
        {
            if (ZoneState.Phase == ZonePhase.Shrinking)
            {
                ValheimBattleRoyalePlugin.Log.LogInfo("Map Shift+Click ignored: zone shrinking is already in progress.");
                return;
            }
            try
            {
                var world = (Vector3)ScreenToWorldPoint.Invoke(__instance, new object[] { Input.mousePosition });
                // Height is dropped because only x and z are used to place and draw zones.
                world.y = 0f;
                if (!ZoneState.HasCurrent)
                {
                    ValheimBattleRoyalePlugin.Log.LogInfo($"Map Shift+Click: initial zone at X={world.x:F0} Z={world.z:F0}");
                    // A radius of 0 asks the server for its own InitialRadius, as br zone without one.
                    plugin.SendRequest("zone", world, 0f);
                }
                else
                {
                    // When a next zone exists its radius is sent again, so moving it keeps its
                    // size; otherwise 0 is sent, which the log calls an automatic radius.
                    float keepRadius = ZoneState.HasNext ? ZoneState.NextRadius : 0f;
                    ValheimBattleRoyalePlugin.Log.LogInfo(ZoneState.HasNext
                        ? $"Map Shift+Click: move next zone to X={world.x:F0} Z={world.z:F0}, keep R={keepRadius:F0}"
                        : $"Map Shift+Click: next zone at X={world.x:F0} Z={world.z:F0} (automatic radius)");
                    plugin.SendRequest("next", world, keepRadius);
                }
            }
            catch (Exception ex)
            {
                // Also catches exceptions wrapped by the reflected Invoke, so a failed conversion
                // is logged rather than thrown out of Update.
                ValheimBattleRoyalePlugin.Log.LogError("Map click conversion failed: " + ex);
            }
        }
    }

    /// <summary>
    /// Returns true only if no text field is active, the large image is active, the mouse lies
    /// inside its rect, and the topmost UI hit is the image or a child of it with no Selectable
    /// above it; a button drawn over the map therefore blocks the click.
    /// </summary>
    private static bool CanUseMapInput(Minimap map)
    {
        if (ValheimBattleRoyalePlugin.IsTextInputActive()) return false;

        var imageObject = MapImageLargeField?.GetValue(map) as Graphic;
        if (imageObject == null || !imageObject.isActiveAndEnabled) return false;

        var canvas = imageObject.canvas;
        // Unity expects a null camera for screen-space overlay canvases and the canvas camera
        // otherwise.
        Camera eventCamera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        if (!RectTransformUtility.RectangleContainsScreenPoint(imageObject.rectTransform,
                Input.mousePosition, eventCamera)) return false;

        var eventSystem = EventSystem.current;
        if (eventSystem == null) return false;
        var data = new PointerEventData(eventSystem) { position = Input.mousePosition };
        var results = new List<RaycastResult>();
        eventSystem.RaycastAll(data, results);
        if (results.Count == 0) return false;

        // RaycastAll sorts its results, so the first entry is the topmost UI element under the
        // pointer.
        var hit = results[0].gameObject.transform;
        return (hit == imageObject.transform || hit.IsChildOf(imageObject.transform)) &&
               hit.GetComponentInParent<Selectable>() == null;
    }

    internal static void Cleanup()
    {
        // Destroy is deferred by Unity; clearing the field lets the next DrawLine create a new
        // texture.
        if (_lineTex != null) UnityEngine.Object.Destroy(_lineTex);
        _lineTex = null;
    }

    /// <summary>
    /// Draws nothing without a current zone. World size is pixel size times texture size, 2048
    /// world units with the fallbacks of 1 and 2048; the current circle is green, the next one
    /// yellow, both 3 pixels wide.
    /// </summary>
    internal static void DrawZoneCircles(Minimap map)
    {
        if (!ZoneState.HasCurrent || map == null) return;
        try
        {
            if (GetActiveMapImage(map) is not { } image) return;
            if (!TryGetImageGeometry(image, out var uvRect, out var screenRect)) return;

            float pixelSize = GetNumericField(PixelSizeField, map, 1f);
            float textureSize = GetNumericField(TextureSizeField, map, 2048f);
            float worldSize = pixelSize * textureSize;
            // Prevents the divisions by worldSize and by the UV width and height in WorldToGui.
            if (worldSize <= 0.001f || Mathf.Abs(uvRect.width) < 0.00001f || Mathf.Abs(uvRect.height) < 0.00001f) return;

            // The current circle takes the plugin's effective center and radius, while the next
            // circle reads ZoneState directly.
            var current = ValheimBattleRoyalePlugin.Instance.GetEffectiveCurrentCenter();
            float currentRadius = ValheimBattleRoyalePlugin.Instance.GetEffectiveCurrentRadius();
            DrawCircle(current, currentRadius, new Color(0.2f, 1f, 0.25f, 0.95f), uvRect, screenRect, worldSize, 3f);

            if (ZoneState.HasNext)
                DrawCircle(ZoneState.NextCenter, ZoneState.NextRadius, new Color(1f, 0.85f, 0.15f, 0.95f), uvRect, screenRect, worldSize, 3f);
        }
        catch (Exception ex)
        {
            // Any failure in reflection or drawing is passed to the plugin's Diagnose under the
            // key "overlay-error" instead of being thrown.
            ValheimBattleRoyalePlugin.Instance?.Diagnose("overlay-error", "Zone map overlay unavailable: " + ex, true);
        }
    }

    /// <summary>
    /// Large mode gives the large image; every other mode gives the small one.
    /// </summary>
    private static object GetActiveMapImage(Minimap map)
    {
        return map.m_mode == Minimap.MapMode.Large
            ? MapImageLargeField?.GetValue(map)
            : MapImageSmallField?.GetValue(map);
    }

    /// <summary>
    /// Always measures the small image, whatever the map mode; any exception yields false with a
    /// default rect.
    /// </summary>
    internal static bool TryGetSmallMinimapScreenRect(Minimap map, out Rect screenRect)
    {
        screenRect = default;
        if (map == null) return false;
        try
        {
            if (MapImageSmallField?.GetValue(map) is not { } image) return false;
            return TryGetImageGeometry(image, out _, out screenRect);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Convert.ToSingle accepts any convertible numeric, so an int field holding 2048 gives 2048f;
    /// a missing field, a null value or a failed conversion gives the fallback.
    /// </summary>
    private static float GetNumericField(FieldInfo field, object instance, float fallback)
    {
        if (field == null) return fallback;
        var raw = field.GetValue(instance);
        if (raw == null) return fallback;
        try
        {
            return Convert.ToSingle(raw, CultureInfo.InvariantCulture);
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Returns the map image's UV rect (from uvRect) and its screen rect
    /// in GUI coordinates.
    /// </summary>
    private static bool TryGetImageGeometry(object image, out Rect uvRect, out Rect screenRect)
    {
        // Stays the full 0..1 rect when the image type has no Rect-typed uvRect property.
        uvRect = new Rect(0f, 0f, 1f, 1f);
        screenRect = default;

        var uvProp = image.GetType().GetProperty("uvRect",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (uvProp != null && uvProp.PropertyType == typeof(Rect))
            uvRect = (Rect)uvProp.GetValue(image, null);

        var component = image as Component;
        if (component == null || !component.gameObject.activeInHierarchy) return false;
        var rt = component.transform as RectTransform;
        if (rt == null) return false;

        var canvas = component.GetComponentInParent<Canvas>();
        Camera eventCamera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
            ? canvas.worldCamera
            : null;

        var corners = new Vector3[4];
        rt.GetWorldCorners(corners);

        // The bounding box of all four projected corners also covers a rotated or scaled image.
        float minX = float.MaxValue, maxX = float.MinValue;
        float minY = float.MaxValue, maxY = float.MinValue;
        for (int i = 0; i < corners.Length; i++)
        {
            var sp = RectTransformUtility.WorldToScreenPoint(eventCamera, corners[i]);
            minX = Mathf.Min(minX, sp.x);
            maxX = Mathf.Max(maxX, sp.x);
            minY = Mathf.Min(minY, sp.y);
            maxY = Mathf.Max(maxY, sp.y);
        }

        // A zero-area projection is rejected, so callers never divide by an empty rect.
        if (maxX <= minX || maxY <= minY) return false;
        // WorldToScreenPoint gives screen coordinates with Y up; GUI has Y down, so the top edge
        // becomes Screen.height - maxY.
        screenRect = new Rect(minX, Screen.height - maxY, maxX - minX, maxY - minY);
        return true;
    }

    /// <summary>
    /// World x and z map to full-map UV with the world origin at the texture center, then into the
    /// visible UV window, then to GUI pixels with v flipped. Example: worldSize 2048, x=512 gives
    /// fullU 0.75; uvRect xMin 0.5 and width 0.5 give u 0.5; screenRect xMin 100 and width 400 give
    /// x 300. With z=0, uvRect yMin 0.25, height 0.5, screenRect yMax 500 and height 400, the
    /// result is y=300.
    /// </summary>
    private static Vector2 WorldToGui(Vector3 world, Rect uvRect, Rect screenRect, float worldSize)
    {
        float fullU = 0.5f + world.x / worldSize;
        float fullV = 0.5f + world.z / worldSize;

        float u = (fullU - uvRect.xMin) / uvRect.width;
        float v = (fullV - uvRect.yMin) / uvRect.height;

        return new Vector2(screenRect.xMin + u * screenRect.width,
            screenRect.yMax - v * screenRect.height);
    }

    /// <summary>
    /// Draws 128 chords of about 2.8 degrees each, starting at the point along +x; i=128 returns to
    /// the start and closes the loop. A zero radius makes every chord shorter than DrawLine's
    /// minimum, so nothing is drawn.
    /// </summary>
    private static void DrawCircle(Vector3 center, float radius, Color color, Rect uvRect, Rect screenRect,
        float worldSize, float width)
    {
        const int segments = 128;
        var previous = WorldToGui(center + new Vector3(radius, 0f, 0f), uvRect, screenRect, worldSize);
        for (int i = 1; i <= segments; i++)
        {
            float angle = i * Mathf.PI * 2f / segments;
            var next = WorldToGui(center + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius), uvRect, screenRect, worldSize);
            DrawClippedLine(previous, next, color, width, screenRect);
            previous = next;
        }
    }

    private static void DrawClippedLine(Vector2 a, Vector2 b, Color color, float width, Rect clip)
    {
        // Skips only segments with both ends beyond the same edge; segments that cross an edge are
        // drawn and clipped by the GUI group.
        if (a.x < clip.xMin && b.x < clip.xMin || a.x > clip.xMax && b.x > clip.xMax ||
            a.y < clip.yMin && b.y < clip.yMin || a.y > clip.yMax && b.y > clip.yMax)
            return;

        // Inside the group, coordinates are relative to clip and drawing is cut at its bounds,
        // which is why both points are shifted by clip.position.
        GUI.BeginGroup(clip);
        try
        {
            DrawLine(a - clip.position, b - clip.position, color, width);
        }
        finally
        {
            // Runs in finally so the GUI group stack stays balanced if drawing throws.
            GUI.EndGroup();
        }
    }

    private static void DrawLine(Vector2 a, Vector2 b, Color color, float width)
    {
        if (_lineTex == null)
        {
            _lineTex = new Texture2D(1, 1);
            _lineTex.SetPixel(0, 0, Color.white);
            _lineTex.Apply();
        }

        var delta = b - a;
        // Segments shorter than 0.1 pixels are skipped.
        if (delta.sqrMagnitude < 0.01f) return;
        // RotateAroundPivot changes GUI.matrix; matrix and color are restored afterwards so later
        // GUI drawing is neither rotated nor tinted.
        var matrix = GUI.matrix;
        var previousColor = GUI.color;
        try
        {
            GUI.color = color;
            float angle = Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg;
            GUIUtility.RotateAroundPivot(angle, a);
            // A horizontal strip of length |delta| and height width, centered on a's y, rotated
            // about a so that it ends at b; with GUI's downward Y the atan2 angle gives the right
            // clockwise turn.
            GUI.DrawTexture(new Rect(a.x, a.y - width * .5f, delta.magnitude, width), _lineTex);
        }
        finally
        {
            GUI.matrix = matrix;
            GUI.color = previousColor;
        }
    }
}
