using System;
using System.Collections.Generic;
using System.Text;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Rendering;

namespace MidaVia;

/// <summary>
/// The phantom: a shrunken, stone-coloured copy of the ward on a stone plinth, which makes nearby creature
/// spawners act as if a player were standing there while a chunk observer keeps its zone loaded. This class
/// builds the prefab and registers it.
/// </summary>
internal static class PhantomPiece
{
    internal const string PrefabName = "Landebex_PhantomSpawner";
    internal const int Cost = 10;

    private const string WardPrefab = "guard_stone";
    private const float ModelScale = 0.25f; // the ward clone is shrunk so it reads as a small glowing plate, not a ward
    private const string Description =
        "Makes nearby creature spawners act as if a player were standing here, so a surtling farm keeps " +
        "producing while you're away. Only works inside zones a switched-on Chunk Observer keeps loaded.";
    private const float PlinthHeight = 0.11f;

    internal static readonly int PrefabHash = PrefabName.GetStableHashCode();

    public static void Register()
    {
        GameObject? ward = PrefabManager.Instance.GetPrefab(WardPrefab);
        if (ward == null)
        {
            Log.Error($"The vanilla ward '{WardPrefab}' wasn't found; Phantom Spawner not added.");
            return;
        }

        // Strip throws when the clone still has a PrivateArea or EffectArea, and then nothing is added.
        GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, ward);
        // Order matters. Strip runs first so the PrivateArea and EffectArea are gone before
        // anything else touches the clone. Shrink runs before AddPlinth so the plinth keeps its
        // own size. Redden runs before AddPlinth so the plinth's shared stone material isn't
        // copied and recoloured.
        Strip(prefab);
        Shrink(prefab);
        Redden(prefab);
        AddPlinth(prefab);

        ZNetView nview = prefab.GetComponent<ZNetView>();
        nview.m_persistent = true;

        Piece piece = prefab.GetComponent<Piece>();
        piece.m_primaryTarget = false;
        piece.m_randomTarget = false;
        piece.m_targetNonPlayerBuilt = false;
        // With no crafting station, the piece can be built anywhere with a hammer, matching the
        // empty CraftingStation in the config.
        piece.m_craftingStation = null;
        piece.m_comfort = 0;
        piece.m_isUpgrade = false;
        piece.m_spaceRequirement = 0f;

        // A missing WearNTear is tolerated here, unlike in the observers' Setup.
        WearNTear? wear = prefab.GetComponent<WearNTear>();
        if (wear != null)
        {
            wear.m_noRoofWear = false;
            wear.m_noSupportWear = false;
            wear.m_materialType = WearNTear.MaterialType.Stone; // what stone_wall_1x1 uses
            wear.m_burnable = false;
            wear.m_triggerPrivateArea = false;
            ObserverPiece.CopyEffects(piece, wear);
        }

        prefab.AddComponent<PhantomSpawner>();
        PieceConfig config = new()
        {
            Name = "Landebex's Phantom Spawner",
            Description = Description,
            PieceTable = PieceTables.Hammer,
            Category = MidaViaPlugin.HammerCategory,
            CraftingStation = "",
            Requirements = new[] { new RequirementConfig("Stone", Cost, 0, true) },
        };
        Sprite? icon = ObserverPiece.RenderIcon(prefab);
        if (icon != null)
        {
            config.Icon = icon;
        }
        PieceManager.Instance.AddPiece(new CustomPiece(prefab, false, config));

        BuildPermission.Track(piece);
    }

    private static void Strip(GameObject prefab)
    {
        StringBuilder removed = new();

        // Only the emitter children go.
        foreach (ParticleSystem particles in prefab.GetComponentsInChildren<ParticleSystem>(true))
        {
            // Only child emitters are removed. A ParticleSystem on the root would take the whole
            // prefab with it.
            if (particles == null || particles.gameObject == prefab)
            {
                continue;
            }

            removed.Append("particles ").Append(particles.name).Append("; ");
            // DestroyImmediate is needed because Destroy is deferred and the checks below would
            // still find the component. Removing the emitter's object also removes everything else
            // on it.
            UnityEngine.Object.DestroyImmediate(particles.gameObject);
        }

        // The match is on the exact type, so a subclass of a kept type is removed too.
        HashSet<Type> keep = new() { typeof(ZNetView), typeof(Piece), typeof(WearNTear) };
        foreach (Component component in prefab.GetComponentsInChildren<Component>(true))
        {
            if (component == null)
            {
                continue;
            }

            // Scripts go unless listed above, as do lights, audio sources and trigger colliders.
            bool remove = (component is MonoBehaviour && !keep.Contains(component.GetType()))
                || component is Light or AudioSource
                || (component is Collider collider && collider.isTrigger);
            if (remove)
            {
                removed.Append(component.GetType().Name).Append(" on ").Append(component.name).Append("; ");
                UnityEngine.Object.DestroyImmediate(component);
            }
        }

        Log.Debug($"Phantom Spawner: removed from the ward clone: {removed}");

        // This is a last guard. If either component survived, the clone would still act as a ward.
        if (prefab.GetComponentInChildren<PrivateArea>(true) != null || prefab.GetComponentInChildren<EffectArea>(true) != null)
        {
            throw new InvalidOperationException("the ward clone still has a PrivateArea or EffectArea");
        }
    }

    /// <summary>
    /// A stone plinth under the ward, built from discs (see ClusterModel.DiscStack) in the observers' own
    /// stone material. Everything already there is lifted by the plinth's height first; the plinth gets a
    /// mesh collider matching its mesh.
    /// </summary>
    private static void AddPlinth(GameObject prefab)
    {
        Material? stone = ObserverPiece.ColumnMaterial;
        if (stone == null)
        {
            Log.Warning("Phantom Spawner: the observers' stone material isn't loaded, so it has no plinth.");
            return;
        }

        // Lift the children and colliders so the plinth fits underneath.
        foreach (Transform child in prefab.transform)
        {
            // Every existing child rises by 0.11 so the plinth sits beneath it. Colliders on the
            // root are moved by the same amount below.
            child.localPosition += Vector3.up * PlinthHeight;
        }

        foreach (BoxCollider box in prefab.GetComponents<BoxCollider>())
        {
            box.center += Vector3.up * PlinthHeight;
        }

        foreach (CapsuleCollider capsule in prefab.GetComponents<CapsuleCollider>())
        {
            capsule.center += Vector3.up * PlinthHeight;
        }

        foreach (SphereCollider sphere in prefab.GetComponents<SphereCollider>())
        {
            sphere.center += Vector3.up * PlinthHeight;
        }

        // The plinth is added last and takes the root's layer, so it collides like the rest of the
        // piece.
        GameObject holder = new("plinth") { layer = prefab.layer };
        holder.transform.SetParent(prefab.transform, false);

        Mesh mesh = ClusterModel.DiscStack(PlinthDiscs, "LandebexPhantomSpawner_plinth");
        holder.AddComponent<MeshFilter>().sharedMesh = mesh;
        holder.AddComponent<MeshRenderer>().sharedMaterial = stone;
        holder.AddComponent<MeshCollider>().sharedMesh = mesh;
    }

    /// <summary>The plinth's two discs, as ClusterModel.DiscStack takes them.</summary>
    private static readonly Vector3[] PlinthDiscs =
    {
        new Vector3(0.2f, 0f, 0.07f),
        new Vector3(0.16f, 0.07f, 0.11f),
    };

    /// <summary>Everything's scale (model, colliders) gets multiplied by the same, so the plinth, which is added after this, isn't part of it.</summary>
    private static void Shrink(GameObject prefab)
    {
        foreach (Transform child in prefab.transform)
        {
            // Positions are scaled along with sizes, so at 0.25 a child 2 units up ends up 0.5 up
            // and the parts stay in proportion.
            child.localPosition *= ModelScale;
            child.localScale *= ModelScale;
        }

        foreach (BoxCollider box in prefab.GetComponents<BoxCollider>())
        {
            box.center *= ModelScale;
            box.size *= ModelScale;
        }

        foreach (CapsuleCollider capsule in prefab.GetComponents<CapsuleCollider>())
        {
            capsule.center *= ModelScale;
            capsule.radius *= ModelScale;
            capsule.height *= ModelScale;
        }

        foreach (SphereCollider sphere in prefab.GetComponents<SphereCollider>())
        {
            sphere.center *= ModelScale;
            sphere.radius *= ModelScale;
        }
    }

    private static readonly Color Glow = new(1f, 0.15f, 0.1f);
    private static readonly Color StoneTint = new(0.86f, 0.87f, 0.88f); // cool, only a trace of warmth; the red emission is what carries the phantom

    private static readonly int MainTex = Shader.PropertyToID("_MainTex");
    private static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");
    private static readonly int EmissionMap = Shader.PropertyToID("_EmissionMap");

    /// <summary>
    /// Gives every material a copy whose main texture is a grey stone copy of the ward's wood. A material
    /// with an emission map glows red through it; the others get no emission.
    /// </summary>
    private static void Redden(GameObject prefab)
    {
        // Both caches are keyed by the original. A texture or material shared by several renderers
        // is converted only once, and all of them share the copy.
        Dictionary<Texture, Texture?> textures = new();
        Dictionary<Material, Material> copies = new();

        foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
        {
            Material[] materials = renderer.sharedMaterials;
            for (int i = 0; i < materials.Length; i++)
            {
                Material? source = materials[i];
                if (source == null)
                {
                    continue;
                }

                if (!copies.TryGetValue(source, out Material material))
                {
                    material = new Material(source) { name = source.name + "_phantom" };

                    Texture? wood = material.HasProperty(MainTex) ? material.GetTexture(MainTex) : null;
                    if (wood != null)
                    {
                        // A failed conversion is cached as null, so it isn't tried again and the
                        // material keeps its wood texture.
                        if (!textures.TryGetValue(wood, out Texture? stone))
                        {
                            stone = StoneCopy(wood);
                            textures[wood] = stone;
                        }

                        if (stone != null)
                        {
                            material.SetTexture(MainTex, stone);
                        }
                    }

                    // A material with an emission map glows red through it; the rest get no emission.
                    Texture? map = material.HasProperty(EmissionMap) ? material.GetTexture(EmissionMap) : null;
                    if (map != null && material.HasProperty(EmissionColor))
                    {
                        material.EnableKeyword("_EMISSION");
                        // Glow times 2 is (2, 0.3, 0.2). Going past 1 makes the emission brighter
                        // than the base red.
                        material.SetColor(EmissionColor, Glow * 2f);
                    }
                    else
                    {
                        material.DisableKeyword("_EMISSION");
                    }

                    Log.Debug($"Phantom Spawner: material '{source.name}' ({source.shader?.name}) in stone" +
                        (map != null ? $", red glow on its emission map '{map.name}'." : ", no emission map."));

                    copies[source] = material;
                }

                // Unity returns a copy of sharedMaterials, so the edited array has to be assigned
                // back below.
                materials[i] = material;
            }

            renderer.sharedMaterials = materials;
        }
    }

    /// <summary>
    /// A stone-tinted copy of the texture with mipmaps, or null where it can't be made. Each pixel's
    /// luminance is scaled and lifted off black, so the darkest grain is dim grey, then tinted.
    /// </summary>
    private static Texture? StoneCopy(Texture source)
    {
        // On the Null graphics backend the copy isn't made, and the material keeps its original
        // texture.
        if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
        {
            return null; // blit and readback don't work there
        }

        RenderTexture? previous = RenderTexture.active;
        RenderTexture? blit = null;
        try
        {
            // The texture is blitted first so it can be read even when the source isn't
            // CPU-readable.
            blit = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Graphics.Blit(source, blit);
            RenderTexture.active = blit;

            Texture2D copy = new(source.width, source.height, TextureFormat.RGBA32, true) { name = source.name + "_stone" };
            copy.wrapMode = source.wrapMode;
            copy.filterMode = source.filterMode;
            copy.anisoLevel = source.anisoLevel;
            copy.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);

            Color32[] pixels = copy.GetPixels32();
            for (int i = 0; i < pixels.Length; i++)
            {
                Color32 c = pixels[i];
                // White gives a luminance of 1, so grey is 0.93 and red is 0.93 × 0.86 × 255 =
                // 203. Black gives a grey of 0.08, so red is 17. Alpha is kept unchanged.
                float luminance = (0.3f * c.r + 0.59f * c.g + 0.11f * c.b) / 255f;
                float grey = Mathf.Clamp01(0.08f + (luminance * 0.85f));
                pixels[i] = new Color32((byte)(grey * StoneTint.r * 255), (byte)(grey * StoneTint.g * 255), (byte)(grey * StoneTint.b * 255), c.a);
            }

            copy.SetPixels32(pixels);
            // The CPU copy of the pixels is dropped after upload, so the texture can't be read
            // back afterwards.
            copy.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            return copy;
        }
        catch (Exception e)
        {
            Log.Warning($"Phantom Spawner: couldn't make a stone copy of '{source.name}', so it stays wood: {e.Message}");
            return null;
        }
        finally
        {
            // The previous active render texture is restored and the temporary one is released,
            // even when the conversion failed.
            RenderTexture.active = previous;
            if (blit != null)
            {
                RenderTexture.ReleaseTemporary(blit);
            }
        }
    }
}
