using System;
using UnityEngine;

namespace Eclipse.AdvancedSkins
{
    /// <summary>
    /// A cloth motion recipe, read with JsonUtility: the vertex indices that move and their spring.
    /// </summary>
    [Serializable]
    public sealed class NativeClothDefinition
    {
        public int[] vertices;
        public float stiffness;
        public float damping;
        public float gravity;
    }

    /// <summary>
    /// Moves the recipe's vertices of a per-model copy of the renderer's mesh by a damped spring that
    /// lags behind the renderer's movement and sags with gravity. The shared mesh stays untouched.
    /// </summary>
    public sealed class NativeClothMotion : IDisposable
    {
        private readonly SkinnedMeshRenderer renderer;
        private readonly NativeClothDefinition recipe;
        private readonly Mesh original, copy;
        private readonly Vector3[] rest, offsets, velocities;
        private Vector3 lastPosition;

        public NativeClothMotion(SkinnedMeshRenderer renderer, NativeClothDefinition recipe)
        {
            this.renderer = renderer;
            this.recipe = recipe;
            original = renderer.sharedMesh;
            copy = new Mesh
            {
                name = original.name + "_Cloth",
                indexFormat = original.indexFormat,
                vertices = original.vertices,
                normals = original.normals,
                uv = original.uv,
                boneWeights = original.boneWeights,
                bindposes = original.bindposes,
                triangles = original.triangles
            };
            copy.RecalculateBounds();
            renderer.sharedMesh = copy;
            rest = original.vertices;
            offsets = new Vector3[recipe.vertices.Length];
            velocities = new Vector3[recipe.vertices.Length];
            lastPosition = renderer.transform.position;
        }

        public void Update(float deltaTime)
        {
            if (!renderer || renderer.sharedMesh != copy) return;
            var position = renderer.transform.position;
            var moved = renderer.transform.worldToLocalMatrix.MultiplyVector(position - lastPosition);
            lastPosition = position;
            var vertices = copy.vertices;
            for (int i = 0; i < recipe.vertices.Length; i++)
            {
                offsets[i] = offsets[i] - moved;
                var force = offsets[i] * -recipe.stiffness - velocities[i] * recipe.damping + new Vector3(0, -recipe.gravity, 0);
                velocities[i] = velocities[i] + force * deltaTime;
                offsets[i] = offsets[i] + velocities[i] * deltaTime;
                vertices[recipe.vertices[i]] = rest[recipe.vertices[i]] + offsets[i];
            }
            copy.vertices = vertices;
            copy.RecalculateBounds();
        }

        /// <summary>
        /// Puts the original mesh back if the renderer still shows the copy, and destroys the copy.
        /// </summary>
        public void Dispose()
        {
            if (renderer && renderer.sharedMesh == copy) renderer.sharedMesh = original;
            UnityEngine.Object.Destroy(copy);
        }
    }
}
