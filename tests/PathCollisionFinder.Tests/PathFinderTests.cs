/*
 * Exercises PathFinder and the native binding beneath it on the dungeon that Level.Build makes:
 * floor and height queries, tile rotation and removal, broken mesh files, path objects, path
 * search and the text debug view. Each test builds its own instance under an id that no other test
 * in these classes uses. Points are world x and z. Sector (i, j) covers x 10i..10i+10 and z
 * 10j..10j+10, so sector (0, 0) is the gap at x 0..10, z 0..10.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mogre;
using Xunit;

namespace Seltalia.PathCollisionFinder.Tests
{
	public class PathFinderTests
	{
		[Fact]
		public void InitRegistersMeshesOnceAndExitReleasesThem()
		{
			PathFinder finder = Level.Build(1);
			// The key is the hash of the mesh file path. Tile rewrites the same "flat" file and
			// returns the same path that Build passed to SetMesh, so this is the key under which
			// the flat tile was registered.
			uint key = (uint)Level.Tile("flat", -5, 5, 0, 0).GetHashCode();
			Assert.Equal(1, PacofiWrapper.IsMeshRegistered(1, key));

			finder.Exit();
			// After Exit, instance 1 no longer holds the mesh.
			Assert.Equal(0, PacofiWrapper.IsMeshRegistered(1, key));
		}

		[Fact]
		public void NativeBindingLogsFailuresAndUnregistersMeshes()
		{
			// Drives the native calls directly on instance 2, without a PathFinder, and ends with
			// Release rather than Exit.
			Assert.Equal(1, PacofiWrapper.Test());
			Assert.Equal(1, PacofiWrapper.Setup(2, 1));
			PacofiWrapper.AddLayer(2, 0, 1, 10.0f);
			// Setting a mesh id that was never registered only writes to the log. Reading the log
			// empties it, so the second read returns an empty string.
			PacofiWrapper.SetMesh(2, 0, 0, 0, 42, 0);
			Assert.Contains("unknown mesh 42", PacofiWrapper.GetLogString(2));
			Assert.Equal("", PacofiWrapper.GetLogString(2));

			// A single triangle: the last two arguments equal its vertex count (nine floats make
			// three) and its index count.
			PacofiWrapper.RegisterMesh(2, 42, new float[] { -5, 0, -5, 5, 0, -5, 0, 0, 5 }, new ushort[] { 0, 1, 2 }, 3, 3);
			Assert.Equal(1, PacofiWrapper.IsMeshRegistered(2, 42));
			PacofiWrapper.UnregisterMesh(2, 42);
			Assert.Equal(0, PacofiWrapper.IsMeshRegistered(2, 42));
			PacofiWrapper.Release(2);
		}

		[Fact]
		public void FloorAndHeightFollowTheWorldToLayerConversion()
		{
			PathFinder finder = Level.Build(3);

			Assert.True(finder.IsPositionWalkable(0, new WayPoint(-5, -5)));
			// (-9.5, 9.5) lies just inside the corner of sector (-1, 0), and x -10.5 is half a
			// unit past the level's low-x edge.
			Assert.True(finder.IsPositionWalkable(0, new Vector3(-9.5f, 0, 9.5f)));
			Assert.False(finder.IsPositionWalkable(0, new WayPoint(5, 5))); // the empty sector
			Assert.False(finder.IsPositionWalkable(0, new Vector3(-10.5f, 0, 0))); // beside the level

			float height = 0;
			// (17.5, 5) is in sector (1, 0), whose tile is centred on x 15. Local x 2.5 is 7.5 of
			// the tile's 10 units from its low edge, so the height is 2 * 0.75 = 1.5.
			Assert.True(finder.CalcHeight(0, 17.5f, 5, ref height));
			Assert.Equal(1.5f, height, 4);
			// CalcHeight returns false where a sector has no mesh.
			Assert.False(finder.CalcHeight(0, 5, 5, ref height));
			finder.Exit();
		}

		[Fact]
		public void SetMeshTurnsTheTileAndRemoveMeshTakesItAway()
		{
			PathFinder finder = Level.Build(4);
			string half = Level.Tile("half", 0, 5, 0, 0); // covers the +x half of its sector

			// rotation, a point on the half that the tile then covers, and one on the other half of sector (0, 0)
			var cases = new[]
			{
				Tuple.Create(0.0f, new WayPoint(7.5f, 5), new WayPoint(2.5f, 5)),
				Tuple.Create((float)System.Math.PI / 2, new WayPoint(5, 2.5f), new WayPoint(5, 7.5f)),
				Tuple.Create((float)-System.Math.PI / 2, new WayPoint(5, 7.5f), new WayPoint(5, 2.5f)),
				Tuple.Create((float)System.Math.PI, new WayPoint(2.5f, 5), new WayPoint(7.5f, 5)),
			};
			// Sector (0, 0) has no mesh after Build. At rotation 0 the half tile covers world x
			// 5..10. At π/2 it lands on z 0..5, at -π/2 on z 5..10, and at π on x 0..5. Each
			// SetMesh replaces the previous tile: the off points of the last two cases lie on the
			// tile of an earlier rotation.
			foreach (var c in cases)
			{
				Assert.True(finder.SetMesh(0, 0, 0, c.Item1, half));
				Assert.True(finder.IsPositionWalkable(0, c.Item2), "on the tile at rotation " + c.Item1);
				Assert.False(finder.IsPositionWalkable(0, c.Item3), "off the tile at rotation " + c.Item1);
			}

			// (2.5, 5) was on the tile at rotation π, the last one set.
			finder.RemoveMesh(0, 0, 0);
			Assert.False(finder.IsPositionWalkable(0, new WayPoint(2.5f, 5)));
			finder.Exit();
		}

		[Fact]
		public void BadMeshFilesLeaveTheSectorWithoutFloor()
		{
			PathFinder finder = Level.Build(5);
			// Each file below fails in a different way for a sector that Build gave floor: a
			// version other than 1, an index 4 into four vertices (0..3), and a path that does not
			// exist.
			float[] square = { -5, 0, -5, 5, 0, -5, 5, 0, 5, -5, 0, 5 };

			finder.SetMesh(0, -1, -1, 0, Level.WriteMesh("version2", 2, square, new ushort[] { 0, 1, 2, 0, 2, 3 }));
			finder.SetMesh(0, 0, -1, 0, Level.WriteMesh("badindex", 1, square, new ushort[] { 0, 1, 2, 0, 2, 4 }));
			finder.SetMesh(0, 1, -1, 0, "/nonexistent/mesh");

			// A failed SetMesh does not keep the sector's previous flat tile. All three sectors
			// lose their floor, while the untouched sector (-1, 0) keeps it.
			Assert.False(finder.IsPositionWalkable(0, new WayPoint(-5, -5)));
			Assert.False(finder.IsPositionWalkable(0, new WayPoint(5, -5)));
			Assert.False(finder.IsPositionWalkable(0, new WayPoint(15, -5)));
			Assert.True(finder.IsPositionWalkable(0, new WayPoint(-5, 5)));
			finder.Exit();
		}

		[Fact]
		public void PathObjectBlocksUntilRemoved()
		{
			PathFinder finder = Level.Build(6);
			// After the centre come rotation and half extents in x and z, as the crate in the
			// example shows, so object 7 covers x -6..-4 and z -6..-4.
			finder.AddPathObject(0, 7, new WayPoint(-5, -5), 0, 1, 1, false);

			Assert.False(finder.IsPositionWalkable(0, new WayPoint(-5, -5), false));
			Assert.False(finder.IsLineWalkable(0, new Vector3(-8, 0, -5), new Vector3(-2, 0, -5), false));
			// IsAreaWalkable takes a centre, a rotation and half extents. Around (-3, -5) the area
			// spans x -4.5..-1.5 and overlaps the object from -4.5 to -4. Around (-5, -8) it spans
			// z -8.5..-7.5, clear of z -6..-4. Around (-1, 1) it crosses x 0 and z 0 into the gap.
			Assert.False(finder.IsAreaWalkable(0, new WayPoint(-3, -5), 0, 1.5f, 0.5f)); // reaches into the object
			Assert.True(finder.IsAreaWalkable(0, new WayPoint(-5, -8), 0, 1.5f, 0.5f));
			Assert.False(finder.IsAreaWalkable(0, new WayPoint(-1, 1), 0, 1.5f, 0.5f)); // reaches into the empty sector

			// Removing by the id given to AddPathObject frees the ground again.
			finder.RemovePathObject(0, 7);
			Assert.True(finder.IsPositionWalkable(0, new WayPoint(-5, -5), false));
			Assert.True(finder.IsLineWalkable(0, new WayPoint(-8, -5), new WayPoint(-2, -5), false));
			Assert.True(finder.IsAreaWalkable(0, new WayPoint(-3, -5), 0, 1.5f, 0.5f));
			finder.Exit();
		}

		[Fact]
		public void PathGoesAroundAWallAndIsNullWhenWalledOff()
		{
			PathFinder finder = Level.Build(7);
			finder.AddPathObject(0, 1, new WayPoint(5, -5), 0, 1, 4, false); // x 4..6, z -9..-1

			// Sector (0, 0) is empty, so the only way from x < 0 to x > 10 runs through sector (0,
			// -1). There the wall leaves open only z -10..-9 and z -1..0, so the path has to bend
			// and has more than two points.
			List<WayPoint> path = finder.GetPathSynchronous(0, Level.Start, Level.Target, false);
			Assert.NotNull(path);
			Assert.True(path.Count > 2);
			Assert.Equal(Level.Start.ToString(), path.First().ToString());
			Assert.Equal(Level.Target.ToString(), path.Last().ToString());
			// Every leg must be walkable as a straight line, with walking in objects disallowed.
			for (int i = 0; i + 1 < path.Count; i++)
				Assert.True(finder.IsLineWalkable(0, path[i], path[i + 1], false), "leg " + path[i] + " " + path[i + 1]);
			Assert.NotNull(finder.GetPathSynchronous(0, Level.Start.ToVector3(), Level.Target.ToVector3(), false));
			Assert.True(finder.DoesPathExist(0, Level.Start.ToVector3(), Level.Target.ToVector3(), false));

			finder.AddPathObject(0, 2, new WayPoint(5, 0), 0, 1, 11, false); // x 4..6 across the level
			// When no path exists, the result is null, not an empty list.
			Assert.Null(finder.GetPathSynchronous(0, Level.Start, Level.Target, false));
			Assert.False(finder.DoesPathExist(0, Level.Start.ToVector3(), Level.Target.ToVector3(), false));
			finder.Exit();
		}

		[Fact]
		public void PathEndsInAnObjectOnlyWhenAllowed()
		{
			PathFinder finder = Level.Build(8);
			// An object sits on the target, so no path may end there while walking in objects is
			// disallowed. Passing true as the last argument lets the path end inside the object.
			finder.AddPathObject(0, 1, Level.Target, 0, 1, 1, false);

			Assert.Null(finder.GetPathSynchronous(0, Level.Start, Level.Target, false));
			Assert.False(finder.DoesPathExist(0, Level.Start.ToVector3(), Level.Target.ToVector3(), false));
			List<WayPoint> path = finder.GetPathSynchronous(0, Level.Start, Level.Target, true);
			Assert.Equal(Level.Target.ToString(), path.Last().ToString());
			Assert.True(finder.DoesPathExist(0, Level.Start.ToVector3(), Level.Target.ToVector3(), true));
			finder.Exit();
		}

		[Fact]
		public void NextWalkablePositionFromTheGapIsNearby()
		{
			PathFinder finder = Level.Build(9);

			WayPoint next = WayPoint.Invalid;
			// (5, 5) is the middle of the empty sector, and the nearest floor is 5 units away at x
			// 0 or z 0, hence the bound of 6.
			Assert.True(finder.GetNextWalkablePosition(0, new WayPoint(5, 5), ref next));
			Assert.True(finder.IsPositionWalkable(0, next, false));
			Assert.True((next - new WayPoint(5, 5)).Length() < 6);

			Vector3 onFloor = new Vector3(-5, 0, 5);
			// (-4, 6) is already on floor in sector (-1, 0), so the ref comes back holding that
			// point instead of the (-5, 5) it was given.
			Assert.True(finder.GetNextWalkablePosition(0, new Vector3(-4, 0, 6), ref onFloor));
			Assert.Equal(-4.0f, onFloor.x, 4);
			Assert.Equal(6.0f, onFloor.z, 4);
			finder.Exit();
		}

		[Fact]
		public void DebugWindowPrintsTheMapAndThePath()
		{
			PathFinder finder = Level.Build(10);

			// ShowDbgWin prints a text map to stdout, and CaptureStdout collects it. Before any
			// path is shown, the map has no '*'.
			string map = Level.CaptureStdout(() => finder.ShowDbgWin(true, 0, 0, 0));
			Assert.Contains("#", map);
			Assert.Contains(".", map);
			Assert.DoesNotContain("*", map);

			string path = Level.CaptureStdout(() => finder.ShowInPacofi(0, Level.Start.ToVector3(), Level.Target.ToVector3()));
			Assert.True(path.Count(ch => ch == '*') > 10);
			// With Vector3.ZERO as the target, a single '*' is printed instead of a path.
			string position = Level.CaptureStdout(() => finder.ShowInPacofi(0, Level.Start.ToVector3(), Vector3.ZERO));
			Assert.Equal(1, position.Count(ch => ch == '*'));

			// ShowDbgWin with false prints "closed". The overload taking an int prints '*' on its
			// first call and "closed" on the next.
			Assert.Contains("closed", Level.CaptureStdout(() => finder.ShowDbgWin(false, 0, 0, 0)));
			Assert.Contains("*", Level.CaptureStdout(() => finder.ShowDbgWin(10, 0, 0, 0)));
			Assert.Contains("closed", Level.CaptureStdout(() => finder.ShowDbgWin(10, 0, 0, 0)));
			finder.Exit();
		}
	}
}
