// Stand-in for the Unity engine: Transform (hierarchy, local and world position, rotation and scale, matrices).
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space
    {
        World = 0,
        Self = 1
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        Vector3 m_localPosition = Vector3.zero;
        Quaternion m_localRotation = Quaternion.identity;
        Vector3 m_localScale = Vector3.one;

        // Cached world matrix and rotation; when a transform is dirty, so are all its descendants.
        bool m_dirty = true;
        Matrix4x4 m_world;
        Quaternion m_worldRotation;

        internal Transform() { }

        // Sets the local values with no further effect (used while cloning).
        internal void SetLocalRaw(Vector3 p, Quaternion r, Vector3 s)
        {
            m_localPosition = p;
            m_localRotation = r;
            m_localScale = s;
            m_dirty = false;
            MarkDirty();
        }

        internal void MarkDirty()
        {
            if (m_dirty) return;
            m_dirty = true;
            foreach (var k in m_children) k.MarkDirty();
        }

        void Refresh()
        {
            if (!m_dirty) return;
            var local = Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale);
            if (m_parent == null)
            {
                m_world = local;
                m_worldRotation = m_localRotation;
            }
            else
            {
                m_parent.Refresh();
                m_world = m_parent.m_world * local;
                m_worldRotation = m_parent.m_worldRotation * m_localRotation;
            }
            m_dirty = false;
        }

        static Quaternion Normalized(Quaternion q)
        {
            float m = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            if (m < 1e-20f) return Quaternion.identity;
            return new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
        }

        // ---- local values ----

        public Vector3 localPosition
        {
            get { return m_localPosition; }
            set { m_localPosition = value; MarkDirty(); }
        }

        public Quaternion localRotation
        {
            get { return m_localRotation; }
            set { m_localRotation = Normalized(value); MarkDirty(); }
        }

        public Vector3 localScale
        {
            get { return m_localScale; }
            set { m_localScale = value; MarkDirty(); }
        }

        public Vector3 localEulerAngles
        {
            get { return m_localRotation.eulerAngles; }
            set { localRotation = Quaternion.Euler(value); }
        }

        // ---- world values ----

        public Vector3 position
        {
            get { Refresh(); return m_world.GetPosition(); }
            set { localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { Refresh(); return m_worldRotation; }
            set { localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value; }
        }

        public Vector3 eulerAngles
        {
            get { return rotation.eulerAngles; }
            set { rotation = Quaternion.Euler(value); }
        }

        // The world scale read off the world matrix with the world rotation taken out (exact without skew).
        public Vector3 lossyScale
        {
            get
            {
                Refresh();
                if (m_parent == null) return m_localScale;
                var m = Matrix4x4.TRS(Vector3.zero, Quaternion.Inverse(m_worldRotation), Vector3.one) * m_world;
                return new Vector3(m.m00, m.m11, m.m22);
            }
        }

        public Matrix4x4 localToWorldMatrix { get { Refresh(); return m_world; } }

        public Matrix4x4 worldToLocalMatrix { get { Refresh(); return m_world.inverse; } }

        public Vector3 forward
        {
            get { return rotation * Vector3.forward; }
            set { rotation = Quaternion.LookRotation(value); }
        }

        public Vector3 right
        {
            get { return rotation * Vector3.right; }
            set { rotation = Quaternion.FromToRotation(Vector3.right, value); }
        }

        public Vector3 up
        {
            get { return rotation * Vector3.up; }
            set { rotation = Quaternion.FromToRotation(Vector3.up, value); }
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        // ---- conversions ----

        public Vector3 TransformPoint(Vector3 position) { Refresh(); return m_world.MultiplyPoint3x4(position); }

        public Vector3 InverseTransformPoint(Vector3 position) { return worldToLocalMatrix.MultiplyPoint3x4(position); }

        public Vector3 TransformDirection(Vector3 direction) { return rotation * direction; }

        public Vector3 InverseTransformDirection(Vector3 direction) { return Quaternion.Inverse(rotation) * direction; }

        public Vector3 TransformVector(Vector3 vector) { Refresh(); return m_world.MultiplyVector(vector); }

        public Vector3 InverseTransformVector(Vector3 vector) { return worldToLocalMatrix.MultiplyVector(vector); }

        // ---- motion ----

        public void Translate(Vector3 translation) { Translate(translation, Space.Self); }

        public void Translate(Vector3 translation, Space relativeTo)
        {
            if (relativeTo == Space.World) position += translation;
            else position += TransformDirection(translation);
        }

        public void Rotate(Vector3 eulers) { Rotate(eulers, Space.Self); }

        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            var q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = m_localRotation * q;
            else rotation = q * rotation;
        }

        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            var q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }

        public void LookAt(Transform target) { if (target != null) LookAt(target.position, Vector3.up); }

        public void LookAt(Vector3 worldPosition) { LookAt(worldPosition, Vector3.up); }

        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            var dir = worldPosition - position;
            if (dir.sqrMagnitude < 1e-12f) return;
            rotation = Quaternion.LookRotation(dir, worldUp);
        }

        // ---- hierarchy ----

        public Transform parent
        {
            get { return m_parent; }
            set { SetParent(value, true); }
        }

        public void SetParent(Transform parent) { SetParent(parent, true); }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (m_destroyed) return;
            if (ReferenceEquals(p, null) || p.m_destroyed) p = null;
            if (p == m_parent) return;
            if (p != null && p.IsChildOf(this))
            {
                Debug.LogError("SetParent: a transform cannot be parented to itself or to one of its children.");
                return;
            }
            Vector3 wp = Vector3.zero, ws = Vector3.one;
            Quaternion wr = Quaternion.identity;
            if (worldPositionStays) { wp = position; wr = rotation; ws = lossyScale; }
            if (m_parent != null) m_parent.m_children.Remove(this);
            m_parent = p;
            if (p != null) p.m_children.Add(this);
            m_dirty = false;
            MarkDirty();
            if (worldPositionStays)
            {
                if (p == null)
                {
                    m_localPosition = wp;
                    m_localRotation = Normalized(wr);
                    m_localScale = ws;
                }
                else
                {
                    m_localPosition = p.InverseTransformPoint(wp);
                    m_localRotation = Normalized(Quaternion.Inverse(p.rotation) * wr);
                    var ps = p.lossyScale;
                    m_localScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
                }
                m_dirty = false;
                MarkDirty();
            }
            m_gameObject.UpdateActive();
        }

        static float Div(float a, float b) { return b == 0f ? a : a / b; }

        public Transform root
        {
            get
            {
                var t = this;
                while (t.m_parent != null) t = t.m_parent;
                return t;
            }
        }

        public int childCount { get { return m_children.Count; } }

        public Transform GetChild(int index)
        {
            if (index < 0 || index >= m_children.Count) throw new UnityException("Transform child out of bounds");
            return m_children[index];
        }

        public bool IsChildOf(Transform parent)
        {
            if (ReferenceEquals(parent, null)) return false;
            for (var t = this; t != null; t = t.m_parent)
                if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        // A child by name, or by a path of names separated by '/', inactive children included.
        public Transform Find(string n)
        {
            // A null name gives null in this stub, while Unity throws an ArgumentNullException.
            if (n == null) return null;
            var t = this;
            foreach (var part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform found = null;
                foreach (var k in t.m_children)
                    if (!k.m_destroyed && k.m_gameObject.m_name == part) { found = k; break; }
                if (found == null) return null;
                t = found;
            }
            return t;
        }

        public void DetachChildren()
        {
            foreach (var k in m_children.ToArray()) k.SetParent(null, true);
        }

        public IEnumerator GetEnumerator() { return new ChildEnumerator(this); }

        // Walks the live child list by index, as the engine does.
        sealed class ChildEnumerator : IEnumerator
        {
            readonly Transform m_outer;
            int m_index = -1;
            public ChildEnumerator(Transform outer) { m_outer = outer; }
            public object Current { get { return m_outer.GetChild(m_index); } }
            public bool MoveNext() { return ++m_index < m_outer.childCount; }
            public void Reset() { m_index = -1; }
        }
    }
}
