/*
 * Re-orients crossbow models whose prefab names start with "VA" so they sit like the vanilla
 * reference crossbow: in the hand through a postfix on VisEquipment.AttachItem, on item stands
 * through a prefix and postfix on ItemStand.SetVisualItem, and on a ballista piece found by
 * reflection through postfixes on its BuildMount and CrossbowCopy. Each crossbow is measured once:
 * corners of its mesh bounds are gathered, their weighted principal axes are found with a Jacobi
 * eigen solve, and the resulting front, top and centre are compared with the reference to give
 * correction turns cached per item hash. The patches add the turns and offsets from the settings
 * to those cached turns. Apply must run first, because it binds the settings and resolves the
 * reflected members the patches read; every setting change re-parses the values and rebuilds the
 * matching visuals already in the scene.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
namespace PathOfDranezaFixes
{
    internal static class CrossbowPose
    {
        /// <summary>
        /// Prefab looked up in ObjectDB and measured as the target every other crossbow is lined up
        /// with.
        /// </summary>
        const string ReferencePrefab = "CrossbowArbalest";
        /// <summary>
        /// Correction turns smaller than this many degrees are dropped, so a crossbow already
        /// within 2° of the reference keeps its own frame and HandFix or StandFix stays identity.
        /// </summary>
        const float SkipAngle = 2f;

        /// <summary>
        /// Config entries bound in Apply; the patches read the bool entries live and the string
        /// entries through the parsed vectors below.
        /// </summary>
        static ConfigEntry<bool> _enabled;
        static ConfigEntry<bool> _auto;
        static ConfigEntry<string> _handRotation;
        static ConfigEntry<string> _handPosition;
        static ConfigEntry<string> _standRotation;
        static ConfigEntry<string> _perCrossbow;
        static ManualLogSource _log;
        /// <summary>
        /// Parsed copies of the rotation and position settings, refreshed by Parse whenever any
        /// setting changes.
        /// </summary>
        static Vector3 _handRot;
        static Vector3 _handPos;
        static Vector3 _standRot;

        /// <summary>
        /// Extra per-crossbow turns rebuilt by Parse; prefab names match without regard to case.
        /// </summary>
        static readonly Dictionary<string, Vector3> PerCrossbow = new Dictionary<string, Vector3>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Cache of measured poses keyed by item hash; a null value records an item that is not a
        /// matching crossbow so it is not inspected again.
        /// </summary>
        static readonly Dictionary<int, Pose> Poses = new Dictionary<int, Pose>();

        /// <summary>
        /// Frames of the reference prefab, measured once by Reference; _refTried stops a failed
        /// measurement from being retried on every call.
        /// </summary>
        static Frame _refHand;
        static Frame _refStand;
        static Frame _refAttach;
        /// <summary>
        /// Bounding-box orientation of the reference, computed lazily by RefPov and needed only for
        /// the automatic ballista alignment.
        /// </summary>
        static PovShape _refPov;
        static bool _refTried;

        /// <summary>
        /// Reflected handles into the ballista piece type; they stay null when that type is not
        /// loaded, and the ballista code paths check them before use.
        /// </summary>
        static ConfigEntry<string> _ballistaRotation;
        static Vector3 _ballistaRot;
        static Type _ballistaPiece;
        static MethodInfo _buildMount;
        static FieldInfo _mountField;
        static FieldInfo _holderField;
        static FieldInfo _holderHomeField;
        static FieldInfo _snapField;
        static FieldInfo _turretField;
        static MethodInfo _tunable;

        /// <summary>
        /// Order matters here: settings are bound and parsed before any patch is installed, so a
        /// patch never runs against null entries or unparsed vectors.
        /// </summary>
        public static void Apply(Harmony harmony, ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _enabled = config.Bind("Valheim Armory", "Fix crossbow pose", true,
                "Valheim Armory crossbows sit crooked in the hand and on item stands. On: they are turned to sit like the vanilla Arbalest. Applies at once.");
            _auto = config.Bind("Valheim Armory", "Crossbow automatic alignment", true,
                "On: each Valheim Armory crossbow is measured and lined up with the vanilla Arbalest, then the turns below are added. Off: only the turns below are used. Applies at once.");
            _handRotation = config.Bind("Valheim Armory", "Crossbow hand rotation", "0, 0, 0",
                "Extra turn in degrees for Valheim Armory crossbows in the hand, as X, Y, Z: X tips the front up or down, Y turns it left or right, Z rolls it around its length. Use a dot for decimals. Applies at once.");
            _handPosition = config.Bind("Valheim Armory", "Crossbow hand position", "0, 0, 0",
                "Extra move in metres for Valheim Armory crossbows in the hand, as X, Y, Z: right, up, forward. Use a dot for decimals. Applies at once.");
            _standRotation = config.Bind("Valheim Armory", "Crossbow item stand rotation", "0, 0, 0",
                "Extra turn in degrees for Valheim Armory crossbows on item stands, as X, Y, Z like the hand rotation. Applies at once.");
            _perCrossbow = config.Bind("Valheim Armory", "Crossbow rotation per crossbow", "",
                "Extra turn for single crossbows, added in the hand and on item stands, for example: VACrossbowModerNew = 0, 0, 90; VACrossbowIron = 10, 0, 0. Names: VACrossbowWood, VACrossbowBronze, VAArbalistBronze, VACrossbowIron, VACrossbowSilver, VACrossbowBlackmetal, VACrossbowElder, VACrossbowModer, VACrossbowModerNew. Applies at once.");
            _ballistaRotation = config.Bind("Valheim Armory", "Crossbow ballista rotation", "0, 0, 0",
                "Extra turn in degrees for Valheim Armory crossbows on a Path of Valheiman ballista, as X, Y, Z like the hand rotation. Applies at once.");
            Parse();
            // One shared handler for all settings: re-parse the text values, then rebuild the
            // visuals in the scene so the new values show without re-equipping.
            EventHandler changed = delegate(object sender, EventArgs args)
            {
                Parse();
                Refresh();
            };
            _enabled.SettingChanged += changed;
            _auto.SettingChanged += changed;
            _handRotation.SettingChanged += changed;
            _handPosition.SettingChanged += changed;
            _standRotation.SettingChanged += changed;
            _perCrossbow.SettingChanged += changed;
            _ballistaRotation.SettingChanged += changed;

            // Private members read and written by the stand patches and by Refresh; a missing
            // member turns the matching feature off rather than throwing later.
            _rightHash = AccessTools.Field(typeof(VisEquipment), "m_currentRightItemHash");
            _leftHash = AccessTools.Field(typeof(VisEquipment), "m_currentLeftItemHash");
            _standVisual = AccessTools.Field(typeof(ItemStand), "m_visualItem");
            _standHash = AccessTools.Field(typeof(ItemStand), "m_visualHash");
            _standUpdate = AccessTools.Method(typeof(ItemStand), "UpdateVisual");

            MethodInfo attach = AccessTools.Method(typeof(VisEquipment), "AttachItem");
            if (attach != null)
            {
                harmony.Patch(attach,
                    postfix: new HarmonyMethod(typeof(CrossbowPose), "AfterAttachItem"));
            }
            else
            {
                log.LogWarning("VisEquipment.AttachItem not found; Valheim Armory crossbows stay as they are in the hand.");
            }

            MethodInfo setVisual = AccessTools.Method(typeof(ItemStand), "SetVisualItem");
            // Both the prefix and the postfix read m_visualItem, so the stand patch is installed
            // only when that field was found.
            if (setVisual != null && _standVisual != null)
            {
                harmony.Patch(setVisual,
                    prefix: new HarmonyMethod(typeof(CrossbowPose), "BeforeSetVisualItem"),
                    postfix: new HarmonyMethod(typeof(CrossbowPose), "AfterSetVisualItem"));
            }
            else
            {
                log.LogWarning("ItemStand.SetVisualItem not found; Valheim Armory crossbows stay as they are on item stands.");
            }

            PatchBallista(harmony);
        }
        /// <summary>
        /// Wires the optional ballista support; when the BallistaPiece type cannot be found,
        /// nothing is patched and no warning is logged.
        /// </summary>
        static void PatchBallista(Harmony harmony)
        {
            _ballistaPiece = AccessTools.TypeByName("PassiveTree.BallistaPiece");
            if (_ballistaPiece == null) return;
            _buildMount = AccessTools.Method(_ballistaPiece, "BuildMount");
            _mountField = AccessTools.Field(_ballistaPiece, "mount");
            _holderField = AccessTools.Field(_ballistaPiece, "holder");
            _holderHomeField = AccessTools.Field(_ballistaPiece, "holderHome");
            _snapField = AccessTools.Field(_ballistaPiece, "snap");
            _turretField = AccessTools.Field(_ballistaPiece, "turret");
            Type tunables = AccessTools.TypeByName("PassiveTree.Tunables");
            // Tunables.Of(string) is used only by Flip to read the mount-flip value; without it
            // Flip always returns identity.
            _tunable = tunables != null ? AccessTools.Method(tunables, "Of", new Type[] { typeof(string) }, null) : null;
            // holder and snap are required by AfterBuildMount; mount, holderHome and turret are
            // optional and are null-checked where they are used.
            if (_buildMount != null && _holderField != null && _snapField != null)
            {
                harmony.Patch(_buildMount,
                    postfix: new HarmonyMethod(typeof(CrossbowPose), "AfterBuildMount"));
            }
            else
            {
                _log.LogWarning("Path of Valheiman BallistaPiece.BuildMount not found; Valheim Armory crossbows stay as they are on the ballista.");
            }

            // Patched independently of BuildMount, so the copy is still turned when only this
            // method exists.
            MethodInfo copy = AccessTools.Method(_ballistaPiece, "CrossbowCopy");
            if (copy != null)
            {
                harmony.Patch(copy, postfix: new HarmonyMethod(typeof(CrossbowPose), "AfterCrossbowCopy"));
            }
        }
        /// <summary>
        /// Runs after the ballista builds its mount: finds the crossbow prefab named in the snap
        /// object, re-poses the holder transform, then raises the mount by the returned lift.
        /// </summary>
        static void AfterBuildMount(object __instance)
        {
            if (!_enabled.Value) return;
            try
            {
                Transform holder = _holderField.GetValue(__instance) as Transform;
                object snap = _snapField.GetValue(__instance);
                if (holder == null || snap == null || ObjectDB.instance == null) return;
                // The crossbow's prefab name comes from the snap object's "Crossbow" field; an
                // empty name yields no prefab and the method leaves the mount alone.
                string name = Traverse.Create(snap).Field("Crossbow").GetValue() as string;
                GameObject prefab = string.IsNullOrEmpty(name) ? null : ObjectDB.instance.GetItemPrefab(name);
                Pose pose = prefab != null ? PoseOf(prefab) : null;
                float lift;
                if (pose == null || !Repose(holder, pose, out lift)) return;
                // Stores the holder's new local position as its home so the piece's saved home
                // matches the re-posed holder.
                if (_holderHomeField != null) _holderHomeField.SetValue(__instance, holder.localPosition);
                Transform mount = _mountField != null ? _mountField.GetValue(__instance) as Transform : null;
                // Lifts below half a millimetre are ignored. The turret eye is moved by the same
                // world offset as the mount, so the eye keeps its place relative to the crossbow.
                if (mount != null && Math.Abs(lift) > 0.0005f)
                {
                    Vector3 before = mount.position;
                    mount.localPosition += new Vector3(0f, lift, 0f);
                    Vector3 delta = mount.position - before;
                    Turret turret = _turretField != null ? _turretField.GetValue(__instance) as Turret : null;
                    if (turret != null && turret.m_eye != null) turret.m_eye.transform.position += delta;
                }
            }
            catch (Exception e) { _log.LogWarning("Crossbow pose on the ballista failed: " + e.Message); }
        }
        /// <summary>
        /// Turns the "pose" child of the copy returned by CrossbowCopy the same way as the mount
        /// holder; the lift is discarded because there is no mount to raise here.
        /// </summary>
        static void AfterCrossbowCopy(GameObject __result, GameObject prefab)
        {
            if (!_enabled.Value || __result == null || prefab == null) return;
            try
            {
                Pose pose = PoseOf(prefab);
                Transform anchor = __result.transform.Find("pose");
                float lift;
                if (pose != null && anchor != null) Repose(anchor, pose, out lift);
            }
            catch (Exception e) { _log.LogWarning("Crossbow pose on the ballista copy failed: " + e.Message); }
        }
        /// <summary>
        /// Sets hold's rotation, position and, in automatic mode, scale so the crossbow sits on the
        /// ballista like the reference, and reports through lift how far the mount should rise;
        /// returns false when nothing was changed.
        /// </summary>
        static bool Repose(Transform hold, Pose pose, out float lift)
        {
            lift = 0f;
            // The x component of localScale is taken as a uniform scale; a zero or negative scale
            // leaves the transform untouched.
            float scale = hold.localScale.x;
            if (scale <= 0f) return false;
            Quaternion rest = hold.localRotation;
            Quaternion extra = Quaternion.Euler(_ballistaRot);
            // Manual mode, used when automatic alignment is off, the crossbow was not measured, or
            // the reference shape is unavailable: only the ballista rotation setting is applied.
            if (!_auto.Value || !pose.Measured || !RefPov())
            {
                if (_ballistaRot == Vector3.zero) return false;
                // manualCenter is the model-space point that currently sits at the parent's
                // origin, from localPosition + rest * (scale * c) = 0; the position is then
                // recomputed so that point stays put under the new rotation, turning the crossbow
                // in place.
                Vector3 manualCenter = -(Quaternion.Inverse(rest) * hold.localPosition) / scale;
                hold.localRotation = extra * rest;
                hold.localPosition = -(hold.localRotation * manualCenter) * scale;
                return true;
            }
            // The crossbow's own bounding-box shape is measured on first use and kept on the
            // cached Pose.
            if (pose.Pov == null) pose.Pov = PovRule(pose.Prefab);
            if (pose.Pov == null || pose.Length <= 0.001f) return false;
            // Chain, read right to left: take the crossbow's measured attach frame back to a
            // canonical frame, place it on the reference's measured attach frame, remove the
            // reference's bounding-box orientation, apply the optional 180° roll, and add the
            // user's ballista turn.
            Quaternion povOff = Flip() * Quaternion.Inverse(_refPov.Look);
            Quaternion mountArm = Quaternion.LookRotation(_refAttach.Forward, _refAttach.Up);
            Quaternion mountFix = extra * povOff * mountArm * Quaternion.Inverse(pose.AttachFrame);
            // Scale factor is the crossbow's longest bounding-box side over its measured length,
            // clamped to 0.7–1.5; for example Longest 1.2 and Length 1.0 give 1.2, while 1.8 and
            // 1.0 would be clamped to 1.5.
            float want = Mathf.Clamp(pose.Pov.Longest / pose.Length, 0.7f, 1.5f);
            float finalScale = scale * want;
            hold.localRotation = mountFix;
            hold.localScale = Vector3.one * finalScale;
            // Places the measured centre of the crossbow at the holder's parent origin after the
            // new rotation and scale.
            hold.localPosition = -(mountFix * pose.AttachCenter) * finalScale;
            // Half the growth in thickness: with Thick 0.2, finalScale 1.2, Thinnest 0.1 and scale
            // 1, lift = 0.5 * (0.24 − 0.1) = 0.07.
            lift = 0.5f * (pose.Thick * finalScale - pose.Pov.Thinnest * scale);
            return true;
        }
        /// <summary>
        /// Returns a 180° roll about the forward axis when the "ballista.mount-flip" tunable reads
        /// 0.5 or more; any failure while invoking or casting falls back to identity.
        /// </summary>
        static Quaternion Flip()
        {
            try
            {
                if (_tunable != null && (float)_tunable.Invoke(null, new object[] { "ballista.mount-flip" }) >= 0.5f)
                {
                    return Quaternion.Euler(0f, 0f, 180f);
                }
            }
            catch { }
            return Quaternion.identity;
        }
        /// <summary>
        /// Lazily computes the reference's bounding-box shape; it needs the reference frames from
        /// Reference, including the attach frame, to be available first.
        /// </summary>
        static bool RefPov()
        {
            if (_refPov != null) return true;
            if (!Reference() || _refAttach == null) return false;
            GameObject reference = ObjectDB.instance.GetItemPrefab(ReferencePrefab);
            _refPov = reference != null ? PovRule(reference) : null;
            return _refPov != null;
        }
        /// <summary>
        /// Builds an axis-aligned box in the attach transform's space (or the root's when there is
        /// no "attach" child) from every enabled renderer with a mesh, including those on inactive
        /// objects, and returns its orientation and extreme sides.
        /// </summary>
        static PovShape PovRule(GameObject prefab)
        {
            Transform attach = prefab.transform.Find("attach");
            if (attach == null) attach = prefab.transform;
            bool have = false;
            Bounds modelBox = new Bounds();
            Matrix4x4 intoAttach = attach.worldToLocalMatrix;
            List<KeyValuePair<Renderer, Mesh>> shown = new List<KeyValuePair<Renderer, Mesh>>();
            MeshRenderer[] meshes = attach.GetComponentsInChildren<MeshRenderer>(true);
            foreach (MeshRenderer part in meshes)
            {
                MeshFilter filter = part.GetComponent<MeshFilter>();
                if (filter != null && filter.sharedMesh != null && part.enabled)
                    shown.Add(new KeyValuePair<Renderer, Mesh>(part, filter.sharedMesh));
            }
            SkinnedMeshRenderer[] dressed = attach.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            foreach (SkinnedMeshRenderer part in dressed)
            {
                if (part.sharedMesh != null && part.enabled)
                    shown.Add(new KeyValuePair<Renderer, Mesh>(part, part.sharedMesh));
            }
            foreach (KeyValuePair<Renderer, Mesh> pick in shown)
            {
                // Maps mesh-local coordinates into attach space: first to world space, then back
                // into attach's local space.
                Matrix4x4 fromPart = intoAttach * pick.Key.transform.localToWorldMatrix;
                Bounds box = pick.Value.bounds;
                for (int k = 0; k < 8; k++)
                {
                    Vector3 e = box.extents;
                    // Bits 0, 1 and 2 of k choose the minimum or maximum side on x, y and z, so k
                    // = 0..7 visits all eight corners of the mesh box.
                    Vector3 corner = box.center + new Vector3((k & 1) == 0 ? -e.x : e.x, (k & 2) == 0 ? -e.y : e.y, (k & 4) == 0 ? -e.z : e.z);
                    Vector3 inPart = fromPart.MultiplyPoint3x4(corner);
                    if (!have)
                    {
                        // The first corner seeds a zero-size box; later corners grow it with
                        // Encapsulate.
                        modelBox = new Bounds(inPart, Vector3.zero);
                        have = true;
                    }
                    else
                    {
                        modelBox.Encapsulate(inPart);
                    }
                }
            }
            // No enabled renderer with a mesh means there is no shape to return.
            if (!have) return null;
            Vector3 size = modelBox.size;
            // side is the longest box axis and thin the larger of the other two; the third index,
            // 3 − side − thin, is the smallest. For size (0.3, 0.1, 1.2): side = 2, thin = 0,
            // smallest = 1.
            float[] widths = new float[] { size.x, size.y, size.z };
            Vector3[] across = new Vector3[] { Vector3.right, Vector3.up, Vector3.forward };
            int side = 0;
            for (int i = 1; i < 3; i++)
            {
                if (widths[i] > widths[side]) side = i;
            }
            int thin = -1;
            for (int i = 0; i < 3; i++)
            {
                if (i == side) continue;
                if (thin < 0 || widths[i] > widths[thin]) thin = i;
            }
            PovShape shape = new PovShape();
            // Forward lies along the longest axis and up along the cross product of longest and
            // middle, i.e. the smallest axis; for the example above, LookRotation(forward z, up y)
            // with Longest 1.2 and Thinnest 0.1.
            shape.Look = Quaternion.LookRotation(across[side], Vector3.Cross(across[side], across[thin]));
            shape.Longest = widths[side];
            shape.Thinnest = widths[3 - side - thin];
            return shape;
        }
        /// <summary>
        /// Hand postfix: turns the freshly attached item by the cached correction plus the manual
        /// settings; back-attached items and items without a Pose are left untouched.
        /// </summary>
        static void AfterAttachItem(GameObject __result, int itemHash, bool backAttach)
        {
            if (!_enabled.Value || backAttach || __result == null) return;
            try
            {
                Pose pose = PoseOf(itemHash);
                if (pose != null)
                {
                    bool fixOn = _auto.Value && pose.Measured;
                    Quaternion measured = fixOn ? pose.HandFix : Quaternion.identity;
                    // arm is the crossbow's front/top frame in attach space, or the reference
                    // frame once the correction is applied, since that is where the front then
                    // points.
                    Quaternion arm = fixOn ? pose.HandFrameFixed : pose.HandFrameRaw;
                    // Conjugating by arm expresses the user's X, Y and Z turn in the crossbow's
                    // own frame, so X tips its front, Y yaws it and Z rolls it about its length
                    // whatever its model axes are.
                    Quaternion manual = arm * Quaternion.Euler(_handRot + Extra(pose.Name)) * Quaternion.Inverse(arm);
                    Quaternion turn = manual * measured;
                    Transform t = __result.transform;
                    // Turning both position and rotation rotates the item about its parent's
                    // origin; the extra offset is likewise taken along the crossbow's own right,
                    // up and forward.
                    t.localPosition = turn * t.localPosition + arm * _handPos;
                    t.localRotation = turn * t.localRotation;
                }
            }
            catch (Exception e) { _log.LogWarning("Crossbow pose in the hand failed: " + e.Message); }
        }
        /// <summary>
        /// Records the visual that existed before SetVisualItem ran, so the postfix can tell
        /// whether a new visual was created.
        /// </summary>
        static void BeforeSetVisualItem(ItemStand __instance, out GameObject __state)
        {
            __state = _standVisual.GetValue(__instance) as GameObject;
        }
        static void AfterSetVisualItem(ItemStand __instance, int itemHash, GameObject __state)
        {
            if (!_enabled.Value) return;
            try
            {
                GameObject visual = _standVisual.GetValue(__instance) as GameObject;
                // When the visual did not change, it was already turned on an earlier call and
                // turning it again would stack the correction.
                if (visual == null || visual == __state) return;
                Pose pose = PoseOf(itemHash);
                if (pose != null)
                {
                    bool fixOn = _auto.Value && pose.Measured;
                    Transform t = visual.transform;
                    Vector3 pos = t.localPosition;
                    Quaternion rot = t.localRotation;
                    if (fixOn)
                    {
                        // StandShift moves the measured centre onto the reference centre after the
                        // StandFix turn, so the crossbow sits where the reference would on the
                        // stand.
                        pos = pose.StandFix * pos + pose.StandShift;
                        rot = pose.StandFix * rot;
                    }
                    Quaternion arm = fixOn ? pose.StandFrameFixed : pose.StandFrameRaw;
                    Vector3 pivot = fixOn ? pose.StandCenterFixed : pose.StandCenterRaw;
                    Quaternion manual = arm * Quaternion.Euler(_standRot + Extra(pose.Name)) * Quaternion.Inverse(arm);
                    // The manual turn pivots about the crossbow's stand centre, the reference
                    // centre once the correction is applied, so it turns in place rather than
                    // swinging about the stand origin.
                    t.localPosition = pivot + manual * (pos - pivot);
                    t.localRotation = manual * rot;
                }
            }
            catch (Exception e) { _log.LogWarning("Crossbow pose on an item stand failed: " + e.Message); }
        }
        /// <summary>
        /// Extra turn for a prefab name from the per-crossbow setting, or zero when the name is not
        /// listed.
        /// </summary>
        static Vector3 Extra(string name)
        {
            Vector3 v;
            return PerCrossbow.TryGetValue(name, out v) ? v : Vector3.zero;
        }
        /// <summary>
        /// Looks up or builds the cached Pose for an item hash. Nothing is cached while ObjectDB or
        /// the prefab is missing, so those lookups are retried later; non-matching items are cached
        /// as null.
        /// </summary>
        static Pose PoseOf(int itemHash)
        {
            Pose found;
            if (Poses.TryGetValue(itemHash, out found)) return found;
            if (ObjectDB.instance == null) return null;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(itemHash);
            if (prefab == null) return null;
            found = IsArmoryCrossbow(prefab) ? Measure(prefab) : null;
            Poses[itemHash] = found;
            return found;
        }
        static Pose PoseOf(GameObject prefab)
        {
            // Uses the name's stable hash so lookups by prefab share cache entries with lookups by
            // item hash.
            return PoseOf(prefab.name.GetStableHashCode());
        }
        /// <summary>
        /// Matches prefabs whose names start with "VA" (case-sensitive) and whose shared item data
        /// uses the Crossbows skill or the Crossbow animation state.
        /// </summary>
        static bool IsArmoryCrossbow(GameObject prefab)
        {
            if (!prefab.name.StartsWith("VA", StringComparison.Ordinal)) return false;
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) return false;
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            return shared.m_skillType == Skills.SkillType.Crossbows || shared.m_animationState.ToString() == "Crossbow";
        }
        /// <summary>
        /// Returns a Pose for every matching prefab. Measured is set only when both the crossbow
        /// and the reference could be measured; otherwise the raw or identity frames still let the
        /// manual turns apply.
        /// </summary>
        static Pose Measure(GameObject prefab)
        {
            Pose pose = new Pose();
            pose.Name = prefab.name;
            pose.Prefab = prefab;
            Frame hand;
            Frame stand;
            Frame attach;
            if (!MeasureFrames(prefab, out hand, out stand, out attach))
            {
                _log.LogInfo("Crossbow pose: " + prefab.name + " has no model to measure; only the extra turns from the settings are used.");
                return pose;
            }
            // Raw frames and centre are kept as fallbacks; the Fixed fields start equal to them
            // and are replaced only when a correction turn is large enough to keep.
            pose.HandFrameRaw = Quaternion.LookRotation(hand.Forward, hand.Up);
            pose.StandFrameRaw = Quaternion.LookRotation(stand.Forward, stand.Up);
            pose.StandCenterRaw = stand.Center;
            pose.HandFrameFixed = pose.HandFrameRaw;
            pose.StandFrameFixed = pose.StandFrameRaw;
            pose.StandCenterFixed = pose.StandCenterRaw;
            if (!Reference()) return pose;
            Quaternion refFrame = Quaternion.LookRotation(_refHand.Forward, _refHand.Up);
            float bestAngle = float.MaxValue;
            float bestSide = 1f;
            float bestTop = 1f;
            // Reversed front or top directions are tried only for axes not marked sure. The
            // combination nearest the reference frame wins.
            for (int s = 0; s < 2; s++)
            {
                float side = s == 0 ? 1f : -1f;
                if (side < 0f && hand.ForwardSure) continue;
                for (int t = 0; t < 2; t++)
                {
                    float top = t == 0 ? 1f : -1f;
                    if (top < 0f && hand.UpSure) continue;
                    // Angle of the turn that would carry this candidate frame onto the reference;
                    // with the front guessed and the top found, only (+1, +1) and (−1, +1) are
                    // tried.
                    Quaternion twist = refFrame * Quaternion.Inverse(Quaternion.LookRotation(hand.Forward * side, hand.Up * top));
                    float angle = Quaternion.Angle(Quaternion.identity, twist);
                    if (angle < bestAngle)
                    {
                        bestAngle = angle;
                        bestSide = side;
                        bestTop = top;
                    }
                }
            }
            pose.Measured = true;
            // The chosen sign flips are applied consistently to the attach, hand and stand frames
            // so all three agree on which way is front and top.
            pose.AttachFrame = Quaternion.LookRotation(attach.Forward * bestSide, attach.Up * bestTop);
            pose.AttachCenter = attach.Center;
            pose.Length = hand.Length;
            pose.Thick = hand.Thick;
            float handErr = 0f;
            float standErr = 0f;
            // Recomputes the winning twist; its angle equals the best angle found above.
            Quaternion handTwist = refFrame * Quaternion.Inverse(Quaternion.LookRotation(hand.Forward * bestSide, hand.Up * bestTop));
            handErr = Quaternion.Angle(Quaternion.identity, handTwist);
            if (handErr >= SkipAngle)
            {
                pose.HandFix = handTwist;
                pose.HandFrameFixed = refFrame;
            }
            Quaternion standFrame = Quaternion.LookRotation(_refStand.Forward, _refStand.Up);
            // The stand correction compares the crossbow's stand frame with the reference stand
            // frame using the same sign choice as the hand.
            Quaternion standTwist = standFrame * Quaternion.Inverse(Quaternion.LookRotation(stand.Forward * bestSide, stand.Up * bestTop));
            standErr = Quaternion.Angle(Quaternion.identity, standTwist);
            if (standErr >= SkipAngle)
            {
                pose.StandFix = standTwist;
                // Chosen so that StandFix * stand.Center + StandShift equals the reference stand
                // centre.
                pose.StandShift = _refStand.Center - standTwist * stand.Center;
                pose.StandFrameFixed = standFrame;
                pose.StandCenterFixed = _refStand.Center;
            }
            _log.LogInfo(string.Format(CultureInfo.InvariantCulture, "Crossbow pose: {0} turned {1:0}° in the hand and {2:0}° on item stands (front {3}, top {4}).",
                prefab.name, handErr >= SkipAngle ? handErr : 0f, standErr >= SkipAngle ? standErr : 0f,
                hand.ForwardSure ? "found" : "guessed", hand.UpSure ? "found" : "guessed"));
            return pose;
        }
        /// <summary>
        /// Measures the reference prefab at most once; after a failure every later call returns
        /// false without retrying.
        /// </summary>
        static bool Reference()
        {
            if (_refHand != null) return true;
            if (_refTried) return false;
            _refTried = true;
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(ReferencePrefab) : null;
            if (prefab == null || !MeasureFrames(prefab, out _refHand, out _refStand, out _refAttach))
            {
                // Clears any partial results from a failed measurement so the _refHand null check
                // stays the single sign of success.
                _refHand = null;
                _refStand = null;
                _refAttach = null;
                _log.LogWarning("Crossbow pose: the vanilla CrossbowArbalest could not be measured; only the extra turns from the settings are used.");
                return false;
            }
            _log.LogInfo(string.Format(CultureInfo.InvariantCulture, "Crossbow pose: {0} front {1} top {2} in the hand (front {3}, top {4}).",
                ReferencePrefab, _refHand.Forward.ToString("F2"), _refHand.Up.ToString("F2"),
                _refHand.ForwardSure ? "found" : "guessed", _refHand.UpSure ? "found" : "guessed"));
            return true;
        }
        /// <summary>
        /// Measures three frames of a prefab from the renderers under its direct child named
        /// "attach": the hand frame, the same frame in the prefab root's space for stands, and the
        /// frame in attach space for the ballista; returns false when there is no "attach" child or
        /// no usable mesh.
        /// </summary>
        static bool MeasureFrames(GameObject prefab, out Frame hand, out Frame stand, out Frame inAttach)
        {
            hand = null;
            stand = null;
            inAttach = null;
            Transform root = prefab.transform;
            Transform attach = null;
            for (int c = 0; c < root.childCount; c++)
            {
                Transform child = root.GetChild(c);
                if (child.name == "attach") { attach = child; break; }
            }
            if (attach == null) return false;
            Transform trueOffset = root.Find("equipoffset");
            // Matrix from the equipoffset child's world position and rotation, or identity when
            // the prefab has no such child.
            Matrix4x4 trueOffsetMatrix = trueOffset != null
                ? Matrix4x4.TRS(trueOffset.position, trueOffset.rotation, Vector3.one)
                : Matrix4x4.identity;
            Matrix4x4 intoAttach = attach.worldToLocalMatrix;
            List<Vector3> corners = new List<Vector3>();
            List<float> weights = new List<float>();
            Renderer[] renderers = attach.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer r in renderers)
            {
                // Skips renderers with any inactive object between them and attach.
                if (!ActiveUnder(r.transform, attach)) continue;
                Bounds box;
                Matrix4x4 fromAttach;
                SkinnedMeshRenderer skin = r as SkinnedMeshRenderer;
                if (skin != null)
                {
                    if (skin.sharedMesh == null) continue;
                    // Skinned meshes use localBounds relative to the root bone (or the renderer's
                    // own transform when no root bone is set); plain meshes use the shared mesh's
                    // bounds; other renderer kinds are ignored.
                    box = skin.localBounds;
                    Transform anchor = skin.rootBone != null ? skin.rootBone : skin.transform;
                    fromAttach = anchor.localToWorldMatrix;
                }
                else if (r is MeshRenderer)
                {
                    MeshFilter filter = r.GetComponent<MeshFilter>();
                    if (filter == null || filter.sharedMesh == null) continue;
                    box = filter.sharedMesh.bounds;
                    fromAttach = r.transform.localToWorldMatrix;
                }
                else
                {
                    continue;
                }
                // Corners go from the part's space into attach space and then through the
                // equipoffset matrix.
                Matrix4x4 fromTrueOffset = trueOffsetMatrix * intoAttach * fromAttach;
                Vector3[] o = new Vector3[8];
                for (int i = 0; i < 8; i++)
                {
                    Vector3 e = box.extents;
                    Vector3 corner = box.center + new Vector3((i & 1) == 0 ? -e.x : e.x,
                        (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                    o[i] = fromTrueOffset.MultiplyPoint3x4(corner);
                }
                // The box diagonal is the part's weight, so large parts shape the axes more than
                // small ones; parts under a millimetre across are dropped.
                float span = (o[7] - o[0]).magnitude;
                if (span < 0.001f) continue;
                for (int i = 0; i < 8; i++)
                {
                    corners.Add(o[i]);
                    weights.Add(span);
                }
            }
            // Fewer than eight corners means no part was kept.
            if (corners.Count < 8) return false;
            hand = Shape(corners, weights);
            if (hand == null) return false;
            Matrix4x4 toRest = trueOffsetMatrix.inverse;
            Matrix4x4 placedInRest = Matrix4x4.TRS(attach.localPosition, attach.localRotation, attach.localScale);
            // carry undoes the equipoffset matrix and then applies attach's local position,
            // rotation and scale, giving the frame in the prefab root's space.
            Matrix4x4 carry = placedInRest * toRest;
            stand = new Frame();
            stand.Forward = carry.MultiplyVector(hand.Forward).normalized;
            stand.Up = carry.MultiplyVector(hand.Up).normalized;
            stand.Center = carry.MultiplyPoint3x4(hand.Center);
            stand.ForwardSure = hand.ForwardSure;
            stand.UpSure = hand.UpSure;
            // Up is re-orthogonalised against forward because a non-uniform attach scale can tilt
            // the two vectors away from a right angle.
            stand.Up = (stand.Up - Vector3.Dot(stand.Up, stand.Forward) * stand.Forward).normalized;
            inAttach = new Frame();
            inAttach.Forward = toRest.MultiplyVector(hand.Forward).normalized;
            inAttach.Up = toRest.MultiplyVector(hand.Up).normalized;
            inAttach.Center = toRest.MultiplyPoint3x4(hand.Center);
            inAttach.ForwardSure = hand.ForwardSure;
            inAttach.UpSure = hand.UpSure;
            inAttach.Length = hand.Length;
            inAttach.Thick = hand.Thick;
            inAttach.Up = (inAttach.Up - Vector3.Dot(inAttach.Up, inAttach.Forward) * inAttach.Forward).normalized;
            return true;
        }
        /// <summary>
        /// True when every object from t up to and including top is active by its own flag; it also
        /// returns true if the walk reaches the root without meeting top.
        /// </summary>
        static bool ActiveUnder(Transform t, Transform top)
        {
            for (Transform p = t; p != null; p = p.parent)
            {
                if (!p.gameObject.activeSelf) return false;
                if (p == top) return true;
            }
            return true;
        }
        /// <summary>
        /// Derives a front/top frame from weighted points: principal axes from the weighted scatter
        /// matrix, then box extents along each axis from the points' projections.
        /// </summary>
        static Frame Shape(List<Vector3> points, List<float> weights)
        {
            double total = 0.0;
            Vector3 middle = Vector3.zero;
            for (int i = 0; i < points.Count; i++)
            {
                middle += points[i] * weights[i];
                total += weights[i];
            }
            // Weighted mean of all points; the scatter matrix is built around it.
            middle /= (float)total;
            double[,] matrix = new double[3, 3];
            for (int i = 0; i < points.Count; i++)
            {
                Vector3 d = points[i] - middle;
                double w = weights[i];
                for (int rr = 0; rr < 3; rr++)
                {
                    for (int cc = 0; cc < 3; cc++)
                    {
                        matrix[rr, cc] += w * d[rr] * d[cc];
                    }
                }
            }
            double[] values;
            Vector3[] vectors;
            Eigen(matrix, out values, out vectors);
            int[] order = { 0, 1, 2 };
            // Sorts axis indices by descending eigenvalue, so axis 0 has the most spread and axis
            // 2 the least.
            Array.Sort(order, delegate(int x, int y) { return values[y].CompareTo(values[x]); });
            float[] along = new float[3];
            float[] size = new float[3];
            Vector3[] axis = new Vector3[3];
            for (int i = 0; i < 3; i++)
            {
                axis[i] = vectors[order[i]].normalized;
                float low = float.MaxValue;
                float high = float.MinValue;
                foreach (Vector3 p in points)
                {
                    // Projections are taken from the origin, not the mean, so along holds the box
                    // centre's offset from the attach origin along each axis.
                    float a = Vector3.Dot(p, axis[i]);
                    low = Math.Min(low, a);
                    high = Math.Max(high, a);
                }
                along[i] = (low + high) * 0.5f;
                // Size has a small floor so the offset ratios below never divide by zero.
                size[i] = Math.Max(high - low, 0.0001f);
            }
            // Offset of the box centre from the origin relative to the box size along each of the
            // two widest axes; the front is taken on the axis where the model sits furthest to one
            // side of its grip.
            float length = Math.Abs(along[0]) / size[0];
            float top = Math.Abs(along[1]) / size[1];
            int longSide;
            bool forwardSure;
            // When both ratios are under 0.04 the model is almost centred, so the longer axis is
            // taken and the front is marked as guessed. Example: ratios 0.3 and 0.05 pick axis 0
            // and mark it found.
            if (Math.Max(length, top) < 0.04f)
            {
                longSide = size[0] >= size[1] ? 0 : 1;
                forwardSure = false;
            }
            else
            {
                longSide = length >= top ? 0 : 1;
                forwardSure = true;
            }
            Frame frame = new Frame();
            // Front and top point toward the side where the box centre lies; the top is marked
            // found only when that offset is at least 15% of the thickness.
            frame.Forward = along[longSide] >= 0f ? axis[longSide] : -axis[longSide];
            frame.ForwardSure = forwardSure;
            frame.Up = along[2] >= 0f ? axis[2] : -axis[2];
            frame.UpSure = Math.Abs(along[2]) / size[2] >= 0.15f;
            frame.Up = (frame.Up - Vector3.Dot(frame.Up, frame.Forward) * frame.Forward).normalized;
            // Rebuilds the box centre from its three projections, which is valid because the axes
            // are orthonormal.
            frame.Center = axis[0] * along[0] + axis[1] * along[1] + axis[2] * along[2];
            frame.Length = size[longSide];
            frame.Thick = size[2];
            // A near-zero up after removing its forward part means forward and up were parallel,
            // so no frame can be built.
            if (frame.Up.sqrMagnitude < 0.5f) return null;
            return frame;
        }
        /// <summary>
        /// Cyclic Jacobi eigen solve for a symmetric 3×3 matrix: each rotation zeroes one
        /// off-diagonal pair, and the accumulated rotations give eigenvectors as basis columns and
        /// eigenvalues on the diagonal.
        /// </summary>
        static void Eigen(double[,] input, out double[] values, out Vector3[] vectors)
        {
            double[,] work = (double[,])input.Clone();
            double[,] basis = new double[,] { { 1.0, 0.0, 0.0 }, { 0.0, 1.0, 0.0 }, { 0.0, 0.0, 1.0 } };
            for (int sweep = 0; sweep < 50; sweep++)
            {
                double off = Math.Abs(work[0, 1]) + Math.Abs(work[0, 2]) + Math.Abs(work[1, 2]);
                // Stops once the off-diagonal sum is negligible, or after 50 sweeps at most.
                if (off < 1e-12) break;
                for (int p = 0; p < 2; p++)
                {
                    for (int q = p + 1; q < 3; q++)
                    {
                        if (Math.Abs(work[p, q]) < 1e-15) continue;
                        // t is the cotangent of twice the rotation angle; ratio is the smaller
                        // root of tan² + 2t·tan − 1 = 0, the tangent that zeroes work[p, q].
                        double t = (work[q, q] - work[p, p]) / (2.0 * work[p, q]);
                        double ratio = Math.Sign(t) / (Math.Abs(t) + Math.Sqrt(t * t + 1.0));
                        // Math.Sign(0) is 0, which would leave ratio at 0; equal diagonal entries
                        // need a 45° turn, so ratio is set to 1.
                        if (t == 0.0) ratio = 1.0;
                        double cos = 1.0 / Math.Sqrt(ratio * ratio + 1.0);
                        double sin = ratio * cos;
                        for (int r = 0; r < 3; r++)
                        {
                            double a = work[r, p];
                            double b = work[r, q];
                            work[r, p] = cos * a - sin * b;
                            work[r, q] = sin * a + cos * b;
                        }
                        for (int c = 0; c < 3; c++)
                        {
                            double a = work[p, c];
                            double b = work[q, c];
                            work[p, c] = cos * a - sin * b;
                            work[q, c] = sin * a + cos * b;
                        }
                        // Applies the same rotation to the accumulated basis so its columns track
                        // the eigenvectors.
                        for (int r = 0; r < 3; r++)
                        {
                            double a = basis[r, p];
                            double b = basis[r, q];
                            basis[r, p] = cos * a - sin * b;
                            basis[r, q] = sin * a + cos * b;
                        }
                    }
                }
            }
            values = new double[] { work[0, 0], work[1, 1], work[2, 2] };
            vectors = new Vector3[3];
            for (int c = 0; c < 3; c++)
            {
                vectors[c] = new Vector3((float)basis[0, c], (float)basis[1, c], (float)basis[2, c]);
            }
        }
        /// <summary>
        /// Turns the setting strings into vectors and rebuilds the per-crossbow table from entries
        /// such as "VACrossbowIron = 10, 0, 0".
        /// </summary>
        static void Parse()
        {
            _handRot = Vec(_handRotation.Value);
            _handPos = Vec(_handPosition.Value);
            _standRot = Vec(_standRotation.Value);
            _ballistaRot = _ballistaRotation != null ? Vec(_ballistaRotation.Value) : Vector3.zero;
            PerCrossbow.Clear();
            string[] pairs = (_perCrossbow.Value ?? "").Split(new char[] { ';' });
            foreach (string pair in pairs)
            {
                int split = pair.IndexOf('=');
                // Entries without '=' or with nothing before it are skipped; a later entry with
                // the same name replaces an earlier one.
                if (split <= 0) continue;
                string name = pair.Substring(0, split).Trim();
                if (name.Length > 0) PerCrossbow[name] = Vec(pair.Substring(split + 1));
            }
        }
        /// <summary>
        /// Reads up to three numbers separated by commas, spaces or tabs with invariant culture; a
        /// part that fails to parse leaves its component at 0 but still uses its slot, so "1.5, x,
        /// 2" gives (1.5, 0, 2).
        /// </summary>
        static Vector3 Vec(string text)
        {
            string[] parts = (text ?? "").Split(new char[] { ',', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            Vector3 v = Vector3.zero;
            for (int i = 0; i < 3 && i < parts.Length; i++)
            {
                float f;
                if (float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out f))
                {
                    v[i] = f;
                }
            }
            return v;
        }
        /// <summary>
        /// Rebuilds visuals already in the scene after a setting change, touching only hands,
        /// ballistas and stands that show a matching crossbow.
        /// </summary>
        static void Refresh()
        {
            try
            {
                VisEquipment[] all = UnityEngine.Object.FindObjectsOfType<VisEquipment>();
                foreach (VisEquipment vis in all)
                {
                    Reset(vis, _rightHash);
                    Reset(vis, _leftHash);
                }
                if (_ballistaPiece != null && _buildMount != null)
                {
                    UnityEngine.Object[] mounts = UnityEngine.Object.FindObjectsOfType(_ballistaPiece);
                    // Re-running BuildMount on each ballista triggers AfterBuildMount with the new
                    // settings.
                    foreach (UnityEngine.Object each in mounts) _buildMount.Invoke(each, null);
                }
                if (_standVisual == null || _standHash == null || _standUpdate == null) return;
                ItemStand[] stands = UnityEngine.Object.FindObjectsOfType<ItemStand>();
                foreach (ItemStand stand in stands)
                {
                    int hash = (int)_standHash.GetValue(stand);
                    // Hash 0 is an empty stand; stands showing other items are skipped.
                    if (hash == 0 || PoseOf(hash) == null) continue;
                    GameObject old = _standVisual.GetValue(stand) as GameObject;
                    // The old visual is destroyed and the stand's visual and hash fields cleared
                    // before UpdateVisual runs, so the stand builds a fresh visual that the
                    // SetVisualItem postfix then turns.
                    if (old != null) UnityEngine.Object.Destroy(old);
                    _standVisual.SetValue(stand, null);
                    _standHash.SetValue(stand, 0);
                    _standUpdate.Invoke(stand, null);
                }
            }
            catch (Exception e)
            {
                _log.LogWarning("Crossbow pose refresh failed: " + e.Message);
            }
        }
        /// <summary>
        /// Zeroes the stored hand hash of a matching crossbow so it no longer matches the held
        /// item.
        /// </summary>
        static void Reset(VisEquipment vis, FieldInfo field)
        {
            if (field == null) return;
            int hash = (int)field.GetValue(vis);
            if (hash == 0 || PoseOf(hash) == null) return;
            field.SetValue(vis, 0);
        }
        /// <summary>
        /// Reflected VisEquipment and ItemStand members resolved in Apply; a null entry disables
        /// the feature that needs it.
        /// </summary>
        static FieldInfo _rightHash;
        static FieldInfo _leftHash;
        static FieldInfo _standVisual;
        static FieldInfo _standHash;
        static MethodInfo _standUpdate;

        /// <summary>
        /// A measured orientation: unit front and top vectors, box centre, whether each direction
        /// was found or guessed, and the box sizes along the front and the least-spread axis.
        /// </summary>
        class Frame
        {
            public Vector3 Forward;
            public Vector3 Up;
            public Vector3 Center;
            public bool ForwardSure;
            public bool UpSure;
            public float Length;
            public float Thick;
        }
        /// <summary>
        /// Axis-aligned bounding-box orientation of a model in attach space, with its longest and
        /// shortest sides.
        /// </summary>
        class PovShape
        {
            public Quaternion Look;
            public float Longest;
            public float Thinnest;
        }
        /// <summary>
        /// Cached measurement of one crossbow; the identity defaults mean an unmeasured crossbow
        /// receives no correction turn, and Pov is filled on first use by Repose.
        /// </summary>
        class Pose
        {
            public string Name;
            public bool Measured;
            public GameObject Prefab;
            public Quaternion HandFix = Quaternion.identity;
            public Quaternion HandFrameFixed = Quaternion.identity;
            public Quaternion HandFrameRaw = Quaternion.identity;
            public Quaternion StandFix = Quaternion.identity;
            public Vector3 StandShift = Vector3.zero;
            public Quaternion StandFrameFixed = Quaternion.identity;
            public Quaternion StandFrameRaw = Quaternion.identity;
            public Vector3 StandCenterFixed = Vector3.zero;
            public Vector3 StandCenterRaw = Vector3.zero;
            public Quaternion AttachFrame = Quaternion.identity;
            public Vector3 AttachCenter = Vector3.zero;
            public float Length;
            public float Thick;
            public PovShape Pov;
        }
    }
}
