/*
 * Exercises four UI widgets one at a time. Each test builds its own GameObject hierarchy, advances
 * simulated time through StandIn, and checks transforms, colours, mesh coverage, pool activity or
 * a sliding notice. The button test registers a static click handler and always removes it again.
 * Covered is a geometry helper that the overlay test uses to ask whether any triangle of a
 * populated mesh contains a point.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

// The UI widgets, each from its own start on the stand-in engine.
public class WidgetTests
{
    public WidgetTests()
    {
        // xUnit creates a new instance for every test, so resetting here keeps objects and time
        // from one test out of the next.
        StandIn.Reset();
    }

    [Fact]
    public void AnimatedButtonPressesTintsAndReportsTheClick()
    {
        var go = new GameObject("Button");
        var graphic = new GameObject("Graphic").AddComponent<Image>();
        graphic.transform.SetParent(go.transform);
        var button = go.AddComponent<AnimatedButton>();
        button.colorRoot = graphic.rectTransform;
        button.scaleRoot = graphic.rectTransform;
        var clicks = 0;
        System.Action onClick = () => clicks++;
        // OnButtonClick is static, so the finally block unsubscribes this handler; otherwise
        // clicks in later tests would still increment this counter.
        AnimatedButton.OnButtonClick += onClick;
        try
        {
            StandIn.Frame();
            button.OnPointerDown(new PointerEventData(null));
            StandIn.Run(0.2f);
            // After 0.2 s of holding, the graphic is expected at scale 0.95 with red 0.65 and blue
            // 0.7, and pressing alone reports no click.
            Assert.Equal(0.95f, graphic.transform.localScale.x, 3);
            Assert.Equal(0.65f, graphic.color.r, 3);
            Assert.Equal(0.7f, graphic.color.b, 3);
            Assert.Equal(0, clicks);

            button.OnPointerUp(new PointerEventData(null));
            StandIn.Run(0.2f);
            Assert.Equal(1f, graphic.transform.localScale.x, 3);
            Assert.Equal(Color.white, graphic.color);
            // The click is counted only on release, once the tint and scale have returned to white
            // and 1.
            Assert.Equal(1, clicks);

            // With interactable off, a full press and release changes neither the scale nor the
            // click count.
            button.interactable = false;
            button.OnPointerDown(new PointerEventData(null));
            button.OnPointerUp(new PointerEventData(null));
            StandIn.Run(0.2f);
            Assert.Equal(1f, graphic.transform.localScale.x, 3);
            Assert.Equal(1, clicks);
        }
        finally
        {
            AnimatedButton.OnButtonClick -= onClick;
        }
    }

    /// <summary>
    /// Walks the index list three at a time and takes the sign of the cross product against each
    /// triangle edge. A zero counts as neither sign, so points on an edge are covered. Example:
    /// triangle (0,0),(10,0),(0,10) and point (1,1) give d1=10, d2=80, d3=10, all positive, so the
    /// result is true.
    /// </summary>
    static bool Covered(VertexHelper vh, Vector2 p)
    {
        var v = vh.StandInVertices;
        var idx = vh.StandInIndices;
        for (var i = 0; i < idx.Count; i += 3)
        {
            Vector2 a = v[idx[i]].position, b = v[idx[i + 1]].position, c = v[idx[i + 2]].position;
            float d1 = (p.x - b.x) * (a.y - b.y) - (a.x - b.x) * (p.y - b.y);
            float d2 = (p.x - c.x) * (b.y - c.y) - (b.x - c.x) * (p.y - c.y);
            float d3 = (p.x - a.x) * (c.y - a.y) - (c.x - a.x) * (p.y - a.y);
            bool neg = d1 < 0 || d2 < 0 || d3 < 0, pos = d1 > 0 || d2 > 0 || d3 > 0;
            if (!(neg && pos))
            {
                return true;
            }
        }
        return false;
    }

    [Fact]
    public void TutorialOverlayLeavesItsHoleUncovered()
    {
        var overlay = new GameObject("Overlay").AddComponent<TutorialOverlay>();
        overlay.rectTransform.sizeDelta = new Vector2(400, 200);
        var hole = new GameObject("Hole").AddComponent<Image>();
        hole.transform.SetParent(overlay.transform, false);
        hole.rectTransform.sizeDelta = new Vector2(60, 40);
        hole.rectTransform.anchoredPosition = new Vector2(50, 20);
        overlay.holeRect = hole.rectTransform;

        var mesh = overlay.StandInPopulate();

        // The hole's anchored centre and a point near it must stay open, while (75,35) and points
        // elsewhere on the 400 by 200 overlay must be covered.
        Assert.False(Covered(mesh, new Vector2(50, 20)));
        Assert.False(Covered(mesh, new Vector2(65, 28)));
        Assert.True(Covered(mesh, new Vector2(75, 35)));
        Assert.True(Covered(mesh, new Vector2(50, 50)));
        Assert.True(Covered(mesh, new Vector2(-150, -80)));
        Assert.True(Covered(mesh, new Vector2(150, 20)));

        // Without a hole rect, populating emits no vertices at all.
        overlay.holeRect = null;
        Assert.Empty(overlay.StandInPopulate().StandInVertices);
    }

    [Fact]
    public void ParticleSystemUIEmitsMovesAndRecyclesItsPool()
    {
        var system = new GameObject("Particles").AddComponent<ParticleSystemUI>();
        system.maxParticleCount = 3;
        system.emitMode = ParticleSystemUI.EmitMode.CONTINOUS;
        system.continousInterval = 0.05f;
        system.minSpeed = system.maxSpeed = 100f;
        system.minLifetime = system.maxLifetime = 0.3f;
        system.minParticleSize = system.maxParticleSize = 1f;
        system.startColorA = system.startColorB = Color.white;
        system.endColorA = system.endColorB = Color.red;
        system.sizeCurve = AnimationCurve.Linear(0f, 1f, 1f, 0.5f);

        StandIn.Frame();
        // Instantiated copies carry the "(Clone)" suffix, which separates pooled particles from
        // any template. The pool is filled to maxParticleCount up front, with every particle
        // inactive.
        var pool = system.GetComponentsInChildren<UIParticle>(true).Where(p => p.gameObject.name.EndsWith("(Clone)")).ToList();
        Assert.Equal(3, pool.Count);
        Assert.All(pool, p => Assert.False(p.gameObject.activeSelf));

        // With a 0.05 s interval, 0.2 s is enough to activate all three. A speed of 100 moves each
        // one more than 1 unit, and fading toward red pulls green below 1.
        StandIn.Run(0.2f);
        var active = pool.Where(p => p.gameObject.activeSelf).ToList();
        Assert.Equal(3, active.Count);
        Assert.All(active, p => Assert.True(p.GetComponent<RectTransform>().anchoredPosition.magnitude > 1f));
        Assert.All(active, p => Assert.True(p.GetComponent<Image>().color.g < 1f));

        // A lifetime of 0.3 s lets the first particle expire within the 1 s limit. It is then
        // reused, not cloned again, so the clone count stays 3.
        var first = pool[0];
        StandIn.RunUntil(() => !first.gameObject.activeSelf, 1f);
        Assert.False(first.gameObject.activeSelf);
        StandIn.RunUntil(() => first.gameObject.activeSelf, 1f);
        Assert.True(first.gameObject.activeSelf);
        Assert.Equal(3, system.GetComponentsInChildren<UIParticle>(true).Count(p => p.gameObject.name.EndsWith("(Clone)")));
    }

    [Fact]
    public void HitNoticeSlidesInHoldsAndSlidesOut()
    {
        // The weapon is registered with WeaponManager so that ShowHit can show its icon for the
        // "ROCKET" ID.
        var weapon = ScriptableObject.CreateInstance<WeaponDef>();
        weapon.weaponID = "ROCKET";
        weapon.weaponIcon = Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), Vector2.zero);
        new GameObject("WeaponManager").AddComponent<WeaponManager>().weapons.Add(weapon);
        var ui = new GameObject("HitUI");
        ui.AddComponent<VallaNex.ActionHandler>();
        var hits = ui.AddComponent<UIHitController>();
        var root = new GameObject("Hit");
        root.AddComponent<RectTransform>();
        root.AddComponent<CanvasGroup>();
        hits.hitRoot = root.AddComponent<UIHitHelper>();
        hits.hitRoot.name = new GameObject("Name").AddComponent<TMPro.TextMeshProUGUI>();
        hits.hitRoot.icon = new GameObject("Icon").AddComponent<Image>();
        // The root starts inactive, so ShowHit itself must activate it.
        root.SetActive(false);
        StandIn.Frame();

        hits.ShowHit("Bob", "ROCKET");
        Assert.True(root.activeSelf);
        Assert.Equal("Bob", hits.hitRoot.name.text);
        Assert.Same(weapon.weaponIcon, hits.hitRoot.icon.sprite);
        StandIn.Run(0.4f);
        // After 0.4 s the notice is expected fully opaque at y 0. After another 0.7 s it is hidden
        // again and parked at y 100.
        Assert.Equal(1f, root.GetComponent<CanvasGroup>().alpha, 3);
        Assert.Equal(0f, root.GetComponent<RectTransform>().anchoredPosition.y, 3);
        StandIn.Run(0.7f);
        Assert.False(root.activeSelf);
        Assert.Equal(100f, root.GetComponent<RectTransform>().anchoredPosition.y, 3);
    }
}
