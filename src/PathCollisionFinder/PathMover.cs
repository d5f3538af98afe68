using System;
using System.Linq;
using System.Collections.Generic;

namespace Seltalia.PathCollisionFinder
{
	/// <summary>
	/// Class that holds a path of waypoints and approximates
	/// points in between the waypoints, including time estimations.
	/// </summary>
	public class PathMover
	{
		/// <summary>
		/// -1 marks "not paused", so a pause started at time -1 cannot be told apart.
		/// </summary>
		private const long UNPAUSED_VALUE = -1;

		//
		// Fields
		//

		private List<WayPoint> m_WayPoints = new List<WayPoint>();
		/// <summary>
		/// Absolute arrival times in ms, one per waypoint after Init. Index 0 is the start time.
		/// </summary>
		private List<long> m_Estimations = new List<long>();

		/// <summary>
		/// Index of the current waypoint
		/// </summary>
		private int m_CurWayPoint = -1;

		/// <summary>
		/// Fraction 0..1 along the segment from m_CurWayPoint to the next waypoint. -1 means no
		/// position has been computed.
		/// </summary>
		private float m_fT = -1.0f;

		private long pauseTime = UNPAUSED_VALUE;
		
		//
		// Methods
		//
		public PathMover(List<WayPoint> wayPoints)
		{
			m_WayPoints = new List<WayPoint>(wayPoints);
		}

		public void InitServer(float speed, long curTime)
		{
			Init(speed, curTime);
		}

		/// <summary>
		/// Chooses the speed that makes the last estimate equal arrivalTime. Example: 30 units over
		/// 6000 ms gives 5 units/s. With arrivalTime == curTime the speed is infinite and every
		/// estimate equals curTime.
		/// </summary>
		public void InitClient(long arrivalTime, long curTime)
		{
			float pathLength = 0;
			WayPoint previous = WayPoint.Invalid;

			foreach (WayPoint current in m_WayPoints)
			{
				if (previous.IsValid)
					pathLength += (previous - current).Length();
				previous = current;
			}

			float averageSpeed = pathLength / ((arrivalTime - curTime) / 1000.0f);
			Init(averageSpeed, curTime);
		}

		/// <summary>
		/// Call once per instance; estimates are appended, never cleared.
		/// </summary>
		private void Init(float speed, long curTime)
		{
			m_fT = -1.0f;

			// Arrival time estimations
			float sumLength = 0;
			WayPoint previous = WayPoint.Invalid;

			foreach (WayPoint current in m_WayPoints)
			{
				if (previous.IsValid)
				{
					float pathLength = (previous - current).Length();
					sumLength += pathLength;

					// Example: segments of 3 and 4 at speed 2 give curTime + 1500 and curTime +
					// 3500.
					m_Estimations.Add(curTime + (long)((sumLength / speed) * 1000));
				}
				else
				{
					m_Estimations.Add(curTime);
				}

				previous = current;
			}

			m_CurWayPoint = 0;
			m_fT = 0.0f;
		}

		public long GetArrivalTime()
		{
			if (m_Estimations.Count > 0)
				return m_Estimations[m_Estimations.Count - 1];
			else
				return 0;
		}

		public static float CalculatePathLength(List<WayPoint> path)
		{
			float length = 0;
			
			for (int i = 0; i < path.Count - 1; i++)
			{
				length += (path[i] - path[i + 1]).Length();
			}

			return length;
		}

		/// <summary>
		/// Get the time in milliseconds that is necessary
		/// to move along a given part of a path with the given speed (distance/second)
		/// </summary>
		/// <param name="path">path</param>
		/// <param name="unitsPerSecond">speed</param>
		/// <param name="distance">length of path already covered</param>
		public static long CalculateTimeNeeded(List<WayPoint> path, float unitsPerSecond, float distance)
		{
			float pathLength = CalculatePathLength(path);
			
			// Example: length 10, 4 already covered, speed 3 gives 2000 ms.
			return (long) Math.Round(((pathLength-distance) / unitsPerSecond) * 1000);
		}

		public bool IsValid()
		{
			return m_WayPoints != null && m_WayPoints.Count >= 2 && m_fT >= 0.0f;
		}

		public void Update(long curTime)
		{
			if (pauseTime != UNPAUSED_VALUE)
				return;

			// Reset first so that, once every waypoint is reached, IsValid is false and IsArrived
			// is true.
			m_fT = -1.0f;

			for (int cIndex = m_CurWayPoint + 1; cIndex < m_WayPoints.Count; cIndex++)
			{
				if (curTime < m_Estimations[cIndex])
				{
					// the waypoint is the first unreached one
					long diffTime = m_Estimations[cIndex] - curTime;

					// how much time is needed from cWp - 1 to cWp
					long segmentTime = m_Estimations[cIndex] - m_Estimations[cIndex - 1];

					// Example: estimates 1000 and 3000 with curTime 2500 give 1 - 500/2000 = 0.75.
					m_fT = 1.0f - (diffTime / (float) segmentTime);
					m_CurWayPoint = cIndex - 1;

					return;
				}
			}

			m_CurWayPoint = m_WayPoints.Count - 1;
		}

		/// <summary>
		/// Requires curTime at or after m_Estimations[0], because index 0 has no preceding point.
		/// </summary>
		public WayPoint EstimatePosition(long curTime)
		{
			if (IsArrived())
				return new WayPoint(m_WayPoints[m_WayPoints.Count - 1]);

			for (int i = 0; i < m_Estimations.Count; i++)
			{
				if (m_Estimations[i] > curTime)
				{
					// how much time is needed from i - 1 to i
					long segmentTime = m_Estimations[i] - m_Estimations[i - 1];
					// how much time has elapsed from i - 1 to i
					long elapsed = curTime - m_Estimations[i - 1];

					float t = elapsed / (float)segmentTime;
					WayPoint vec = m_WayPoints[i] - m_WayPoints[i - 1];

					return new WayPoint(m_WayPoints[i - 1] + (vec * t));
				}
			}

			return new WayPoint(m_WayPoints[m_WayPoints.Count - 1]);
		}

		public bool IsArrived()
		{
			return m_CurWayPoint >= m_WayPoints.Count - 1;
		}

		// Calc position from given time

		/// <summary>
		/// Calculate a position on the path using a passed position with direction vector
		/// If passed position is invalid the position on the path will be used.
		/// Otherwise we will use the nearest trajectory position to passed position.
		/// </summary>
		public WayPoint CalcPosition(WayPoint currentWp)
		{
			// is path completed?
			if (IsArrived())
			{
				return new WayPoint(m_WayPoints[m_Estimations.Count - 1]);
			}

			// is path invalid?
			if (!IsValid())
			{
				return WayPoint.Invalid;
			}

			// nearest point on trajectory
			if (currentWp.IsValid)
			{
				// Moves currentWp toward the next waypoint until its remaining distance equals the
				// path's remaining distance. Example: a 10-unit segment at fT 0.4 leaves 6, so a
				// point 8 away moves 2. It returns Invalid if the point is already that close.
				WayPoint vecToNextWaypoint = m_WayPoints[m_CurWayPoint + 1] - currentWp;

				//       vecCurWayPoint               vecNextWayPoint
				//              ACT <--------------------- TARGET
				//              <-------------------------------->
				//                     PATH from cur -> next
				WayPoint vecFromCurToNextWaypoint = (m_WayPoints[m_CurWayPoint + 1] - m_WayPoints[m_CurWayPoint]) * (1.0f - m_fT);

				float fToAdjust = vecToNextWaypoint.Length() - vecFromCurToNextWaypoint.Length();
				if (fToAdjust > 0.0f)
					return currentWp + (vecToNextWaypoint.GetNormalized() * fToAdjust);
				else
					return WayPoint.Invalid;
			}

			// use path
			return new WayPoint(m_WayPoints[m_CurWayPoint] + ((m_WayPoints[m_CurWayPoint + 1] - m_WayPoints[m_CurWayPoint]) * m_fT));
		}

		/// <summary>
		/// Calling again while paused restarts the pause from the new time.
		/// </summary>
		public void Pause(long currentTime)
		{
			pauseTime = currentTime;
		}

		public bool Unpause(long currentTime)
		{
			if (pauseTime == UNPAUSED_VALUE)
				return false;

			// Shifting every estimate by the paused span resumes progress where it stopped.
			// Example: a pause from 1000 to 1500 adds 500.
			long pausedTime = currentTime - pauseTime;
			for (int i = 0; i < m_Estimations.Count; i++)
				m_Estimations[i] += pausedTime;

			pauseTime = UNPAUSED_VALUE;
			return true;
		}
	}
}
