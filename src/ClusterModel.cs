using System;
using System.Collections.Generic;
using UnityEngine;

namespace MidaVia;

/// <summary>
/// The Chunk Observer Cluster's model: the single observer's column standing on a wide stone base, with a
/// short stone post at each corner, all built from stacked discs in the column's own stone material. Also
/// makes the disc meshes the Phantom Spawner's plinth uses.
/// </summary>
internal static class ClusterModel
{
    private const int Segments = 24;

    /// <summary>The base's discs: a broad foot and a narrower step on it, low enough that the column stands in it.</summary>
    private static readonly Vector3[] BaseDiscs =
    {
        new Vector3(1.0f, 0f, 0.1f),
        new Vector3(0.85f, 0.1f, 0.16f),
    };

    /// <summary>A post's discs, from the base's top: a foot, a shaft and a cap.</summary>
    private static readonly Vector3[] PostDiscs =
    {
        new Vector3(0.13f, 0.16f, 0.26f),
        new Vector3(0.09f, 0.26f, 0.8f),
        new Vector3(0.12f, 0.8f, 0.88f),
    };

    /// <summary>How far out the posts stand along each axis; they sit on the step's rim at 45 degrees.</summary>
    private const float PostOffset = 0.5f;

    /// <summary>
    /// One closed cylinder per entry, each given as (radius, bottom height, top height), centred on the y
    /// axis. Every disc has its own vertices for the side, top and bottom, so the edges stay sharp.
    /// </summary>
    internal static Mesh DiscStack(Vector3[] discs, string name)
    {
        List<Vector3> vertices = new();
        List<int> triangles = new();

        foreach (Vector3 disc in discs)
        {
            float radius = disc.x, bottom = disc.y, top = disc.z;

            // The side: a bottom ring and a top ring of Segments vertices each.
            int side = vertices.Count;
            for (int i = 0; i < Segments; i++)
            {
                vertices.Add(Rim(radius, bottom, i));
                vertices.Add(Rim(radius, top, i));
            }

            for (int i = 0; i < Segments; i++)
            {
                int b0 = side + (2 * i), t0 = b0 + 1;
                int b1 = side + (2 * ((i + 1) % Segments)), t1 = b1 + 1;
                // Unity draws a triangle's front where it is clockwise. The angle runs from +x towards
                // +z, so seen from outside b0, t0, b1 is clockwise and the side faces out.
                triangles.AddRange(new[] { b0, t0, b1, b1, t0, t1 });
            }

            AddCap(vertices, triangles, radius, top, true);
            // The bottom is closed as well, so the mesh can serve as a collider.
            AddCap(vertices, triangles, radius, bottom, false);
        }

        Mesh mesh = new()
        {
            name = name,
            vertices = vertices.ToArray(),
            triangles = triangles.ToArray(),
        };
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Adds the base and the four corner posts to the cluster's prefab, which Setup has already scaled and
    /// re-shaded. Throws when the column, whose stone the new parts use, isn't there.
    /// </summary>
    internal static void Build(GameObject prefab)
    {
        Transform? column = prefab.transform.Find(ObserverPiece.ColumnChild);
        if (column == null)
        {
            throw new InvalidOperationException($"the model has no '{ObserverPiece.ColumnChild}'");
        }

        Material? stone = column.GetComponent<Renderer>()?.sharedMaterial ?? ObserverPiece.ColumnMaterial;
        if (stone == null)
        {
            throw new InvalidOperationException($"'{ObserverPiece.ColumnChild}' has no material");
        }

        // The parts hang off the root, not off the halved model, so their sizes are in metres.
        Mesh baseMesh = DiscStack(BaseDiscs, "LandebexChunkObserverCluster_base");
        GameObject plinth = Part(prefab, "cluster_base", baseMesh, stone, Vector3.zero);
        plinth.AddComponent<MeshCollider>().sharedMesh = baseMesh;

        // The four posts share one mesh.
        Mesh postMesh = DiscStack(PostDiscs, "LandebexChunkObserverCluster_post");
        for (int i = 0; i < 4; i++)
        {
            float x = (i & 1) == 0 ? -PostOffset : PostOffset;
            float z = (i & 2) == 0 ? -PostOffset : PostOffset;
            Part(prefab, "cluster_post_" + i, postMesh, stone, new Vector3(x, 0f, z));
        }

        Log.Debug($"Chunk Observer Cluster: added a stone base (radius {BaseDiscs[0].x} m) and 4 corner posts around the column.");
    }

    private static GameObject Part(GameObject prefab, string name, Mesh mesh, Material stone, Vector3 position)
    {
        // The root's layer, so the part collides and renders like the rest of the piece.
        GameObject part = new(name) { layer = prefab.layer };
        part.transform.SetParent(prefab.transform, false);
        part.transform.localPosition = position;
        part.AddComponent<MeshFilter>().sharedMesh = mesh;
        part.AddComponent<MeshRenderer>().sharedMaterial = stone;
        return part;
    }

    private static Vector3 Rim(float radius, float height, int segment)
    {
        float angle = segment * 2f * Mathf.PI / Segments;
        return new Vector3(radius * Mathf.Cos(angle), height, radius * Mathf.Sin(angle));
    }

    /// <summary>A flat fan facing up (top) or down (bottom).</summary>
    private static void AddCap(List<Vector3> vertices, List<int> triangles, float radius, float height, bool up)
    {
        int centre = vertices.Count;
        vertices.Add(new Vector3(0f, height, 0f));
        for (int i = 0; i < Segments; i++)
        {
            vertices.Add(Rim(radius, height, i));
        }

        for (int i = 0; i < Segments; i++)
        {
            int a = centre + 1 + i, b = centre + 1 + ((i + 1) % Segments);
            // Seen from above the rim runs anticlockwise, so the top takes it backwards.
            triangles.AddRange(up ? new[] { centre, b, a } : new[] { centre, a, b });
        }
    }
}
