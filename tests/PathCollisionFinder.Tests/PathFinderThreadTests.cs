/*
 * Checks PathFinder with more than one thread involved: a worker that serves queued requests, a
 * second thread joined in SharedReadOnly mode, debug path searches running beside ordinary ones,
 * and objects that units may walk into. Results from the queue and from concurrent searches are
 * compared with a synchronous path computed first on the same level.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Xunit;

namespace Seltalia.PathCollisionFinder.Tests
{
	public class PathFinderThreadTests
	{
		[Fact]
		public void WorkerComputesQueuedRequests()
		{
			PathFinder finder = Level.Build(20);
			string expected = string.Join(" ", finder.GetPathSynchronous(0, Level.Start, Level.Target, false));

			List<uint> ids = new List<uint>();
			for (int i = 0; i < 10; i++)
				ids.Add(finder.QueuePathRequest(0, Level.Start, Level.Target, false));
			uint deleted = finder.QueuePathRequest(0, Level.Start, Level.Target, false);
			finder.DeleteTask(deleted); // still queued behind the others

			// One clock serves all ten ids, so the whole batch has ten seconds. A fetch that times
			// out leaves path null and fails the NotNull assert.
			Stopwatch clock = Stopwatch.StartNew();
			foreach (uint id in ids)
			{
				List<WayPoint> path = null;
				while (!finder.FetchPath(id, ref path) && clock.ElapsedMilliseconds < 10000)
					Thread.Sleep(5);
				Assert.NotNull(path);
				Assert.Equal(expected, string.Join(" ", path));
			}

			// The pause gives the worker time to reach the deleted request, and FetchPath must
			// still report nothing for it.
			Thread.Sleep(50);
			List<WayPoint> none = null;
			Assert.False(finder.FetchPath(deleted, ref none));
			finder.Exit();
		}

		[Fact]
		public void SharedReadOnlyThreadQueriesButChangesNothing()
		{
			PathFinder finder = Level.Build(21);
			bool walkable = false;
			List<WayPoint> path = null;
			Exception error = null;

			// A second thread joins the built level, as a game's other threads do.
			Thread reader = new Thread(() =>
			{
				// Errors are stored and asserted after Join, so they are reported on the test
				// thread.
				try
				{
					finder.Init(PathFinder.OperationMode.SharedReadOnly);
					walkable = finder.IsPositionWalkable(0, Level.Start);
					path = finder.GetPathSynchronous(0, Level.Start, Level.Target, false);
					finder.AddPathObject(0, 1, Level.Start, 0, 1, 1, false);
					finder.Exit();
				}
				catch (Exception e)
				{
					error = e;
				}
			});
			reader.Start();
			reader.Join();

			Assert.Null(error);
			Assert.True(walkable);
			Assert.NotNull(path);
			// The reader's AddPathObject and Exit changed nothing: the start stays free and a path
			// is still found.
			Assert.True(finder.IsPositionWalkable(0, Level.Start, false));
			Assert.NotNull(finder.GetPathSynchronous(0, Level.Start, Level.Target, false));

			// The first thread still changes the level.
			finder.AddPathObject(0, 2, Level.Start, 0, 1, 1, false);
			Assert.False(finder.IsPositionWalkable(0, Level.Start, false));
			finder.Exit();
		}

		[Fact]
		public void DebugPathWaitsForOtherPathSearches()
		{
			PathFinder finder = Level.Build(23);
			string expected = string.Join(" ", finder.GetPathSynchronous(0, Level.Start, Level.Target, false));

			Thread debugView = new Thread(() =>
			{
				// Searches in the reverse direction run here while the main thread repeats its own
				// search. Every one of its 3000 results must match the path computed before this
				// thread started.
				for (int i = 0; i < 3000; i++)
					finder.ShowInPacofi(0, Level.Target.ToVector3(), Level.Start.ToVector3());
			});
			debugView.Start();
			for (int i = 0; i < 3000; i++)
				Assert.Equal(expected, string.Join(" ", finder.GetPathSynchronous(0, Level.Start, Level.Target, false)));
			debugView.Join();
			finder.Exit();
		}

		[Fact]
		public void WalkInObjectBlocksOnlyThoseWhoMayNotWalkInObjects()
		{
			PathFinder finder = Level.Build(22);
			// Passing true as the last argument marks the object as one that may be walked into.
			// The query's last argument says whether the unit may do so.
			finder.AddPathObject(0, 1, Level.Start, 0, 1, 1, true);

			Assert.False(finder.IsPositionWalkable(0, Level.Start, false));
			Assert.True(finder.IsPositionWalkable(0, Level.Start, true));
			finder.Exit();
		}
	}
}
