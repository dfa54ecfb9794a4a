/*
 * Tests for the mod's pure rules and for a few Unity-backed lookups. They cover the pipe-separated
 * mark format with its version rules and limits, the pattern catalog and browsing arithmetic,
 * placements per item type, and the chest projection geometry and sampling math. They also cover
 * copying emblem entries between string dictionaries, the favourite ink list, and the mapping of
 * live cape renderers back to their prefab. Tests that build GameObjects call Driver.Reset before
 * creating anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace MarkYourGear.Tests;

public class RuleTests
{
    /// <summary>
    /// Each string must come back from Encode unchanged, so these are canonical forms of versions
    /// 1, 2 and 3; the version 3 form keeps its sixth field 0 and is not downgraded.
    /// </summary>
    [Theory]
    [InlineData("1|wolf|5|2|4")]
    [InlineData("2|stag|A1B2C3|0|0")]
    [InlineData("3|raven|171C22|1|2|0")]
    public void MarkDataRoundTrips(string text)
    {
        Assert.True(MarkData.TryParse(text, out var data));
        Assert.Equal(text, data.Encode());
    }

    [Fact]
    public void MarkDataStoresHexUpperCase()
    {
        // A version 3 text whose sixth field is 100 is re-encoded as version 2 with that field
        // dropped, and the lowercase hex is stored and written in uppercase.
        Assert.True(MarkData.TryParse("3|stag|a1b2c3|0|0|100", out var data));
        Assert.Equal("A1B2C3", data.ColorHex);
        Assert.Equal("2|stag|A1B2C3|0|0", data.Encode());
    }

    /// <summary>
    /// As these cases show, version 1 accepts a third field up to 5 (not 6 or -1), a fourth below 3
    /// and a fifth below 5. Version 2 needs exactly six hex digits and version 3 needs a sixth
    /// field no higher than 100. Version 4, a missing field and the unknown pattern "nope" are
    /// refused, as is null.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("1|wolf|0|3|0")]
    [InlineData("1|wolf|0|0|5")]
    [InlineData("1|wolf|6|0|0")]
    [InlineData("1|wolf|-1|0|0")]
    [InlineData("3|wolf|A1B2C3|0|0|101")]
    [InlineData("2|wolf|A1B2G3|0|0")]
    [InlineData("2|wolf|A1B2C|0|0")]
    [InlineData("4|wolf|0|0|0")]
    [InlineData("1|wolf|0|0")]
    [InlineData("3|wolf|A1B2C3|0|0")]
    [InlineData("1|nope|0|0|0")]
    public void MarkDataRejects(string text)
    {
        Assert.False(MarkData.TryParse(text, out var data));
        // A failed parse must leave the out value null, not a partly filled mark.
        Assert.Null(data);
    }

    [Fact]
    public void MarkDataRejectsTextOver64Chars()
    {
        // The head is 11 characters. With 52 zeros plus "4" the text is 64 characters long and
        // parses, so leading zeros in the last field are accepted; one more zero makes 65
        // characters and is refused.
        string head = "1|wolf|0|0|";
        Assert.True(MarkData.TryParse(head + new string('0', 63 - head.Length) + "4", out _));
        Assert.False(MarkData.TryParse(head + new string('0', 64 - head.Length) + "4", out _));
    }

    [Fact]
    public void CatalogCountsPerCategory()
    {
        // Categories 0 to 5 hold 11 patterns, 6 and 7 hold 20, and category 8 exists but is empty,
        // so Count returns 0 there instead of failing.
        Assert.Equal(new[] { 11, 11, 11, 11, 11, 11, 20, 20, 0 }, Enumerable.Range(0, 9).Select(PatternCatalog.Count));
    }

    /// <summary>
    /// At wraps the index around the category size in both directions. In category 0 (11 patterns),
    /// 11 becomes 0 and -1 becomes 10. In category 7 (20 patterns), -21 becomes 19, the last entry.
    /// </summary>
    [Theory]
    [InlineData(0, 11, "raven_crest")]
    [InlineData(0, -1, "lynx")]
    [InlineData(7, -21, "thigh_valkyrie_wing")]
    public void CatalogAtWraps(int category, int index, string id) => Assert.Equal(id, PatternCatalog.At(category, index).Id);

    [Fact]
    public void CatalogIndexRoundTrips()
    {
        // Index gives the position within the pattern's own category, so At(category, Index(id))
        // must return the identical instance for every browsable pattern.
        foreach (var p in PatternCatalog.Patterns) Assert.Same(p, PatternCatalog.At(p.Category, PatternCatalog.Index(p.Id)));
        Assert.Equal(10, PatternCatalog.Index("lynx"));
        Assert.Null(PatternCatalog.Find("nope"));
        Assert.Equal(-1, PatternCatalog.Index("nope"));
    }

    [Fact]
    public void CatalogKeepsClassicRavenOutOfBrowsing()
    {
        Assert.Equal("Patterns.raven", PatternCatalog.Find("raven").Resource);
        Assert.Equal(-1, PatternCatalog.Index("raven"));
        Assert.DoesNotContain(PatternCatalog.Patterns, p => p.Id == "raven");
    }

    /// <summary>
    /// Move steps by one and wraps: 4+1 in 5 gives 0 and 0-1 gives 4. A count of 0 yields 0 rather
    /// than dividing by zero.
    /// </summary>
    [Theory]
    [InlineData(4, 1, 5, 0)]
    [InlineData(0, -1, 5, 4)]
    [InlineData(3, 1, 0, 0)]
    public void BrowserMoveWraps(int index, int step, int count, int expected) => Assert.Equal(expected, BrowserPages.Move(index, step, count));

    /// <summary>
    /// A page step from 17 in 30 stops at the last index, 29, instead of running past the end, and
    /// a page step from 29 wraps to 5. An empty list yields 0.
    /// </summary>
    [Theory]
    [InlineData(17, 1, 30, 29)]
    [InlineData(29, 1, 30, 5)]
    [InlineData(3, 1, 0, 0)]
    public void BrowserMovePage(int index, int step, int count, int expected) => Assert.Equal(expected, BrowserPages.MovePage(index, step, count));

    [Theory]
    [InlineData("Back", "MarkYourGear.Emblem", "Back")]
    [InlineData("Front", "MarkYourGear.FrontEmblem", "Front")]
    [InlineData("LeftArm", "MarkYourGear.LeftArmEmblem", "Left sleeve")]
    [InlineData("RightArm", "MarkYourGear.RightArmEmblem", "Right sleeve")]
    [InlineData("LeftLeg", "MarkYourGear.LeftLegEmblem", "Left thigh")]
    [InlineData("RightLeg", "MarkYourGear.RightLegEmblem", "Right thigh")]
    public void PlacementKeyAndLabel(string name, string key, string label)
    {
        // Each placement has a fixed storage key under the "MarkYourGear." prefix and a display
        // label; arms and legs are labelled as sleeves and thighs.
        var p = Enum.Parse<Placement>(name);
        Assert.Equal(key, Placements.Key(p));
        Assert.Equal(label, Placements.Label(p));
    }

    [Theory]
    [InlineData("LeftLeg", false, "LeftLeg", "Left thigh")]
    [InlineData("RightLeg", true, "LeftLeg,RightLeg", "Both thighs")]
    [InlineData("RightArm", true, "LeftArm,RightArm", "Both sleeves")]
    [InlineData("Front", true, "Front", "Front")]
    public void PlacementTargets(string name, bool both, string targets, string label)
    {
        // With both set, either side of a pair expands to left then right and gets a plural label.
        // Front has no pair, so the flag changes neither its targets nor its label.
        var p = Enum.Parse<Placement>(name);
        Assert.Equal(targets, string.Join(",", Placements.Targets(p, both)));
        Assert.Equal(label, Placements.SelectionLabel(p, both));
    }

    [Theory]
    [InlineData(ItemDrop.ItemData.ItemType.Chest, "Back,Front,LeftArm,RightArm")]
    [InlineData(ItemDrop.ItemData.ItemType.Legs, "LeftLeg,RightLeg")]
    [InlineData(ItemDrop.ItemData.ItemType.Shoulder, "Back")]
    public void PlacementsForItemType(ItemDrop.ItemData.ItemType type, string expected)
    {
        // Only the item type is set on the shared data, and that is enough to pick the list: chest
        // pieces offer four spots, legs two, shoulder items only Back.
        var item = new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_itemType = type } };
        Assert.Equal(expected, string.Join(",", Placements.For(item)));
    }

    /// <summary>
    /// The region is inclusive at x 0.08 to 0.92 and y 0.25 to 0.96; points a thousandth beyond any
    /// edge are outside.
    /// </summary>
    [Theory]
    [InlineData(0.08f, 0.25f, true)]
    [InlineData(0.92f, 0.96f, true)]
    [InlineData(0.079f, 0.5f, false)]
    [InlineData(0.921f, 0.5f, false)]
    [InlineData(0.5f, 0.249f, false)]
    [InlineData(0.5f, 0.961f, false)]
    public void ChestRegionContainsEdges(float x, float y, bool inside) => Assert.Equal(inside, ChestRegion.Contains(x, y));

    /// <summary>
    /// The front needs normal z strictly above 0.25 and the back strictly below -0.25, so exactly
    /// ±0.25 counts as facing neither way. A positive z never counts for the back.
    /// </summary>
    [Theory]
    [InlineData(0.26f, true, true)]
    [InlineData(0.25f, true, false)]
    [InlineData(-0.26f, false, true)]
    [InlineData(-0.25f, false, false)]
    [InlineData(0.5f, false, false)]
    public void ChestRegionFacingDeadZone(float normalZ, bool front, bool facing) => Assert.Equal(facing, ChestRegion.Facing(normalZ, front));

    /// <summary>
    /// The first triangle lies wholly inside the region, so it keeps its full area 0.5×0.6×0.6 =
    /// 0.18; the second lies wholly outside and gives 0. The third spans x 0.5 to 1.5 and is cut at
    /// x 0.92: 0.42×0.058 + 0.00882 = 0.03318 of its 0.05 survives. Compared to 4 places.
    /// </summary>
    [Theory]
    [InlineData(0.2f, 0.3f, 0.8f, 0.3f, 0.5f, 0.9f, 0.18)]
    [InlineData(0f, 0f, 0.05f, 0f, 0f, 0.1f, 0)]
    [InlineData(0.5f, 0.5f, 1.5f, 0.5f, 0.5f, 0.6f, 0.03318)]
    public void ChestRegionClippedArea(float ax, float ay, float bx, float by, float cx, float cy, double area) =>
        Assert.Equal(area, ChestRegion.ClippedArea(ax, ay, bx, by, cx, cy), 4);

    [Fact]
    public void SkeletonNormalisesNames()
    {
        // Matching ignores case, underscores, spaces, dots and suffixes, so "PELVIS", "neck_01",
        // "Left_Arm" and "upper arm.R" resolve. The outputs are array indices, and the hand and
        // forearm entries are not what the call returns.
        Assert.True(ChestSkeleton.Resolve(new[] { "Root", "PELVIS", "neck_01", "Left_Arm", "upper arm.R", "LeftHand", "RightForeArm" },
            out int hips, out int neck, out int left, out int right));
        Assert.Equal((1, 2, 3, 4), (hips, neck, left, right));
    }

    [Fact]
    public void SkeletonNeedsHipsAndNeckOnly()
    {
        // Only hips and neck are required; a missing arm gives -1, while a missing neck or hips
        // makes Resolve return false.
        Assert.True(ChestSkeleton.Resolve(new[] { "Hips", "Neck" }, out _, out _, out int left, out int right));
        Assert.Equal((-1, -1), (left, right));
        Assert.False(ChestSkeleton.Resolve(new[] { "Hips", "Spine", "LeftArm" }, out _, out _, out _, out _));
        Assert.False(ChestSkeleton.Resolve(new[] { "Spine", "Neck" }, out _, out _, out _, out _));
    }

    [Theory]
    [InlineData(0.25f, 0.25f, 1f, true, 0.5, 0.25)]
    [InlineData(1f, 1f, 1f, false, -1, 1)]
    [InlineData(0.25f, 0f, 0f, false, 0, 0)]
    public void Barycentric(float x, float y, float cy, bool inside, double a, double b)
    {
        // The triangle is (0,0), (1,0), (0,cy) and the weights belong to those corners in order.
        // (0.25,0.25) gives 0.5, 0.25, 0.25; (1,1) gives a = -1 and lies outside. With cy = 0 the
        // triangle is degenerate, so the call fails and all weights are 0.
        Assert.Equal(inside, ProjectionMath.Barycentric(x, y, 0, 0, 1, 0, 0, cy, out float wa, out float wb, out float wc));
        Assert.Equal(a, wa, 4);
        Assert.Equal(b, wb, 4);
        Assert.Equal(cy == 0 ? 0 : 1 - a - b, wc, 4);
    }

    [Theory]
    [InlineData(0.5f, 0.74f, 1f, true, 0.5, 0.5)]
    [InlineData(0.62f, 0.8f, 2f, true, 0.75, 0.75)]
    [InlineData(0.8f, 0.74f, 1f, false, 1.125, 0.5)]
    public void EmblemUV(float x, float y, float bodyHeight, bool inside, double u, double v)
    {
        // With the default mark and width 1, x = 0.5 maps to u = 0.5, and each 0.12 to the right
        // adds 0.25. So x = 0.8 gives u = 1.125, which is reported as outside.
        Assert.Equal(inside, ProjectionMath.EmblemUV(x, y, 1f, bodyHeight, new MarkData(), out float eu, out float ev));
        Assert.Equal(u, eu, 4);
        Assert.Equal(v, ev, 4);
    }

    [Fact]
    public void TransferCapturesOnlyValidEmblems()
    {
        var source = new Dictionary<string, string>
        {
            ["MarkYourGear.Emblem"] = "1|wolf|0|1|2", ["MarkYourGear.LeftLegEmblem"] = "bad",
            ["Other.Emblem"] = "1|wolf|0|1|2", ["MarkYourGear.Note"] = "1|wolf|0|1|2", ["MarkYourGear.EmblemX"] = "1|wolf|0|1|2"
        };
        // Only keys that are exactly a placement key and carry a parseable mark are kept: "bad"
        // fails to parse, and another prefix, "Note" or "EmblemX" never match. A null source gives
        // an empty result.
        Assert.Equal(new[] { "MarkYourGear.Emblem" }, MarkTransfer.Capture(source).Keys);
        Assert.Empty(MarkTransfer.Capture(null));
    }

    [Fact]
    public void TransferRestoreReportsOnlyWrites()
    {
        var saved = new Dictionary<string, string> { ["MarkYourGear.Emblem"] = "1|wolf|0|1|2" };
        var target = new Dictionary<string, string>(saved);
        // Restore returns true only when it writes: an equal value is left alone, a differing one
        // is overwritten, and a missing one is added.
        Assert.False(MarkTransfer.Restore(saved, target));
        target["MarkYourGear.Emblem"] = "1|stag|0|1|2";
        Assert.True(MarkTransfer.Restore(saved, target));
        Assert.Equal("1|wolf|0|1|2", target["MarkYourGear.Emblem"]);
        target.Clear();
        Assert.True(MarkTransfer.Restore(saved, target));
        Assert.Single(target);
    }

    /// <summary>
    /// A 2×2 grid read row by row, so u picks the column and v the row.
    /// </summary>
    static readonly byte[] Quad = { 0, 100, 200, 255 };

    /// <summary>
    /// Bilinear rounds, so the centre mean of 0, 100, 200 and 255 (138.75) becomes 139. Coordinates
    /// outside 0 to 1 clamp to the nearest edge: (-1,2) gives the v = 1 corner, 200.
    /// </summary>
    [Theory]
    [InlineData(0f, 0f, 0)]
    [InlineData(1f, 1f, 255)]
    [InlineData(0.5f, 0f, 50)]
    [InlineData(0.5f, 0.5f, 139)]
    [InlineData(-1f, 2f, 200)]
    [InlineData(2f, -1f, 100)]
    public void Bilinear(float u, float v, int expected) => Assert.Equal(expected, StampSampling.Bilinear(Quad, 2, 2, u, v));

    [Theory]
    [InlineData(true, 256, 128, 2048, 1024)]
    [InlineData(true, 4096, 1, 2048, 1)]
    [InlineData(false, 2048, 512, 1024, 512)]
    public void StampDimensions(bool chest, int sw, int sh, int w, int h)
    {
        // Chest stamps come out 2048 wide in both cases: 256×128 becomes 2048×1024 and 4096×1
        // becomes 2048×1. Other stamps turn 2048×512 into 1024×512.
        StampSampling.Dimensions(chest, sw, sh, out int width, out int height);
        Assert.Equal((w, h), (width, height));
    }

    [Fact]
    public void CoverageKeepsStrongestNonzeroAscending()
    {
        // With alpha sampled from Quad as in Bilinear, index 5 gets 0 and is dropped. Index 3 gets
        // 100, 255 and 50 and keeps 255. Index 1 gets 200. The output lists indices in ascending
        // order.
        var samples = new List<ProjectionSample>
        {
            new(5, 0, 0), new(3, 1, 0), new(3, 1, 1), new(1, 0, 1), new(3, 0.5f, 0)
        };
        var coverage = StampCoverage.Build(samples, 8, Quad, 2, 2);
        Assert.Equal(new[] { 1, 3 }, coverage.Indices);
        Assert.Equal(new byte[] { 200, 255 }, coverage.Alpha);
    }

    [Fact]
    public void ArmorCoverageSample()
    {
        var mask = new byte[ArmorCoverage.Size * ArmorCoverage.Size];
        // The mask is 256×256 and row-major: row 3, column 5.
        mask[3 * 256 + 5] = 77;
        // A null mask means full coverage, 255, even for coordinates outside 0 to 1. Swapping u
        // and v, or leaving the range, reads 0.
        Assert.Equal(255, ArmorCoverage.Sample(null, 2f, -1f));
        Assert.Equal(77, ArmorCoverage.Sample(mask, 5.5f / 256, 3.5f / 256));
        Assert.Equal(0, ArmorCoverage.Sample(mask, 3.5f / 256, 5.5f / 256));
        Assert.Equal(0, ArmorCoverage.Sample(mask, 1f, 0.5f));
        Assert.Equal(0, ArmorCoverage.Sample(mask, 0.5f, -0.01f));
    }

    [Fact]
    public void FavouritesLoadValidUniqueUpTo12()
    {
        var inks = new FavouriteInks();
        // " aabbcc" is trimmed and uppercased, and the later "AABBCC" is a duplicate. Non-hex,
        // seven- and five-digit and empty entries are skipped. Only 10 of the 12 generated colours
        // (000000 to 00000B) fit under the cap of 12.
        inks.Load(" aabbcc,112233,AABBCC,zzzzzz,1234567,12345,," + string.Join(",", Enumerable.Range(0, 12).Select(i => "0000" + i.ToString("X2"))));
        Assert.Equal(12, inks.Colors.Count);
        Assert.Equal("AABBCC,112233,000000,000001", string.Join(",", inks.Colors.Take(4)));
        Assert.Equal(string.Join(",", inks.Colors), inks.Encode());
        inks.Load(null);
        Assert.Empty(inks.Colors);
    }

    [Fact]
    public void FavouritesToggle()
    {
        var inks = new FavouriteInks();
        inks.Load("AABBCC,112233");
        // Toggling a present colour removes it and toggling an absent one adds it, both returning
        // true. On a full list an add is refused with false and nothing changes.
        Assert.True(inks.Toggle("AABBCC"));
        Assert.Equal("112233", inks.Encode());
        Assert.True(inks.Toggle("445566"));
        Assert.Equal("112233,445566", inks.Encode());
        inks.Load(string.Join(",", Enumerable.Range(0, 12).Select(i => "0000" + i.ToString("X2"))));
        Assert.False(inks.Toggle("445566"));
        Assert.Equal(12, inks.Colors.Count);
    }

    [Fact]
    public void FavouritesNext()
    {
        var inks = new FavouriteInks();
        // An empty list returns the current colour. Otherwise Next cycles in list order, wraps
        // from the last to the first, and starts at the first for an unlisted colour.
        Assert.Equal("ABCDEF", inks.Next("ABCDEF"));
        inks.Load("AABBCC,112233");
        Assert.Equal("112233", inks.Next("AABBCC"));
        Assert.Equal("AABBCC", inks.Next("112233"));
        Assert.Equal("AABBCC", inks.Next("ABCDEF"));
    }

    /// <summary>
    /// A unit square in the XY plane with UVs equal to its positions, split into two triangles.
    /// </summary>
    static Mesh Quad3D()
    {
        var mesh = new Mesh
        {
            vertices = new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(1, 1, 0) },
            uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) }
        };
        mesh.SetTriangles(new[] { 0, 2, 1, 2, 3, 1 }, 0);
        return mesh;
    }

    /// <summary>
    /// Attaches to a parent only if one is given, and gives the node a MeshFilter and MeshRenderer
    /// only when a mesh is passed.
    /// </summary>
    static GameObject Node(string name, GameObject parent, Mesh mesh = null)
    {
        var go = new GameObject(name);
        if (parent) go.transform.SetParent(parent.transform);
        if (mesh) { go.AddComponent<MeshFilter>().sharedMesh = mesh; go.AddComponent<MeshRenderer>(); }
        return go;
    }

    [Fact]
    public void CapeReferenceMapsCloneToPrefabChild()
    {
        Driver.Reset();
        // The prefab child has two children both named "Cloth", so name alone cannot choose. The
        // second live Cloth must map to the second prefab Cloth, which means sibling position is
        // also used after "(Clone)" is matched to "Child".
        var prefab = Node("Cape", null);
        var child = Node("Child", prefab);
        Node("Cloth", child, Quad3D());
        var wanted = Node("Cloth", child, Quad3D());
        var live = Node("Child(Clone)", null);
        Node("Cloth", live, Quad3D());
        var cloth = Node("Cloth", live, Quad3D());
        Assert.Same(wanted.GetComponent<MeshRenderer>(),
            CapeReference.Resolve(cloth.GetComponent<MeshRenderer>(), new List<GameObject> { live }, prefab));
    }

    [Theory]
    [InlineData("prefab", "item prefab is unavailable")]
    [InlineData("outside", "outside its attachment hierarchy")]
    [InlineData("missing", "attachment not found: Other")]
    [InlineData("ambiguous", "Ambiguous original cape attachment: Child")]
    [InlineData("path", "renderer path not found: Cloth")]
    [InlineData("mesh", "geometry does not match")]
    public void CapeReferenceRefuses(string fault, string message)
    {
        Driver.Reset();
        var prefab = Node("Cape", null);
        // Three vertices and no triangles, so its geometry cannot match the quad on the live
        // clone.
        var triangle = new Mesh { vertices = new[] { Vector3.zero, Vector3.right, Vector3.up } };
        Node("Child", prefab, fault == "mesh" ? triangle : Quad3D());
        if (fault == "ambiguous") Node("Child", prefab);
        var live = Node(fault == "missing" ? "Other(Clone)" : "Child(Clone)", null, Quad3D());
        var renderer = fault == "path" ? Node("Cloth", live, Quad3D()).GetComponent<Renderer>()
            : fault == "outside" ? Node("Child", null, Quad3D()).GetComponent<Renderer>() : live.GetComponent<Renderer>();
        // Each fault raises a plain Exception, and only a fragment of its message is checked.
        var e = Assert.Throws<Exception>(() => CapeReference.Resolve(renderer, new List<GameObject> { live }, fault == "prefab" ? null : prefab));
        Assert.Contains(message, e.Message);
    }

    [Theory]
    [InlineData(255, false)]
    [InlineData(0, true)]
    public void CapeSurfaceRefusesStampOverTransparentTexture(byte alpha, bool refused)
    {
        Driver.Reset();
        var texture = new Texture2D(16, 16, TextureFormat.RGBA32, false);
        // 16×16 = 256 pixels, all with the same colour and alpha.
        texture.SetPixels32(Enumerable.Repeat(new Color32(200, 50, 50, alpha), 256).ToArray());
        texture.Apply();
        var material = new Material(Shader.Find("Standard"));
        material.SetTexture("_MainTex", texture);
        var prefab = Node("Cape", null);
        Node("Child", prefab, Quad3D());
        var live = Node("Child(Clone)", null, Quad3D());
        live.GetComponent<MeshRenderer>().sharedMaterial = material;
        var surface = CapeSurface.Find(new List<GameObject> { live }, capePrefab: prefab);
        try
        {
            // A stamp over fully transparent texture is refused with StampCoverageException, while
            // an opaque one applies. Dispose runs in either case.
            if (refused) Assert.Throws<StampCoverageException>(() => surface.Apply(new MarkData()));
            else Assert.True(surface.Apply(new MarkData()));
        }
        finally { surface.Dispose(); }
    }
}
