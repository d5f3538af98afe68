using System;
using System.Linq;

namespace Seltalia.PathCollisionFinder
{
    /// <summary>
    /// Class which contains a position in 2D-space and serves as result of path calculation.
    /// </summary>
    public struct WayPoint
    {
        /// <summary>
        /// A default-constructed WayPoint has m_bIsValid false and zero coordinates, so
        /// default(WayPoint) behaves like Invalid.
        /// </summary>
        private bool m_bIsValid;
        private float m_fX;
        private float m_fY;

        /// <summary>
        /// Checks, wether the WayPoint is valid or not. This is useful, because some methods may work
        /// like: Give me a WayPoint, but you may also return an invalid WayPoint, if something
        /// goes wrong.
        /// </summary>
        public bool IsValid
        {
            get
            {
                return m_bIsValid;
            }
        }

        /// <summary>
        /// Return or set the x-component of the position of this waypoint. Setting any component
        /// (x or y) automatically makes the waypoint valid.
        /// </summary>
        public float X
        {
            get
            {
                return m_fX;
            }
            // Setting only X on an invalid WayPoint makes it valid while Y is still 0; the Y
            // setter behaves the same way.
            set
            {
                m_fX = value;
                m_bIsValid = true;
            }
        }

        /// <summary>
        /// Return or set the y-component of the position of this waypoint. Setting any component
        /// (x or y) automatically makes the waypoint valid.
        /// </summary>
        public float Y
        {
            get
            {
                return m_fY;
            }
            set
            {
                m_fY = value;
                m_bIsValid = true;
            }
        }

        /// <summary>
        /// Construct WayPoint by specifying discrete x and y components.
        /// </summary>
        /// <param name="fX">X component of WayPoint in 2D space.</param>
        /// <param name="fY">Y component of WayPoint in 2D space.</param>
        public WayPoint(float fX, float fY)
        {
            m_bIsValid = true;
            m_fX = fX;
            m_fY = fY;
        }

        /// <summary>
        /// Construct WayPoint from another WayPoint.
        /// </summary>
        /// <param name="wp">WayPoint (2D) to be copied to this waypoint.</param>
        public WayPoint(WayPoint wp)
        {
            // Validity is copied here, unlike the other constructors, which always mark the result
            // valid.
            m_bIsValid = wp.IsValid;
            m_fX = wp.X;
            m_fY = wp.Y;
        }

        /// <summary>
        /// Construct WayPoint from Mogres' Vector.
        /// </summary>
        /// <param name="vector">Mogre Vector</param>
        public WayPoint(Mogre.Vector2 vector)
        {
            m_bIsValid = true;
            m_fX = vector.x;
            m_fY = vector.y;
        }

        /// <summary>
        /// Construct WayPoint from a vector 3.
        /// </summary>
        /// <param name="vector">Vector3 to construct the WayPoint from.</param>
        public WayPoint(Mogre.Vector3 vector)
        {
            // The ground plane is x/z, so z becomes Y and the height is dropped. ToVector3
            // restores the height as 0, e.g. (1, 5, 3) becomes (1, 3) and returns as (1, 0, 3).
            m_bIsValid = true;
            m_fX = vector.x;
            m_fY = vector.z;
        }

        /// <summary>
        /// An invalid WayPoint. This may be returned by methods, to indicated that no useful
        /// WayPoint exists.
        /// </summary>
        public static WayPoint Invalid
        {
            get
            {
                // The coordinates stay 0, so arithmetic on Invalid treats it as the origin.
                return new WayPoint() { m_bIsValid = false };
            }
        }
        
        /// <summary>
        /// Computes the length of this WayPoint by calculating the distance to the
        /// coordinate origin.
        /// Since valid WayPoints don't have to be camped at +-1, this may also return
        /// values larger 1.0f.
        /// </summary>
        /// <returns>The length of this WayPoint.</returns>
        public float Length()
        {
            // The squares are computed in float before widening to double, e.g. (3, 4) gives 5.
            // Very large components can overflow to infinity.
            return (float) Math.Sqrt(m_fX * m_fX + m_fY * m_fY);
        }

        /// <summary>
        /// Construct a normalized WayPoint from this WayPoint. Note, that an exception
        /// is thrown, in the case of a division by zero. This can happen if this WayPoint
        /// has a length of 0.
        /// </summary>
        /// <returns>A WayPoint that has the same direction as this WayPoint
        /// but with a length of 1.0f</returns>
        public WayPoint GetNormalized()
        {
            // Float division does not throw. A zero-length WayPoint gives 0f/0f, so both
            // components become NaN and the result is still marked valid.
            float fL = Length();
            return new WayPoint(
                m_fX / fL,
                m_fY / fL
                );
        }

        /// <summary>
        /// Convert this WayPoint into a Vector2 defined in Mogre.
        /// </summary>
        /// <returns>A Mogre Vector2 that equals this WayPoint by x and y</returns>
        public Mogre.Vector2 ToVector2()
        {
            return new Mogre.Vector2(m_fX, m_fY);
        }

        /// <summary>
        /// Convert this WayPoint into a Vector3 defined in Mogre. Since WayPoints only
        /// represent 2D space, a y-value of 0 is assumed automaticly.
        /// </summary>
        /// <returns>A Mogre Vector3 that equals this WayPoint in x and y plus
        /// a y-value of 0.</returns>
        public Mogre.Vector3 ToVector3()
        {
            return new Mogre.Vector3(m_fX, 0.0f, m_fY);
        }

        #region Overloaded Math-Operators

        /// <summary>
        /// Overloaded +-Operator that adds both paramters and returns their sum.
        /// </summary>
        /// <param name="wpA">First waypoint to be added.</param>
        /// <param name="wpB">Second waypoint to be added.</param>
        /// <returns>The sum of both WayPoints.</returns>
        public static WayPoint operator +(WayPoint wpA, WayPoint wpB)
        {
            // Operators always return a valid WayPoint, even when an operand is invalid; an
            // invalid operand counts as (0, 0).
            return new WayPoint(wpA.X + wpB.X, wpA.Y + wpB.Y);
        }

        /// <summary>
        /// Overloaded -- Operator that substracts the seconds from the first
        /// WayPoint and returns the difference.
        /// </summary>
        /// <param name="wpA">WayPoint symbolizing the minuend.</param>
        /// <param name="wpB">WayPoint symbolizing the subtrahend.</param>
        /// <returns>The difference of the first and second WayPoint.</returns>
        public static WayPoint operator -(WayPoint wpA, WayPoint wpB)
        {
            return new WayPoint(wpA.X - wpB.X, wpA.Y - wpB.Y);
        }

        /// <summary>
        /// Overloaded *-Operator that calculates the product of a WayPoint
        /// and any float and therefor usefull, to streth a WayPoint to a desired
        /// direction by a desired factor.
        /// </summary>
        /// <param name="wpA">WayPoint to be scaled.</param>
        /// <param name="fScalar">Scalar to scale by.</param>
        /// <returns>A scaled WayPoint.</returns>
        public static WayPoint operator *(WayPoint wpA, float fScalar)
        {
            return new WayPoint(wpA.X * fScalar, wpA.Y * fScalar);
        }

        #endregion

        /// <summary>
        /// Convert this WayPoint into a string.
        /// </summary>
        /// <returns>The x and y component of this WayPoint as string.</returns>
        public override String ToString()
        {
            if (!m_bIsValid) return "(invalid)";
            // Float formatting follows the current culture, so the decimal separator may be a
            // comma.
            return "(" + m_fX + ", " + m_fY + ")";
        }
    }
}
