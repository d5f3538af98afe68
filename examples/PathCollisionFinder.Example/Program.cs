using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace Seltalia.PathCollisionFinder.Example
{
	/// <summary>
	/// Does a game's part: writes the level's meshes, builds the level, asks PathFinder about it
	/// and moves a unit along a path.
	/// </summary>
	internal static class Program
	{
		/// <summary>
		/// Writes a square tile of a 10-unit sector in the mesh format PathFinder reads; its height
		/// rises from y0 at x = -5 to y1 at x = 5.
		/// </summary>
		private static string WriteTile(string dir, string name, float y0, float y1)
		{
			string file = Path.Combine(dir, name);
			float[] vertices = { -5, y0, -5, 5, y1, -5, 5, y1, 5, -5, y0, 5 };
			ushort[] indices = { 0, 1, 2, 0, 2, 3 };
			using (BinaryWriter writer = new BinaryWriter(File.Create(file)))
			{
				writer.Write(Encoding.ASCII.GetBytes("PCFMESH"));
				writer.Write((short)1);
				writer.Write((short)(vertices.Length / 3));
				foreach (float f in vertices)
					writer.Write(f);
				writer.Write((short)indices.Length);
				foreach (ushort i in indices)
					writer.Write(i);
			}
			return file;
		}

		private static void Main()
		{
			string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pacofi-example")).FullName;
			string flat = WriteTile(dir, "flat.mesh", 0, 0);
			string slope = WriteTile(dir, "slope.mesh", 0, 2);

			PathFinder finder = new PathFinder(0);
			finder.Init(PathFinder.OperationMode.Full);

			// Three by two sectors of 10 units; sector (1, 1) stays empty.
			finder.AddLayer(Tuple.Create(0, 0), Tuple.Create(2, 1), 10.0f, 0);
			finder.SetMesh(0, 0, 0, 0.0f, flat);
			finder.SetMesh(0, 1, 0, (float)Math.PI / 2, flat);
			finder.SetMesh(0, 2, 0, (float)Math.PI, flat);
			finder.SetMesh(0, 0, 1, (float)-Math.PI / 2, flat);
			finder.SetMesh(0, 2, 1, 0.0f, slope);
			// A crate across sector (1, 0), x 14..16 and z 0..8.
			finder.AddPathObject(0, 1, new WayPoint(15, 4), 0.0f, 1.0f, 4.0f, false);

			Console.WriteLine("walkable on the floor at (5, 5): " + finder.IsPositionWalkable(0, new WayPoint(5, 5)));
			Console.WriteLine("walkable in the gap at (15, 15): " + finder.IsPositionWalkable(0, new WayPoint(15, 15)));
			Console.WriteLine("walkable in the crate at (15, 4): " + finder.IsPositionWalkable(0, new WayPoint(15, 4), false));
			float height = 0.0f;
			finder.CalcHeight(0, 27.5f, 15.0f, ref height);
			Console.WriteLine("height on the slope at (27.5, 15): " + height);
			WayPoint next = WayPoint.Invalid;
			finder.GetNextWalkablePosition(0, new WayPoint(15, 15), ref next);
			Console.WriteLine("next walkable position from the gap: " + next);

			WayPoint start = new WayPoint(5, 5);
			WayPoint target = new WayPoint(25, 5);
			List<WayPoint> path = finder.GetPathSynchronous(0, start, target, false);
			Console.WriteLine("path around the crate: " + string.Join(" ", path));

			uint id = finder.QueuePathRequest(0, start, target, false);
			List<WayPoint> queued = null;
			while (!finder.FetchPath(id, ref queued))
				Thread.Sleep(10);
			Console.WriteLine("the same through the queue: " + string.Join(" ", queued));

			finder.ShowDbgWin(true, 0, 15.0f, 10.0f);
			finder.ShowInPacofi(0, start.ToVector3(), target.ToVector3());
			finder.ShowDbgWin(false, 0, 0.0f, 0.0f);

			PathMover mover = new PathMover(path);
			mover.InitServer(5.0f, 0);
			for (long now = 0; !mover.IsArrived(); now += 1000)
			{
				mover.Update(now);
				Console.WriteLine("mover at " + now + " ms: " + mover.EstimatePosition(now));
			}

			finder.Exit();
		}
	}
}
