/*
 * Checks PathMover's timetable on a path of two 10-unit legs. Server mode derives the arrival time
 * from a speed, client mode takes it as given, and pausing shifts the timetable. Times are in
 * milliseconds and speed is in units per second.
 */
using System.Collections.Generic;
using Xunit;

namespace Seltalia.PathCollisionFinder.Tests
{
	public class PathMoverTests
	{
		// Two legs of 10 units each: (0,0) -> (10,0) -> (10,10).
		private static List<WayPoint> Path()
		{
			return new List<WayPoint> { new WayPoint(0, 0), new WayPoint(10, 0), new WayPoint(10, 10) };
		}

		[Fact]
		public void ServerSideMovesAlongThePathAndArrives()
		{
			PathMover mover = new PathMover(Path());
			// Starting at 1000 ms at 10 units per second, the 20 units take 2000 ms, so arrival is
			// at 3000. At 1500 the unit is 5 units along, and at 4000 it stays at the end.
			mover.InitServer(10.0f, 1000);

			Assert.True(mover.IsValid());
			Assert.Equal(3000, mover.GetArrivalTime());
			Assert.Equal("(5, 0)", mover.EstimatePosition(1500).ToString());
			Assert.Equal("(10, 5)", mover.EstimatePosition(2500).ToString());
			Assert.Equal("(10, 10)", mover.EstimatePosition(4000).ToString());

			mover.Update(1500);
			Assert.False(mover.IsArrived());
			Assert.Equal("(5, 0)", mover.CalcPosition(WayPoint.Invalid).ToString());
			// A unit behind its estimate is moved on towards the next waypoint; one ahead of it gets no correction.
			Assert.Equal("(5, 0)", mover.CalcPosition(new WayPoint(3, 0)).ToString());
			Assert.False(mover.CalcPosition(new WayPoint(6, 0)).IsValid);

			mover.Update(2500);
			Assert.Equal("(10, 5)", mover.CalcPosition(WayPoint.Invalid).ToString());

			mover.Update(3500);
			Assert.True(mover.IsArrived());
			Assert.Equal("(10, 10)", mover.CalcPosition(WayPoint.Invalid).ToString());
		}

		[Fact]
		public void ClientSideArrivesAtTheGivenTime()
		{
			PathMover mover = new PathMover(Path());
			// Arriving at 5000 after starting at 1000 covers 20 units in 4000 ms, which is 5 units
			// per second. At 3000 the unit has gone 10 units, to the bend.
			mover.InitClient(5000, 1000);

			Assert.Equal(5000, mover.GetArrivalTime());
			Assert.Equal("(10, 0)", mover.EstimatePosition(3000).ToString());
		}

		[Fact]
		public void PauseShiftsTheTimetableByThePausedSpan()
		{
			PathMover mover = new PathMover(Path());
			mover.InitServer(10.0f, 1000);

			// Unpause before any Pause returns false.
			Assert.False(mover.Unpause(1200));

			mover.Update(1500);
			mover.Pause(1500);
			mover.Update(2500); // ignored while paused
			Assert.Equal("(5, 0)", mover.CalcPosition(WayPoint.Invalid).ToString());
			// The pause runs from 1500 to 2000, so its 500 ms move arrival from 3000 to 3500 and
			// the estimate at 2000 back to the point reached at 1500.
			Assert.True(mover.Unpause(2000));

			Assert.Equal(3500, mover.GetArrivalTime());
			Assert.Equal("(5, 0)", mover.EstimatePosition(2000).ToString());
		}

		[Fact]
		public void PathLengthAndTimeNeeded()
		{
			// The length is the sum of both legs: 10 + 10.
			Assert.Equal(20.0f, PathMover.CalculatePathLength(Path()));
			Assert.Equal(1500, PathMover.CalculateTimeNeeded(Path(), 10.0f, 5.0f));
		}
	}
}
