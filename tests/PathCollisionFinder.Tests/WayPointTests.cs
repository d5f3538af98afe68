/*
 * Checks WayPoint's invalid state, its arithmetic, and its conversion to and from Mogre vectors,
 * where Y carries a Vector3's z or a Vector2's y.
 */
using Xunit;

namespace Seltalia.PathCollisionFinder.Tests
{
	public class WayPointTests
	{
		[Fact]
		public void InvalidPointBecomesValidThroughEitherSetter()
		{
			WayPoint a = WayPoint.Invalid;
			Assert.False(a.IsValid);
			Assert.Equal("(invalid)", a.ToString());
			// Copying an invalid point keeps it invalid.
			Assert.False(new WayPoint(a).IsValid);

			a.X = 3;
			Assert.True(a.IsValid);

			WayPoint b = WayPoint.Invalid;
			// Setting Y alone makes the point valid and leaves X at 0.
			b.Y = 4;
			Assert.True(b.IsValid);
			Assert.Equal("(0, 4)", b.ToString());
		}

		[Fact]
		public void MathOperators()
		{
			WayPoint a = new WayPoint(3, 4);
			WayPoint b = new WayPoint(1, 2);

			Assert.Equal("(4, 6)", (a + b).ToString());
			Assert.Equal("(2, 2)", (a - b).ToString());
			Assert.Equal("(6, 8)", (a * 2).ToString());
			Assert.Equal(5.0f, a.Length());

			// (3, 4) has length 5, so it normalizes to (0.6, 0.8).
			WayPoint n = a.GetNormalized();
			Assert.Equal(0.6f, n.X, 5);
			Assert.Equal(0.8f, n.Y, 5);
		}

		[Fact]
		public void MogreVectorsBothWays()
		{
			WayPoint fromV3 = new WayPoint(new Mogre.Vector3(1, 2, 3));
			// The height y is dropped, and ToVector3 puts 0 in its place.
			Assert.Equal("(1, 3)", fromV3.ToString());

			Mogre.Vector3 v3 = fromV3.ToVector3();
			Assert.Equal(1.0f, v3.x);
			Assert.Equal(0.0f, v3.y);
			Assert.Equal(3.0f, v3.z);

			Mogre.Vector2 v2 = new WayPoint(new Mogre.Vector2(5, 6)).ToVector2();
			Assert.Equal(5.0f, v2.x);
			Assert.Equal(6.0f, v2.y);
		}
	}
}
