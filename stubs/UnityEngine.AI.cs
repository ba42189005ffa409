// Stand-in for Unity's navmesh building (UnityEngine.AI), written for this project: sources are collected from
// the live colliders, and a build skips, with the engine's warning, each source whose mesh isn't readable.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class AsyncOperation
    {
        public bool isDone { get; internal set; }
    }
}

namespace UnityEngine.AI
{
    public enum NavMeshBuildSourceShape { Mesh, Terrain, Box, Sphere, Capsule, ModifierBox }

    public enum NavMeshCollectGeometry { RenderMeshes, PhysicsColliders }

    public struct NavMeshBuildMarkup { }

    public struct NavMeshBuildSettings
    {
        public int agentTypeID;
    }

    public struct NavMeshBuildSource
    {
        public NavMeshBuildSourceShape shape;
        public Object sourceObject;
        public Component component;
        public Vector3 size;
        public int area;
    }

    public sealed class NavMeshData : Object
    {
        /// <summary>How many sources the last build took in.</summary>
        public int m_builtSources;
    }

    public static class NavMeshBuilder
    {
        public static void CollectSources(Bounds includedWorldBounds, int includedLayerMask, NavMeshCollectGeometry geometry,
            int defaultArea, List<NavMeshBuildMarkup> markups, List<NavMeshBuildSource> results)
        {
            results.Clear();
            // Unlike Unity, which reads render meshes or colliders as the geometry argument asks
            // and applies the markups, this stub always takes colliders and ignores both.
            foreach (GameObject go in Engine.Objects.Where(o => !o.m_destroyed && o.InScene && o.activeInHierarchy
                && (includedLayerMask & (1 << o.layer)) != 0))
                foreach (Collider c in go.m_components.OfType<Collider>())
                    if (c.enabled && !c.isTrigger && c.bounds.Intersects(includedWorldBounds))
                        results.Add(c is MeshCollider mesh
                            ? new NavMeshBuildSource { shape = NavMeshBuildSourceShape.Mesh, sourceObject = mesh.sharedMesh, component = c, area = defaultArea }
                            : new NavMeshBuildSource { shape = NavMeshBuildSourceShape.Box, component = c, size = c.bounds.size, area = defaultArea });
        }

        public static AsyncOperation UpdateNavMeshDataAsync(NavMeshData data, NavMeshBuildSettings buildSettings,
            List<NavMeshBuildSource> sources, Bounds localBounds)
        {
            int built = 0;
            foreach (NavMeshBuildSource source in sources)
                if (source.shape == NavMeshBuildSourceShape.Mesh && source.sourceObject is Mesh mesh && !mesh.isReadable)
                    Debug.LogWarning($"RuntimeNavMeshBuilder: Source mesh {mesh.name} is skipped because it does not allow read access");
                else
                    built++;
            data.m_builtSources = built;
            // Unity builds over later frames; here the data is set at once and the operation comes
            // back already done.
            return new AsyncOperation { isDone = true };
        }
    }
}
