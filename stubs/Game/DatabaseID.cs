// Stand-in for the game's code: the identity every database entry carries (an ID and an entity with name and icon).
using System;
using UnityEngine;

namespace Landfall.TABS
{
    /// <summary>Key of the content database's dictionaries; equal when m_ID is equal.</summary>
    [Serializable]
    public struct DatabaseID : IEquatable<DatabaseID>
    {
        public int m_ID;

        public DatabaseID(int id)
        {
            m_ID = id;
        }

        public bool Equals(DatabaseID other)
        {
            return m_ID == other.m_ID;
        }

        public override bool Equals(object obj)
        {
            return obj is DatabaseID && Equals((DatabaseID)obj);
        }

        public override int GetHashCode()
        {
            return m_ID;
        }

        public override string ToString()
        {
            return m_ID.ToString();
        }
    }

    /// <summary>Name, ID and icon of a unit blueprint or a faction.</summary>
    [Serializable]
    public class DatabaseEntity
    {
        private static int lastId;

        public string Name;
        public DatabaseID GUID;
        public Sprite SpriteIcon;

        public void GenerateNewID()
        {
            GUID = new DatabaseID(++lastId);
        }
    }
}
