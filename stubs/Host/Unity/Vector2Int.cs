// Stand-in for Unity's UnityEngine.Vector2Int: an integer pair with value equality.
namespace UnityEngine
{
    public struct Vector2Int : System.IEquatable<Vector2Int>
    {
        public int x;
        public int y;

        public Vector2Int(int x, int y)
        {
            this.x = x;
            this.y = y;
        }

        public bool Equals(Vector2Int other) => x == other.x && y == other.y;

        public override bool Equals(object? obj) => obj is Vector2Int other && Equals(other);

        /// <summary>
        /// Hash codes here change from one process to the next, unlike Unity's, which come from x
        /// and y alone.
        /// </summary>
        public override int GetHashCode() => System.HashCode.Combine(x, y);

        public override string ToString() => $"({x}, {y})";

        public static bool operator ==(Vector2Int a, Vector2Int b) => a.Equals(b);

        public static bool operator !=(Vector2Int a, Vector2Int b) => !a.Equals(b);
    }
}
