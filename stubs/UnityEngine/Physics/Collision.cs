// Stand-in for the Unity engine: what a collision message (OnCollisionEnter) hands its receiver.
namespace UnityEngine
{
    public struct ContactPoint
    {
        internal Vector3 m_Point;
        internal Vector3 m_Normal;

        // The contact, and the surface normal there pointing towards the receiver of the message.
        public Vector3 point { get { return m_Point; } }
        public Vector3 normal { get { return m_Normal; } }
    }

    public class Collision
    {
        internal Collider m_Collider;
        internal Rigidbody m_Rigidbody;
        internal Vector3 m_RelativeVelocity;
        internal ContactPoint[] m_Contacts;

        // The other collider and its rigidbody (null for a static collider).
        public Collider collider { get { return m_Collider; } }
        public Rigidbody rigidbody { get { return m_Rigidbody; } }

        // The other's velocity relative to the receiver's at the moment of contact.
        public Vector3 relativeVelocity { get { return m_RelativeVelocity; } }

        public int contactCount { get { return m_Contacts != null ? m_Contacts.Length : 0; } }

        public ContactPoint GetContact(int index)
        {
            if (index < 0 || index >= contactCount) throw new System.ArgumentOutOfRangeException("index");
            return m_Contacts[index];
        }
    }
}
