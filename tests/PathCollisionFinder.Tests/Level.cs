using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Seltalia.PathCollisionFinder.Tests
{
	/// <summary>
	/// Builds a small dungeon level the way a game does: mesh files on disk, then PathFinder.
	/// </summary>
	internal static class Level
	{
		/// <summary>
		/// Two points on the floor of the level that Build makes, on either side of sector (0, -1).
		/// </summary>
		public static readonly WayPoint Start = new WayPoint(-5, -5);
		public static readonly WayPoint Target = new WayPoint(15, -5);

		/// <summary>
		/// Every test writes its meshes into this one temp folder, so a file name reused by another
		/// test is overwritten, not added.
		/// </summary>
		private static readonly string s_Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pacofi-tests")).FullName;

		/// <summary>
		/// Writes a mesh file in the format that PathFinder reads.
		/// </summary>
		public static string WriteMesh(string name, short version, float[] vertices, ushort[] indices)
		{
			string file = Path.Combine(s_Dir, name);
			using (BinaryWriter writer = new BinaryWriter(File.Create(file)))
			{
				// Write(byte[]) puts the seven bytes down raw, with no length prefix. Both counts
				// that follow are shorts, so more than 32767 vertices or indices would wrap.
				writer.Write(Encoding.ASCII.GetBytes("PCFMESH"));
				writer.Write(version);
				writer.Write((short)(vertices.Length / 3));
				foreach (float f in vertices)
					writer.Write(f);
				writer.Write((short)indices.Length);
				foreach (ushort i in indices)
					writer.Write(i);
			}
			return file;
		}

		/// <summary>
		/// A tile of a 10-unit sector over x0..x1 and z -5..5, its height rising from y0 at x0 to y1 at x1.
		/// </summary>
		public static string Tile(string name, float x0, float x1, float y0, float y1)
		{
			// Corners go round (x0,-5), (x1,-5), (x1,5), (x0,5), and triangles 0-1-2 and 0-2-3
			// split the quad. Coordinates are local to a sector, so -5..5 spans one 10-unit
			// sector.
			return WriteMesh(name, 1, new float[] { x0, y0, -5, x1, y1, -5, x1, y1, 5, x0, y0, 5 }, new ushort[] { 0, 1, 2, 0, 2, 3 });
		}

		/// <summary>
		/// Sectors (-1, -1) to (1, 0) of 10 units, so world x runs from -10 to 20 and z from -10 to 10.
		/// Flat floor but in sector (0, 0), which is left empty, and (1, 0), which slopes from height 0 to 2 along x.
		/// </summary>
		public static PathFinder Build(int instanceId)
		{
			PathFinder finder = new PathFinder(instanceId);
			finder.Init(PathFinder.OperationMode.Full);
			finder.AddLayer(Tuple.Create(-1, -1), Tuple.Create(1, 0), 10.0f, 0);
			string flat = Tile("flat", -5, 5, 0, 0);
			// One file serves three sectors, so its path, and the key made from it, is the same
			// for all of them.
			finder.SetMesh(0, -1, -1, 0, flat);
			// Sector (0,-1) joins Start's sector (-1,-1) to Target's (1,-1). Sector (0,0) gets no
			// SetMesh at all.
			finder.SetMesh(0, 0, -1, 0, flat);
			finder.SetMesh(0, 1, -1, 0, flat);
			finder.SetMesh(0, -1, 0, 0, flat);
			finder.SetMesh(0, 1, 0, 0, Tile("slope", -5, 5, 0, 2));
			return finder;
		}

		[DllImport("libc")]
		private static extern int dup(int fd);

		[DllImport("libc")]
		private static extern int dup2(int fd, int fd2);

		[DllImport("libc")]
		private static extern int close(int fd);

		/// <summary>
		/// What the native library prints to stdout while the action runs.
		/// </summary>
		public static string CaptureStdout(System.Action action)
		{
			string file = Path.Combine(s_Dir, "stdout.txt");
			using (FileStream fs = new FileStream(file, FileMode.Create))
			{
				// Redirection works on file descriptor 1, so output from native code reaches the
				// file. The saved duplicate restores the real stdout afterwards.
				int saved = dup(1);
				dup2((int)fs.SafeFileHandle.DangerousGetHandle(), 1);
				try
				{
					action();
				}
				finally
				{
					// This runs even if the action throws; otherwise later output would keep going
					// to the file.
					dup2(saved, 1);
					close(saved);
				}
			}
			// Read only after the stream is disposed and fd 1 points back at the real stdout.
			return File.ReadAllText(file);
		}
	}
}
