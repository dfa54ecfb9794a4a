// Stand-in for a started game world: item database (Hammer, cape, chest and leg armour, recipes at a workbench), UI objects and players with a skinned body.
using System.Collections.Generic;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

public static class World
{
    static readonly string[] Bones = { "Hips", "Spine", "Neck", "LeftArm", "LeftForeArm", "RightArm", "RightForeArm", "LeftUpLeg", "LeftLeg", "RightUpLeg", "RightLeg" };
    static readonly int[] Parents = { -1, 0, 1, 1, 3, 1, 5, 0, 7, 0, 9 };
    internal static readonly Vector3[] Joints = { new Vector3(0, 1, 0), new Vector3(0, 1.2f, 0), new Vector3(0, 1.55f, 0), new Vector3(-.22f, 1.5f, 0), new Vector3(-.27f, 1.2f, 0),
        new Vector3(.22f, 1.5f, 0), new Vector3(.27f, 1.2f, 0), new Vector3(-.11f, .95f, 0), new Vector3(-.11f, .5f, 0), new Vector3(.11f, .95f, 0), new Vector3(.11f, .5f, 0) };
    static Mesh body;

    public static Player Start()
    {
        ZInput.Reset();
        var shelf = new GameObject("Prefabs"); shelf.SetActive(false);
        var rig = Rig(shelf.transform);
        var poses = new Matrix4x4[rig.Length];
        for (int i = 0; i < rig.Length; i++) poses[i] = rig[i].worldToLocalMatrix * shelf.transform.localToWorldMatrix;
        var j = Joints; var down = new Vector3(0, -.27f, 0);
        body = new Geo().Box(new Vector3(-.15f, .9f, -.09f), new Vector3(.15f, 1.58f, .09f), 6, 8, 3, 0, 1, 2).Box(new Vector3(-.1f, 1.58f, -.1f), new Vector3(.1f, 1.85f, .11f), 2, 2, 2, 2)
            .Tube(j[3], j[4], .05f, 8, 4, 3).Tube(j[5], j[6], .05f, 8, 4, 5).Tube(j[4], j[4] + down, .045f, 8, 3, 4).Tube(j[6], j[6] + down, .045f, 8, 3, 6)
            .Tube(j[7], j[8], .065f, 8, 4, 7).Tube(j[9], j[10], .065f, 8, 4, 9).Tube(j[8], new Vector3(-.11f, .05f, 0), .055f, 8, 4, 8).Tube(j[10], new Vector3(.11f, .05f, 0), .055f, 8, 4, 10)
            .Mesh("Body", poses);

        var bench = new GameObject("Workbench").AddComponent<CraftingStation>(); bench.m_name = "$piece_workbench";
        var hammer = Item(shelf, "Hammer", ItemType.Tool, null);
        var cape = Item(shelf, "Cape", ItemType.Shoulder, null);
        Part(cape, "CapeCloth", new Geo().Quad(new Vector3(.25f, .55f, 0), new Vector3(-.5f, 0, 0), new Vector3(0, .95f, 0), 8, 12).Mesh("Cape", null), new Color32(150, 40, 40, 255), null)
            .transform.localPosition = new Vector3(0, 0, -.15f);
        var chest = Item(shelf, "ArmorChest", ItemType.Chest, Mat("_ChestTex", new Color32(110, 80, 50, 255)));
        Part(chest, "ChestPiece", new Geo().Box(new Vector3(-.17f, .92f, -.13f), new Vector3(.17f, 1.6f, .13f), 8, 10, 4, 0, 1, 2).Tube(j[3], j[4], .065f, 10, 6, 3).Tube(j[5], j[6], .065f, 10, 6, 5)
            .Mesh("Chest", poses), new Color32(125, 95, 60, 255), rig);
        var legs = Item(shelf, "ArmorLegs", ItemType.Legs, Mat("_LegsTex", new Color32(60, 65, 85, 255)));
        Part(legs, "LegPiece", new Geo().Tube(j[7], j[8], .075f, 10, 6, 7).Tube(j[9], j[10], .075f, 10, 6, 9).Mesh("Legs", poses), new Color32(70, 75, 95, 255), rig);

        var holder = new GameObject("ObjectDB"); holder.SetActive(false);
        var db = holder.AddComponent<ObjectDB>();
        foreach (var item in new[] { hammer, cape, chest, legs })
        {
            var recipe = ScriptableObject.CreateInstance<Recipe>(); recipe.name = "Recipe_" + item.name;
            recipe.m_item = item.GetComponent<ItemDrop>(); recipe.m_craftingStation = bench;
            db.m_items.Add(item); db.m_recipes.Add(recipe);
        }
        holder.SetActive(true);
        new GameObject("InventoryGui").AddComponent<InventoryGui>(); new GameObject("Menu").AddComponent<Menu>();
        new GameObject("HotkeyBar").AddComponent<HotkeyBar>(); new GameObject("GameCamera").AddComponent<GameCamera>();

        var p = Spawn("Player", Vector3.zero);
        Player.m_localPlayer = p; p.m_knownStations.Add("$piece_workbench"); p.gameObject.AddComponent<PlayerController>();
        Dress(p);
        return p;
    }

    // A second player whose network view is not the owner and reads the local player's synced data.
    public static Player SpawnRemote()
    {
        var p = Spawn("RemotePlayer", new Vector3(2, 0, 0)); var view = p.GetComponent<ZNetView>();
        view.m_owner = false; view.m_zdo = Player.m_localPlayer.GetComponent<ZNetView>().GetZDO();
        Dress(p);
        return p;
    }

    static Player Spawn(string name, Vector3 at)
    {
        var go = new GameObject(name); go.transform.position = at;
        var bones = Rig(go.transform);
        var model = new GameObject("Body"); model.transform.SetParent(go.transform, false);
        var skin = model.AddComponent<SkinnedMeshRenderer>(); skin.sharedMesh = body; skin.bones = bones; skin.rootBone = bones[0];
        var material = Mat("_MainTex", new Color32(224, 180, 150, 255));
        material.SetTexture("_ChestTex", material.GetTexture("_MainTex")); material.SetTexture("_LegsTex", material.GetTexture("_MainTex"));
        skin.sharedMaterial = material;
        var p = go.AddComponent<Player>(); go.AddComponent<ZNetView>(); go.AddComponent<VisEquipment>().m_bodyModel = skin;
        return p;
    }

    static void Dress(Player p)
    {
        int x = 0;
        foreach (var name in new[] { "Cape", "ArmorChest", "ArmorLegs" }) p.EquipItem(p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(name), 1, new Vector2i(x++, 0)));
        p.GetComponent<VisEquipment>().UpdateEquipmentVisuals();
    }

    static Transform[] Rig(Transform root)
    {
        var bones = new Transform[Bones.Length];
        for (int i = 0; i < bones.Length; i++)
        {
            bones[i] = new GameObject(Bones[i]).transform;
            bones[i].SetParent(Parents[i] < 0 ? root : bones[Parents[i]], false);
            bones[i].localPosition = Joints[i] - (Parents[i] < 0 ? Vector3.zero : Joints[Parents[i]]);
        }
        return bones;
    }

    static GameObject Item(GameObject shelf, string name, ItemType type, Material armor)
    {
        var go = new GameObject(name); go.transform.SetParent(shelf.transform, false);
        var data = go.AddComponent<ItemDrop>().m_itemData;
        data.m_shared = new ItemDrop.ItemData.SharedData { m_name = name, m_itemType = type, m_armorMaterial = armor };
        data.m_dropPrefab = go;
        return go;
    }

    // An attachment child of an item prefab: a readable mesh, or a non-readable mesh skinned to the template rig.
    static GameObject Part(GameObject item, string name, Mesh mesh, Color32 color, Transform[] rig)
    {
        var go = new GameObject(name); go.transform.SetParent(item.transform, false);
        Renderer r;
        if (rig == null) { go.AddComponent<MeshFilter>().sharedMesh = mesh; r = go.AddComponent<MeshRenderer>(); }
        else { mesh.UploadMeshData(true); var s = go.AddComponent<SkinnedMeshRenderer>(); s.sharedMesh = mesh; s.bones = rig; s.rootBone = rig[0]; r = s; }
        r.sharedMaterial = Mat("_MainTex", color);
        return go;
    }

    static Material Mat(string property, Color32 color)
    {
        var t = new Texture2D(64, 64); var px = new Color32[64 * 64];
        for (int i = 0; i < px.Length; i++) px[i] = color;
        t.SetPixels32(px); t.Apply();
        var m = new Material(Shader.Find("Standard")); m.SetTexture(property, t);
        return m;
    }
}

// Builds meshes from quads, boxes and tubes; each part gets its own cell of a square uv atlas and its vertices the nearest listed bone.
sealed class Geo
{
    readonly List<Vector3> v = new List<Vector3>(), n = new List<Vector3>(); readonly List<Vector2> uv = new List<Vector2>();
    readonly List<int> tris = new List<int>(), part = new List<int>(), bone = new List<int>();
    int parts;

    public Geo Quad(Vector3 o, Vector3 du, Vector3 dv, int nu, int nv, params int[] bones)
    {
        int start = v.Count; var normal = Vector3.Cross(du, dv).normalized;
        for (int j = 0; j <= nv; j++) for (int i = 0; i <= nu; i++) Add(o + du * ((float)i / nu) + dv * ((float)j / nv), normal, (float)i / nu, (float)j / nv, bones);
        return Grid(start, nu, nv);
    }

    public Geo Box(Vector3 lo, Vector3 hi, int nx, int ny, int nz, params int[] bones)
    {
        var s = hi - lo; Vector3 x = new Vector3(s.x, 0, 0), y = new Vector3(0, s.y, 0), z = new Vector3(0, 0, s.z);
        return Quad(new Vector3(hi.x, lo.y, lo.z), -x, y, nx, ny, bones).Quad(new Vector3(lo.x, lo.y, hi.z), x, y, nx, ny, bones)
            .Quad(lo, z, y, nz, ny, bones).Quad(new Vector3(hi.x, lo.y, hi.z), -z, y, nz, ny, bones)
            .Quad(new Vector3(lo.x, hi.y, hi.z), x, -z, nx, nz, bones).Quad(lo, x, z, nx, nz, bones);
    }

    public Geo Tube(Vector3 a, Vector3 b, float r, int seg, int rings, params int[] bones)
    {
        int start = v.Count; var axis = (b - a).normalized;
        var e1 = Vector3.Cross(axis, Vector3.forward).normalized; var e2 = Vector3.Cross(axis, e1);
        for (int j = 0; j <= rings; j++) for (int i = 0; i <= seg; i++)
        {
            float t = i * 2 * Mathf.PI / seg; var radial = e1 * Mathf.Cos(t) + e2 * Mathf.Sin(t);
            Add(Vector3.Lerp(a, b, (float)j / rings) + radial * r, radial, (float)i / seg, (float)j / rings, bones);
        }
        return Grid(start, seg, rings);
    }

    void Add(Vector3 p, Vector3 normal, float a, float b, int[] bones)
    {
        v.Add(p); n.Add(normal); uv.Add(new Vector2(a, b)); part.Add(parts);
        int best = bones.Length > 0 ? bones[0] : 0;
        foreach (int k in bones) if ((World.Joints[k] - p).sqrMagnitude < (World.Joints[best] - p).sqrMagnitude) best = k;
        bone.Add(best);
    }

    Geo Grid(int start, int nu, int nv)
    {
        for (int j = 0; j < nv; j++) for (int i = 0; i < nu; i++) { int a = start + j * (nu + 1) + i, c = a + nu + 1; tris.AddRange(new[] { a, a + 1, c + 1, a, c + 1, c }); }
        parts++; return this;
    }

    public Mesh Mesh(string name, Matrix4x4[] poses)
    {
        int cells = Mathf.CeilToInt(Mathf.Sqrt(parts)); float gap = cells > 1 ? .02f : 0;
        var atlas = new Vector2[uv.Count];
        for (int i = 0; i < atlas.Length; i++) atlas[i] = new Vector2(part[i] % cells + gap + uv[i].x * (1 - 2 * gap), part[i] / cells + gap + uv[i].y * (1 - 2 * gap)) / cells;
        var m = new Mesh { name = name, vertices = v.ToArray(), normals = n.ToArray(), uv = atlas };
        m.SetTriangles(tris.ToArray(), 0);
        if (poses != null) { m.boneWeights = bone.ConvertAll(k => new BoneWeight { boneIndex0 = k, weight0 = 1 }).ToArray(); m.bindposes = poses; }
        return m;
    }
}
