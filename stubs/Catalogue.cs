// Stand-in for the game's vanilla prefabs, written for this project: a small catalogue of the prefabs MidaVia's
// jobs touch (the ward, a stone wall, creature spawners and a spawner area, creatures, a tameable, a ship, a
// chest, stations incl. the eitr refinery, items incl. Refined Eitr, a pickable, plain pieces, the player and
// the hammer's piece table), built once per process as assets that never come alive until instantiated.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

internal static class Catalogue
{
    private static List<GameObject> _prefabs;
    internal static List<GameObject> Prefabs => _prefabs ??= Build();
    internal static GameObject Find(string name) => Prefabs.FirstOrDefault(p => p.name == name);

    private static GameObject Prefab(string name, string layer, params Type[] components)
    {
        var go = new GameObject(name) { m_isAsset = true, layer = LayerMask.NameToLayer(layer) };
        foreach (Type type in components) go.AddComponent(type);
        return go;
    }

    private static GameObject Child(GameObject parent, string name, params Type[] components)
    {
        var go = new GameObject(name) { layer = parent.layer };
        go.transform.SetParent(parent.transform, false);
        foreach (Type type in components) go.AddComponent(type);
        return go;
    }

    private static Texture2D Texture(string name)
    {
        var texture = new Texture2D(4, 4) { name = name };
        texture.SetPixels32(Enumerable.Repeat(new Color32(150, 110, 70, 255), 16).ToArray());
        return texture;
    }

    /// <summary>The visible part: a child "new" with a box mesh and a material of the game's piece shader.</summary>
    private static void Model(GameObject prefab, params (string property, string texture)[] textures)
    {
        GameObject model = Child(prefab, "new", typeof(MeshFilter), typeof(MeshRenderer));
        model.GetComponent<MeshFilter>().sharedMesh = AssetBundle.Primitive(prefab.name);
        var material = new Material(Shader.Find("Custom/Piece")) { name = prefab.name + "_mat" };
        foreach ((string property, string texture) in textures) material.SetTexture(Shader.PropertyToID(property), Texture(texture));
        model.GetComponent<MeshRenderer>().sharedMaterial = material;
    }

    private static GameObject Piece(string name, WearNTear.MaterialType material, params Type[] extra)
    {
        GameObject go = Prefab(name, "piece", new[] { typeof(ZNetView), typeof(global::Piece), typeof(WearNTear), typeof(BoxCollider) }.Concat(extra).ToArray());
        go.GetComponent<ZNetView>().m_persistent = true;
        go.GetComponent<global::Piece>().m_name = "$piece_" + name;
        go.GetComponent<WearNTear>().m_materialType = material;
        go.GetComponent<BoxCollider>().center = new Vector3(0f, 1f, 0f);
        go.GetComponent<BoxCollider>().size = new Vector3(2f, 2f, 2f);
        Model(go, ("_MainTex", name + "_d"));
        return go;
    }

    private static GameObject Item(string name)
    {
        GameObject go = Prefab(name, "item", typeof(ZNetView), typeof(ZSyncTransform), typeof(Rigidbody), typeof(ItemDrop), typeof(BoxCollider));
        go.GetComponent<ZNetView>().m_persistent = true;
        go.GetComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
        go.GetComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.3f);
        return go;
    }

    private static GameObject Creature(string name, params Type[] extra)
    {
        GameObject go = Prefab(name, "character", new[] { typeof(ZNetView), typeof(ZSyncTransform), typeof(Rigidbody), typeof(CapsuleCollider) }.Concat(extra).ToArray());
        go.GetComponent<ZNetView>().m_persistent = true;
        if (go.GetComponent<Character>() == null) go.AddComponent<Character>();
        go.GetComponent<Character>().m_name = "$enemy_" + name.ToLowerInvariant();
        return go;
    }

    private static GameObject CreatureSpawner(string name, GameObject creature, float respawnMinutes, float triggerDistance)
    {
        GameObject go = Prefab(name, "Default", typeof(ZNetView), typeof(global::CreatureSpawner));
        go.GetComponent<ZNetView>().m_persistent = true;
        var spawner = go.GetComponent<global::CreatureSpawner>();
        spawner.m_creaturePrefab = creature;
        spawner.m_respawnTimeMinuts = respawnMinutes;
        spawner.m_triggerDistance = triggerDistance;
        return go;
    }

    private static Smelter Station(GameObject go, ItemDrop fuel, params (GameObject from, GameObject to)[] conversions)
    {
        var smelter = go.GetComponent<Smelter>();
        smelter.m_fuelItem = fuel;
        smelter.m_conversion = conversions.Select(c => new Smelter.ItemConversion { m_from = c.from.GetComponent<ItemDrop>(), m_to = c.to.GetComponent<ItemDrop>() }).ToList();
        return smelter;
    }

    private static List<GameObject> Build()
    {
        foreach (string shader in new[] { "Custom/Piece", "Custom/Creature", "Sprites/Default", "Standard" })
            Shader.Loaded[shader] = new Shader { name = shader };

        GameObject stone = Item("Stone"), wood = Item("Wood"), coal = Item("Coal"), copperOre = Item("CopperOre"), copper = Item("Copper");
        GameObject sap = Item("Sap"), softTissue = Item("Softtissue"), mushroom = Item("Mushroom");
        GameObject bolt = Prefab("eitr_radiation_bolt", "Default", typeof(ZNetView), typeof(Projectile));
        GameObject eitr = Item("Eitr");
        eitr.AddComponent<Radiator>().m_projectile = bolt;

        GameObject player = Prefab("Player", "character", typeof(ZNetView), typeof(ZSyncTransform), typeof(Rigidbody), typeof(CapsuleCollider), typeof(Player));
        player.GetComponent<ZNetView>().m_type = ZDO.ObjectType.Prioritized;
        GameObject surtling = Creature("Surtling"), skeleton = Creature("Skeleton"), greydwarf = Creature("Greydwarf"), boar = Creature("Boar");

        GameObject workbench = Piece("piece_workbench", WearNTear.MaterialType.Wood, typeof(CraftingStation));
        workbench.GetComponent<CraftingStation>().m_name = "$piece_workbench";

        GameObject ward = Piece("guard_stone", WearNTear.MaterialType.Wood, typeof(PrivateArea));
        ward.GetComponent<global::Piece>().m_craftingStation = workbench.GetComponent<CraftingStation>();
        Material wardMaterial = ward.transform.Find("new").GetComponent<Renderer>().sharedMaterial;
        wardMaterial.SetTexture(Shader.PropertyToID("_EmissionMap"), Texture("guard_stone_emissive"));
        wardMaterial.SetColor(Shader.PropertyToID("_EmissionColor"), new Color(0.2f, 0.5f, 1f));
        Child(ward, "flare", typeof(ParticleSystem));
        Child(ward, "Point light", typeof(Light));
        Child(ward, "sfx", typeof(AudioSource));
        GameObject playerBase = Child(ward, "PlayerBase", typeof(SphereCollider), typeof(EffectArea));
        playerBase.GetComponent<SphereCollider>().isTrigger = true;
        playerBase.GetComponent<SphereCollider>().radius = 10f;

        GameObject wall = Piece("stone_wall_1x1", WearNTear.MaterialType.Stone);
        wall.GetComponent<global::Piece>().m_placeEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Prefab("vfx_Place_stone_wall_2x1", "Default") } };
        wall.GetComponent<WearNTear>().m_hitEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Prefab("vfx_RockHit", "Default") } };
        wall.GetComponent<WearNTear>().m_destroyedEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Prefab("vfx_RockDestroyed", "Default") } };
        GameObject woodwall = Piece("woodwall", WearNTear.MaterialType.Wood);
        woodwall.GetComponent<WearNTear>().m_noRoofWear = false;
        GameObject chest = Piece("piece_chest_wood", WearNTear.MaterialType.Wood, typeof(Container));
        GameObject smelter = Piece("smelter", WearNTear.MaterialType.Stone, typeof(Smelter));
        Station(smelter, coal.GetComponent<ItemDrop>(), (copperOre, copper));
        GameObject refinery = Piece("eitrrefinery", WearNTear.MaterialType.Stone, typeof(Smelter));
        GameObject running = Child(refinery, "_enabled", typeof(Radiator));
        running.m_active = false;
        running.GetComponent<Radiator>().m_projectile = bolt;
        Station(refinery, softTissue.GetComponent<ItemDrop>(), (sap, eitr)).m_enabledObject = running;
        refinery.GetComponent<Smelter>().m_maxOre = 20;
        GameObject fermenter = Piece("fermenter", WearNTear.MaterialType.Wood, typeof(Fermenter));

        GameObject stump = Prefab("stubbe", "static_solid", typeof(ZNetView), typeof(StaticPhysics), typeof(BoxCollider));
        stump.GetComponent<ZNetView>().m_persistent = true;
        GameObject pickable = Prefab("Pickable_Mushroom", "piece_nonsolid", typeof(ZNetView), typeof(Pickable));
        pickable.GetComponent<ZNetView>().m_persistent = true;
        pickable.GetComponent<Pickable>().m_itemPrefab = mushroom;
        GameObject impSpawner = CreatureSpawner("Spawner_imp_respawn", surtling, 20f, 40f);
        GameObject skeletonSpawner = CreatureSpawner("Spawner_Skeleton_respawn_30", skeleton, 30f, 20f);
        GameObject nest = Prefab("Spawner_GreydwarfNest", "Default", typeof(ZNetView), typeof(SpawnArea));
        nest.GetComponent<ZNetView>().m_persistent = true;
        nest.GetComponent<SpawnArea>().m_prefabs.Add(new SpawnArea.SpawnData { m_prefab = greydwarf });

        GameObject ship = Prefab("Karve", "vehicle", typeof(ZNetView), typeof(ZSyncTransform), typeof(Rigidbody), typeof(Ship), typeof(MeshCollider));
        ship.GetComponent<ZNetView>().m_persistent = true;
        Mesh hull = AssetBundle.Primitive("default");
        hull.UploadMeshData(true);
        ship.GetComponent<MeshCollider>().sharedMesh = hull;
        GameObject floats = Child(ship, "FloatCollider", typeof(BoxCollider));
        floats.GetComponent<BoxCollider>().size = new Vector3(2f, 0.5f, 8f);
        floats.GetComponent<BoxCollider>().isTrigger = true;
        ship.GetComponent<Ship>().m_floatCollider = floats.GetComponent<BoxCollider>();

        GameObject hammerTable = Prefab("_HammerPieceTable", "Default", typeof(PieceTable));
        hammerTable.GetComponent<PieceTable>().m_pieces.AddRange(new[] { workbench, ward, wall, woodwall, chest, smelter, refinery, fermenter });

        return new List<GameObject>
        {
            stone, wood, coal, copperOre, copper, sap, softTissue, mushroom, bolt, eitr, player, surtling, skeleton, greydwarf,
            boar, workbench, ward, wall, woodwall, chest, smelter, refinery, fermenter, stump, pickable, impSpawner,
            skeletonSpawner, nest, ship, hammerTable
        };
    }
}
