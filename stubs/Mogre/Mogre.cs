// Stand-in for Mogre's vector types (Mogre is the .NET binding of the OGRE renderer, which is
// not rebuilt here). It holds only the members that PathCollisionFinder uses.
namespace Mogre
{
    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float fX, float fY)
        {
            x = fX;
            y = fY;
        }
    }

    public struct Vector3
    {
        public static readonly Vector3 ZERO = new Vector3(0.0f, 0.0f, 0.0f);

        public float x;
        public float y;
        public float z;

        public Vector3(float fX, float fY, float fZ)
        {
            x = fX;
            y = fY;
            z = fZ;
        }

        public static bool operator ==(Vector3 a, Vector3 b)
        {
            return a.x == b.x && a.y == b.y && a.z == b.z;
        }

        public static bool operator !=(Vector3 a, Vector3 b)
        {
            return !(a == b);
        }
    }
}
