using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Xunit;

namespace Seltalia.PathCollisionFinder.Tests
{
	public class PathFinderThreadTests
	{
		private static readonly WayPoint s_Start = new WayPoint(-5, -5);
		private static readonly WayPoint s_Target = new WayPoint(15, -5);

		[Fact]
		public void WorkerComputesQueuedRequests()
		{
			PathFinder finder = Level.Build(20);
			string expected = string.Join(" ", finder.GetPathSynchronous(0, s_Start, s_Target, false));

			List<uint> ids = new List<uint>();
			for (int i = 0; i < 10; i++)
				ids.Add(finder.QueuePathRequest(0, s_Start, s_Target, false));
			uint deleted = finder.QueuePathRequest(0, s_Start, s_Target, false);
			finder.DeleteTask(deleted); // still queued behind the others

			Stopwatch clock = Stopwatch.StartNew();
			foreach (uint id in ids)
			{
				List<WayPoint> path = null;
				while (!finder.FetchPath(id, ref path) && clock.ElapsedMilliseconds < 10000)
					Thread.Sleep(5);
				Assert.NotNull(path);
				Assert.Equal(expected, string.Join(" ", path));
			}

			Thread.Sleep(50);
			List<WayPoint> none = null;
			Assert.False(finder.FetchPath(deleted, ref none));
			finder.Exit();
		}

		[Fact]
		public void SharedReadOnlyThreadQueriesButChangesNothing()
		{
			ManualResetEventSlim readerReady = new ManualResetEventSlim();
			ManualResetEventSlim levelBuilt = new ManualResetEventSlim();
			PathFinder shared = null;
			bool walkable = false;
			List<WayPoint> path = null;
			Exception error = null;

			Thread reader = new Thread(() =>
			{
				try
				{
					shared.Init(PathFinder.OperationMode.SharedReadOnly);
					readerReady.Set();
					levelBuilt.Wait();
					walkable = shared.IsPositionWalkable(0, s_Start);
					path = shared.GetPathSynchronous(0, s_Start, s_Target, false);
					shared.AddPathObject(0, 1, s_Start, 0, 1, 1, false);
					shared.Exit();
				}
				catch (Exception e)
				{
					error = e;
				}
			});
			PathFinder finder = Level.Build(21, f =>
			{
				shared = f;
				reader.Start();
				readerReady.Wait();
			});
			levelBuilt.Set();
			reader.Join();

			Assert.Null(error);
			Assert.True(walkable);
			Assert.NotNull(path);
			Assert.True(finder.IsPositionWalkable(0, s_Start, false));
			Assert.NotNull(finder.GetPathSynchronous(0, s_Start, s_Target, false));
			finder.Exit();
		}

		[Fact]
		public void WalkInObjectBlocksOnlyThoseWhoMayNotWalkInObjects()
		{
			PathFinder finder = Level.Build(22);
			finder.AddPathObject(0, 1, s_Start, 0, 1, 1, true);

			Assert.False(finder.IsPositionWalkable(0, s_Start, false));
			Assert.True(finder.IsPositionWalkable(0, s_Start, true));
			finder.Exit();
		}
	}
}
