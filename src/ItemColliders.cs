/*
 * Adds a collider to dropped-item prefabs that would otherwise have nothing solid to rest on. A
 * postfix on ZNetScene.Awake gathers every prefab from m_prefabs and from the private
 * m_namedPrefabs dictionary, and runs Repair on each. Repair only handles item drops with a
 * non-kinematic Rigidbody. If no active, enabled, non-trigger collider is found other than Mesh
 * Colliders with no mesh, it picks the child mesh with the largest bounding volume. It then adds a
 * BoxCollider sized to that mesh's bounds, expressed in the local space of the object it is
 * attached to.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PathOfDranezaFixes
{
    /// <summary>
    /// Gives dropped item models a collider when theirs has gone.
    ///
    /// A physics item whose only solid collider is a Mesh Collider with no mesh gets a
    /// box collider fitted to its largest mesh.
    /// </summary>
    internal static class ItemColliders
    {
        /// <summary>
        /// Set in Apply before the patch is installed, so the postfix can always log through it.
        /// </summary>
        private static ManualLogSource _log;

        public static void Apply(Harmony harmony, ManualLogSource log)
        {
            _log = log;
            var post = new HarmonyMethod(typeof(ItemColliders).GetMethod("SceneAwakePost",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static));
            // Priority.Last orders this postfix after the other Harmony postfixes on Awake, so it
            // sees the prefab lists as they leave them.
            post.priority = Priority.Last;
            harmony.Patch(AccessTools.Method(typeof(ZNetScene), "Awake"), postfix: post);
        }

        private static void SceneAwakePost(ZNetScene __instance)
        {
            // The set merges both registries, so a prefab listed in both is repaired once and does
            // not get two boxes.
            var seen = new HashSet<GameObject>(__instance.m_prefabs);
            var named = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs")
                .GetValue(__instance) as Dictionary<int, GameObject>;
            // If the field is missing or holds another type, only m_prefabs is checked.
            if (named != null) seen.UnionWith(named.Values);
            foreach (var prefab in seen)
            {
                if (prefab == null) continue;
                // A prefab that throws only logs a warning, and the loop goes on to the rest.
                try { Repair(prefab); }
                catch (Exception e)
                {
                    _log.LogWarning("Could not check the colliders of " + prefab.name + ": " + e.Message);
                }
            }
        }

        private static void Repair(GameObject prefab)
        {
            if (prefab.GetComponent<ItemDrop>() == null) return;
            var rigidbody = prefab.GetComponent<Rigidbody>();
            if (rigidbody == null || rigidbody.isKinematic) return;

            // Any active, enabled, non-trigger collider other than an empty Mesh Collider counts as working.
            MeshCollider brokenMesh = null;
            // The first working collider ends Repair at once. If no collider qualifies at all,
            // brokenMesh stays null and the box goes on the root. With several empty Mesh
            // Colliders, only the last one seen is remembered.
            foreach (var collider in prefab.GetComponentsInChildren<Collider>(true))
            {
                if (collider.isTrigger || !collider.enabled || !Active(collider.transform)) continue;
                var mesh = collider as MeshCollider;
                if (mesh == null || mesh.sharedMesh != null) return;
                brokenMesh = mesh;
            }

            var meshFilter = LargestMesh(prefab);
            if (meshFilter == null)
            {
                _log.LogWarning("Item " + prefab.name + " has no working collider and no mesh to build one from.");
                return;
            }

            // Sit the box on the broken collider's object when it shares the item's layer.
            var owner = brokenMesh != null && brokenMesh.gameObject.layer == prefab.layer
                ? brokenMesh.gameObject : prefab;
            // Only the remembered empty Mesh Collider is switched off. Any others stay as they
            // are.
            if (brokenMesh != null) brokenMesh.enabled = false;
            var box = owner.AddComponent<BoxCollider>();
            // The matrix takes the mesh's local space to world space, then into the owner's local
            // space. The box center and size therefore come out in the owner's coordinates,
            // including its scale.
            FitBox(meshFilter.sharedMesh.bounds,
                   owner.transform.worldToLocalMatrix * meshFilter.transform.localToWorldMatrix,
                   box);
            _log.LogInfo("Item " + prefab.name + " had no working collider. Added a box from "
                + meshFilter.name + ", size " + box.size + ".");
        }

        /// <summary>
        /// The volume is that of the axis-aligned box in the root's space. Ties keep the first mesh
        /// found. Starting at -1 lets a flat, zero-volume mesh still be chosen when it is the only
        /// one.
        /// </summary>
        private static MeshFilter LargestMesh(GameObject prefab)
        {
            MeshFilter largest = null;
            float largestVolume = -1f;
            var relative = prefab.transform.worldToLocalMatrix;
            foreach (var meshFilter in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                if (meshFilter.sharedMesh == null || !Active(meshFilter.transform)) continue;
                Vector3 low, high;
                Corners(meshFilter.sharedMesh.bounds, relative * meshFilter.transform.localToWorldMatrix,
                        out low, out high);
                var size = high - low;
                float volume = size.x * size.y * size.z;
                if (volume > largestVolume) { largest = meshFilter; largestVolume = volume; }
            }
            return largest;
        }

        private static void FitBox(Bounds bounds, Matrix4x4 matrix, BoxCollider box)
        {
            Vector3 low, high;
            Corners(bounds, matrix, out low, out high);
            box.center = (low + high) * 0.5f;
            box.size = high - low;
        }

        /// <summary>
        /// Each bit of i picks a sign per axis. For example, i = 5 (binary 101) gives the corner
        /// center + (ex, -ey, ez). The min and max of the eight transformed corners enclose a
        /// rotated box, so the result can be larger than the mesh itself.
        /// </summary>
        private static void Corners(Bounds bounds, Matrix4x4 matrix, out Vector3 min, out Vector3 max)
        {
            min = Vector3.positiveInfinity;
            max = Vector3.negativeInfinity;
            for (int i = 0; i < 8; i++)
            {
                var corner = bounds.center + Vector3.Scale(bounds.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                var point = matrix.MultiplyPoint3x4(corner);
                min = Vector3.Min(min, point);
                max = Vector3.Max(max, point);
            }
        }

        /// <summary>
        /// Walks up to the root and returns false as soon as any object on the way has its own
        /// active flag off.
        /// </summary>
        private static bool Active(Transform transform)
        {
            for (var t = transform; t != null; t = t.parent)
                if (!t.gameObject.activeSelf) return false;
            return true;
        }
    }
}
