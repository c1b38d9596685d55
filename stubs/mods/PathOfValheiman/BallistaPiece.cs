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

        // Puts holder, mount and eye back to the pose they had at the first build, so every build starts afresh.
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
        }

        // A display copy of a crossbow: the model sits under a child "pose".
        [MethodImpl(MethodImplOptions.NoInlining)]
        public GameObject CrossbowCopy(GameObject prefab)
        {
            if (prefab == null) return null;
            var copy = new GameObject(prefab.name + " (ballista)");
            var pose = new GameObject("pose");
            pose.transform.SetParent(copy.transform, false);
            Object.Instantiate<GameObject>(prefab, pose.transform);
            return copy;
        }
    }
}
