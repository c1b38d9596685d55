// Stand-in for Path of Valheiman's BallistaPiece: a turret that carries a crossbow on its holder.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace PassiveTree
{
    public class BallistaPiece : MonoBehaviour
    {
        // What the ballista was loaded with.
        public class Snap
        {
            public string Crossbow;
        }

        public Transform mount;
        public Transform holder;
        public Vector3 holderHome;
        public Turret turret;
        public Snap snap = new Snap();

        private bool _rest;
        private Vector3 _holderPos, _holderScale, _mountPos, _eyePos;
        private Quaternion _holderRot;
        private GameObject _crossbow;

        // The ballista builds its mount once it stands in the world.
        private void Start()
        {
            BuildMount();
        }

        // Puts holder, mount and eye back to the pose they had at the first build, so every build starts afresh,
        // and the crossbow it was loaded with on the holder.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BuildMount()
        {
            if (holder == null) return;
            Transform eye = turret != null && turret.m_eye != null ? turret.m_eye.transform : null;
            if (!_rest)
            {
                _rest = true;
                _holderPos = holder.localPosition;
                _holderRot = holder.localRotation;
                _holderScale = holder.localScale;
                if (mount != null) _mountPos = mount.localPosition;
                if (eye != null) _eyePos = eye.localPosition;
            }
            holder.localPosition = _holderPos;
            holder.localRotation = _holderRot;
            holder.localScale = _holderScale;
            if (mount != null) mount.localPosition = _mountPos;
            if (eye != null) eye.localPosition = _eyePos;
            holderHome = holder.localPosition;
            if (_crossbow != null) Destroy(_crossbow);
            GameObject prefab = ObjectDB.instance != null && !string.IsNullOrEmpty(snap.Crossbow) ? ObjectDB.instance.GetItemPrefab(snap.Crossbow) : null;
            _crossbow = prefab != null ? Hold(prefab, holder) : null;
        }

        // A display copy of a crossbow: the model sits under a child "pose".
        [MethodImpl(MethodImplOptions.NoInlining)]
        public GameObject CrossbowCopy(GameObject prefab)
        {
            if (prefab == null) return null;
            var copy = new GameObject(prefab.name + " (ballista)");
            var pose = new GameObject("pose");
            pose.transform.SetParent(copy.transform, false);
            Hold(prefab, pose.transform);
            return copy;
        }

        // The crossbow's "attach" model (or the whole prefab) at the anchor's origin, as the game's hands hold it.
        private static GameObject Hold(GameObject prefab, Transform anchor)
        {
            Transform attach = prefab.transform.Find("attach");
            GameObject model = Instantiate(attach != null ? attach.gameObject : prefab, anchor);
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;
            return model;
        }
    }
}
