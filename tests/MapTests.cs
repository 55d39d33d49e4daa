/*
 * Drives the map through the session: it opens the map, moves the mouse to screen pixels, presses
 * the Shift and Ctrl click chords, and reads the logged zone changes and ZoneState. Pixel offsets
 * from the centre (960, 540) turn into world metres at 20.48 m per pixel. Other facts check which
 * inputs block a click, and read GUI.Drawn to check the circle segments, their clipping and the
 * minimap clip.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static ValheimBattleRoyale.Tests.MatchTests;

namespace ValheimBattleRoyale.Tests;

/// <summary>
/// Jobs 17, 18 and 5 on the map. The large map is 1000 px square in the middle of the 1920×1080
/// screen and shows the 20480 m world, so 1 px is 20.48 m and the screen centre is the world origin.
/// </summary>
public class MapTests
{
    /// <summary>
    /// The chords match the default PlaceZoneHotkey and CancelZoneHotkey written to the config.
    /// </summary>
    const string Place = "press LeftShift+Mouse0", Cancel = "press LeftControl+Mouse0";

    [Fact]
    public void ShiftClicksPlaceTheZoneThenTheNextZoneAndCtrlClicksCancelThem()
    {
        using var game = new GameSession(Fast);
        var shown = game.Do("map", "mouse 1010 540", Place);
        // 1010 is 50 px right of centre, and 50 × 20.48 = 1024 m on X. The radius 3000 is the
        // InitialRadius default.
        Assert.Contains(Info("Map Shift+Click: initial zone at X=1024 Z=0"), shown);
        Assert.Contains(Info("Current zone: X=1024 Z=0 R=3000"), shown);
        // 50 px below centre gives Z=1024, so screen Y grows with world Z here. With a current
        // zone present the click assigns the next zone, with radius 3000 × 0.5 = 1500 and Fast's 4
        // s wait.
        Assert.Contains(Info("Next zone assigned: X=1024 Z=1024 R=1500; wait=4s"), game.Do("mouse 1010 590", Place));
        // A second Shift-click moves the existing next zone instead of assigning a new one.
        Assert.Contains(Info("Next zone moved: X=0 Z=0 R=1500; wait=4s"), game.Do("mouse 960 540", Place));
        // Cancels go in reverse order: the next zone first, then the current one.
        Assert.Contains(Info("Next zone cancelled."), game.Do(Cancel));
        Assert.Contains(Info("Current/start zone cancelled."), game.Do(Cancel));
        Assert.False(ZoneState.HasCurrent);
    }

    [Fact]
    public void AnInitialShiftClickTakesTheServersClampedInitialRadiusAsBrZoneDoes()
    {
        using var game = new GameSession(new[] { "Zone.InitialRadius = 200000" });
        // The configured 200000 comes back as 100000, the same clamped value br zone would use.
        Assert.Contains(Info("Current zone: X=0 Z=0 R=100000"), game.Do("map", "mouse 960 540", Place));
    }

    [Fact]
    public void ClicksAreIgnoredWhileShrinkingTypingOffTheMapOrUnderAButton()
    {
        using var game = new GameSession(Fast);
        // The map is not open yet, so the Shift-click makes no next zone.
        game.Do("br zone 0 0 3000", "mouse 960 540", Place);
        Assert.False(ZoneState.HasNext);
        game.Do("map");
        // Each pair blocks input one way and then undoes it: chat focus, build search focus, and a
        // pointer at X=300, left of the map's 460 px edge.
        foreach (var (block, unblock) in new (Action, Action)[]
                 {
                     (() => Chat.instance.m_hasFocus = true, () => Chat.instance.m_hasFocus = false),
                     (() => Hud.instance.m_buildUi.SearchFieldFocused = true, () => Hud.instance.m_buildUi.SearchFieldFocused = false),
                     (() => game.Do("mouse 300 540"), () => game.Do("mouse 960 540")),
                 })
        {
            block();
            game.Do(Place, Cancel);
            // Neither chord may change anything while input is blocked: the current zone stays and
            // no next zone appears.
            Assert.Equal((true, false), (ZoneState.HasCurrent, ZoneState.HasNext));
            unblock();
        }
        // A Selectable with a raycast-target RawImage is placed on the map image under the
        // pointer, so the click lands on the button and is ignored. The button is destroyed
        // afterwards so it blocks nothing later.
        var button = new GameObject("Button");
        button.transform.SetParent(Minimap.instance.m_mapImageLarge.transform, false);
        button.AddComponent<RawImage>();
        button.AddComponent<Selectable>();
        game.Do(Place);
        Assert.False(ZoneState.HasNext);
        UnityEngine.Object.Destroy(button);

        game.Do("br next 100 0 1000", "br start");
        // 7.5 s is the 3 s countdown plus the 4 s wait plus half a second of shrinking.
        game.Host.Run(7.5);
        Assert.Equal(ZonePhase.Shrinking, ZoneState.Phase);
        Assert.Contains(Info("Map Shift+Click ignored: zone shrinking is already in progress."), game.Do("mouse 900 540", Place));
        Assert.Contains(Info("Map Ctrl+Click ignored: zone shrinking is already in progress."), game.Do(Cancel));
        // The next zone keeps its X=100 after both ignored clicks.
        Assert.Equal(100f, ZoneState.NextCenter.x);
    }

    [Fact]
    public void ZoneCirclesAreDrawnAroundTheClickedPointAndClippedToTheOpenMap()
    {
        using var game = new GameSession(Fast);
        game.Do("map", "mouse 1010 540", Place, "br next 1024 0 1000");
        // Green segments (full green) trace the current zone and yellow ones (full red, partial
        // green) trace the next zone. Each circle is drawn as 128 segments.
        var green = GUI.Drawn.Where(d => d.color.g == 1f).ToList();
        var yellow = GUI.Drawn.Where(d => d.color.r == 1f && d.color.g < 1f).ToList();
        Assert.Equal((128, 128), (green.Count, yellow.Count));
        // 460, 40, 1000, 1000 is the large map's 1000 px square, centred on a 1920×1080 screen.
        Assert.All(GUI.Drawn, d => Assert.Equal(new Rect(460, 40, 1000, 1000), d.clip));
        // 3000 m ÷ 20.48 ≈ 146.48 px.
        float pixels = 3000f / 20.48f;
        Assert.Equal(1010 + pixels, green[0].rect.x, 2);
        // The first segment starts at the circle's rightmost point, and the left middle of every
        // segment lies one radius from the click point.
        Assert.All(green, d => Assert.Equal(pixels, (new Vector2(d.rect.x, d.rect.y + d.rect.height / 2) - new Vector2(1010, 540)).magnitude, 2));
        var last = green[127];
        // The right middle of the last segment, mapped through its matrix, must land back on the
        // start point, which closes the circle.
        var end = last.matrix.MultiplyPoint(new Vector3(last.rect.xMax, last.rect.y + last.rect.height / 2, 0));
        Assert.Equal((1010 + pixels, 540f), (end.x, end.y), new ToleranceComparer());

        // X=9000 is 9000 ÷ 20.48 ≈ 439.5 px right of centre, at about 1399 px. With a 146.5 px
        // radius, much of the circle passes the 1460 px right edge. Segments wholly past that edge
        // are dropped, leaving between 1 and 127, and each kept segment starts or ends inside.
        game.Do("br cancelnext", "br zone 9000 0 3000");
        Assert.InRange(GUI.Drawn.Count, 1, 127);
        Assert.All(GUI.Drawn, d => Assert.True(d.rect.x <= 1460 || d.matrix.MultiplyPoint(new Vector3(d.rect.xMax, d.rect.y + d.rect.height / 2, 0)).x <= 1460));
        // A second map command closes the large map, and drawing then clips to the minimap's 220
        // px square.
        game.Do("map");
        Assert.All(GUI.Drawn, d => Assert.Equal(new Rect(1680, 20, 220, 220), d.clip));
    }

    /// <summary>
    /// Compares float pairs within 0.01. The constant hash sends every pair to Equals.
    /// </summary>
    sealed class ToleranceComparer : System.Collections.Generic.IEqualityComparer<(float, float)>
    {
        public bool Equals((float, float) a, (float, float) b) => Math.Abs(a.Item1 - b.Item1) < 0.01 && Math.Abs(a.Item2 - b.Item2) < 0.01;
        public int GetHashCode((float, float) value) => 0;
    }
}
