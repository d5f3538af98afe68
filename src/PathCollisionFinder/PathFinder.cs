/*
 * Wraps one native path-finding and collision instance and translates between world coordinates
 * and per-layer coordinates whose origin is the layer's lowest section. Callers register layers
 * with AddLayer, then place meshes and path objects and query walkability. Paths are found either
 * synchronously or through QueuePathRequest, whose requests a background worker takes from a
 * queue; FetchPath later collects each result by id. A reader-writer lock lets queries run side by
 * side while it excludes changes to the native data, and a mutex also makes every path search run
 * alone. Init must run before the other calls: in Full mode it sets up the native instance and
 * starts the worker, and Exit undoes this.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;

namespace Seltalia.PathCollisionFinder
{
	public class PathFinder
	{
		/// <summary>
		/// Base of every queued request; the worker dispatches on Task and matches requests and
		/// results by Id.
		/// </summary>
		public class Action
		{
			protected UInt32 m_Id = 0;
			protected EnTask m_Task = EnTask.NONE;

			public EnTask Task { get { return m_Task; } }
			public UInt32 Id { get { return m_Id; } }
		}

		/// <summary>
		/// Path request whose Start and End are already in layer coordinates when QueuePathRequest
		/// builds it, so DoAction hands them to the native search unchanged.
		/// </summary>
		public class ActionPathCalc : Action
		{
			private WayPoint m_Start;
			private WayPoint m_End;
			private int m_Layer;

			public WayPoint Start { get { return m_Start; } }
			public WayPoint End { get { return m_End; } }
			public int Layer { get { return m_Layer; } }

			public bool MayEndInObject { get; private set; }

			public ActionPathCalc()
			{
				m_Task = EnTask.CALCPATH;
			}

			public ActionPathCalc(uint id, int layer, WayPoint vcStart, WayPoint vcEnd, bool mayEndInObject)
			{
				m_Start = vcStart;
				m_End = vcEnd;
				m_Layer = layer;
				m_Task = EnTask.CALCPATH;
				m_Id = id;
				MayEndInObject = mayEndInObject;
			}
		}

		/// <summary>
		/// Bounds of one layer in section IDs plus the world offset of its lowest section;
		/// ToLayerPosition subtracts that offset and FromLayerPosition adds it back. A default
		/// instance has Initialized false and all zeros, which AddLayer uses to fill gaps.
		/// </summary>
		public struct LayerInfo
		{
			private bool initialized;
			private int layer;
			private int minX;
			private int minY;
			private int maxX;
			private int maxY;
			private float sectorSize;
			private float sectionMinX;
			private float sectionMinY;

			public bool Initialized { get { return initialized; } }
			public int Layer { get { return layer; } }
			public int MinX { get { return minX; } }
			public int MinY { get { return minY; } }
			public int MaxX { get { return maxX; } }
			public int MaxY { get { return maxY; } }
			// Amount of in-game units covered by one section (width and length respectively).
			public float SectionSize { get { return sectorSize; } }
			// Converting the integer section IDs into in-game units.
			public float SectionMinX { get { return sectionMinX; } }
			public float SectionMinY { get { return sectionMinY; } }

			/// <param name="layer">The level of the dungeon</param>
			/// <param name="minX">Minimum x (horizontal) section ID for this layer</param>
			/// <param name="minY">Minimum y (vertical) section ID for this layer</param>
			/// <param name="maxX">Maximum x (horizontal) section ID for this layer</param>
			/// <param name="maxY">Maximum y (vertical) section ID for this layer</param>
			/// <param name="sectorSize"> Amount of in-game units covered by one section (width and length of the section, respectively). </param>
			public LayerInfo(int layer, int minX, int minY, int maxX, int maxY, float sectorSize)
			{
				initialized = true;
				this.layer = layer;
				this.minX = minX;
				this.minY = minY;
				this.maxX = maxX;
				this.maxY = maxY;
				this.sectorSize = sectorSize;
				// Example: minX -2 with sectorSize 100 gives SectionMinX -200, so world x 50
				// becomes layer x 250.
				sectionMinX = minX * sectorSize;
				sectionMinY = minY * sectorSize;
			}
		}

		public class Result
		{
			protected EnTask m_Task = EnTask.NONE;

			public EnTask Task { get { return m_Task; } }
		}

		/// <summary>
		/// Holds the waypoints produced by DoAction, already converted back to world coordinates.
		/// </summary>
		public class ResultPathCalc : Result
		{
			private List<WayPoint> m_PathList;

			public List<WayPoint> Path { get { return m_PathList; } }

			public ResultPathCalc()
			{
				m_Task = EnTask.CALCPATH;
			}

			public void SetPath(List<WayPoint> list)
			{
				m_PathList = list;
			}
		}

		public enum EnTask
		{
			NONE = 0,
			CALCPATH = 1,
		}

		public enum OperationMode
		{
			Full,
			SharedReadOnly
		}

		/// <summary>
		/// ThreadStatic gives each thread its own copy: Init sets the mode only for the calling
		/// thread, and any other thread reads the default, Full, because it is the first enum
		/// member.
		/// </summary>
		[ThreadStatic] // Do NOT modify this field directly. Use Init().
		private static OperationMode m_Mode;

		/// <summary>
		/// Held around every native path search so that searches run one at a time, even though
		/// each search also takes only a read lock on m_LockNative.
		/// </summary>
		private System.Threading.Mutex m_LockPathCreation = new System.Threading.Mutex(false);
		/// <summary>
		/// Read lock for native queries and searches, write lock for changes to layers, meshes and
		/// path objects. NoRecursion means a thread holding it must not enter it again, so no
		/// method calls another locking method while inside.
		/// </summary>
		private System.Threading.ReaderWriterLockSlim m_LockNative = new System.Threading.ReaderWriterLockSlim(System.Threading.LockRecursionPolicy.NoRecursion);

		/// <summary>
		/// Indexed by layer ID; AddLayer pads it with default entries so that any index up to the
		/// largest added layer is valid.
		/// </summary>
		private List<LayerInfo> m_Layers;


		Thread m_WorkerThread;
		/// <summary>
		/// Finished results keyed by request id, written by the worker and read by FetchPath, with
		/// the dictionary itself as the lock.
		/// </summary>
		Dictionary<UInt32, Result> m_Results;

		/// <summary>
		/// Last issued request id, incremented under the queue lock, so the first request gets 1.
		/// </summary>
		UInt32 m_IdCounter;

		private bool m_DbgbShow;

		#region Worker Thread
		/// <summary>
		/// Pending requests in arrival order; the list object itself is the lock for the callers
		/// that queue and for the worker.
		/// </summary>
		private LinkedList<Action> m_ActionQueue;
		/// <summary>
		/// Signalled once per queued request; several Set calls before a wait count as one signal,
		/// so the worker re-signals itself while requests remain.
		/// </summary>
		private AutoResetEvent m_autoEvent;
		#endregion



		private int m_Instance;
		private int m_Log;

		public PathFinder(int instanceId)
		{
			m_IdCounter = 0;
			m_Instance = instanceId;
		}

		/// <summary>
		/// If Setup returns 0, the method returns without creating layers, queue, results or
		/// worker. SharedReadOnly skips all of this and only records the mode.
		/// </summary>
		public void Init(OperationMode mode)
		{
			m_Mode = mode;
			m_Log = 0;

			if (mode == OperationMode.Full)
			{
				if (PacofiWrapper.Setup(m_Instance, m_Log) == 0)
					return; // If the DLL reports an error, do not proceed with the actual initialization
			}

			if (mode == OperationMode.Full)
			{
				m_Layers = new List<LayerInfo>();
				m_ActionQueue = new LinkedList<Action>();
				m_Results = new Dictionary<uint, Result>();

				m_autoEvent = new AutoResetEvent(false);
				m_WorkerThread = new Thread(Work) { IsBackground = true };
				m_WorkerThread.Start();
			}
		}

		/// <summary>
		/// Returns early unless the calling thread's mode is Full. The worker is aborted before the
		/// collections it uses are cleared, and the native instance is released last.
		/// </summary>
		public void Exit()
		{
			if (m_Mode != OperationMode.Full)
				return;

			if (m_WorkerThread != null)
			{
				m_WorkerThread.Abort();
				m_WorkerThread = null;
			}

			m_Layers = null;
			m_ActionQueue = null;
			m_Results = null;
			m_IdCounter = 0;

			if (m_autoEvent != null)
				m_autoEvent = null;


			m_DbgbShow = false;

			PacofiWrapper.Release(m_Instance);
		}

		/// <summary>
		/// Because of the Conditional DEBUG attribute, calls to this method are left out unless
		/// DEBUG is defined where the call is made.
		/// </summary>
		[Conditional("DEBUG")]
		public void Log(String logMessage)
		{
			// NOOP
		}

		/// <summary>
		/// Worker loop: it waits for a signal, takes at most one request from the head of the queue
		/// under its lock, and runs that request outside the lock so new requests can be queued
		/// during the search. An abort ends the loop through the catch below.
		/// </summary>
		private void Work()
		{
			try
			{
				for (; ; )
				{
					m_autoEvent.WaitOne();

					Action ac = null;

					lock (m_ActionQueue)
					{
						if (m_ActionQueue.Count > 0)
						{
							ac = m_ActionQueue.First.Value;
							m_ActionQueue.RemoveFirst();
						}
						// Without this re-signal, a second request already in the queue would wait
						// until the next QueuePathRequest.
						if (m_ActionQueue.Count > 0) // wake up again if there are at least 2 tasks
							m_autoEvent.Set();
					}

					if (ac != null)
					{
						DoAction(ac);
					}
				}
			}
			catch (ThreadAbortException)
			{
				// NOOP, just exit
			}
		}

		/// <summary>
		/// Only CALCPATH is handled; any other task is ignored and no result is stored for it.
		/// </summary>
		void DoAction(Action ac)
		{
			if (ac.Task == EnTask.CALCPATH)
			{
				ActionPathCalc acpath = (ActionPathCalc)ac;
				List<WayPoint> path = new List<WayPoint>();

				// Mutex first, then read lock, released in reverse order; every path search takes
				// them in this same order.
				m_LockPathCreation.WaitOne();
				m_LockNative.EnterReadLock();

				try
				{
					PacofiWrapper.SearchPath(m_Instance, acpath.Layer, acpath.Start, acpath.End, true, acpath.MayEndInObject, ref path);
					CheckLog();
				}
				finally
				{
					m_LockNative.ExitReadLock();
					m_LockPathCreation.ReleaseMutex();
				}

				// The native search returns layer coordinates; they are shifted back to world
				// coordinates after the locks are released.
				FromLayerPosition(acpath.Layer, path);

				ResultPathCalc rc = new ResultPathCalc();
				rc.SetPath(path);

				PushResult(ac.Id, rc);
			}
		}

		private void PushResult(uint id, Result result)
		{

			lock (m_Results)
			{
				// Remove comes before Add because Dictionary.Add throws on a key that already
				// exists.
				m_Results.Remove(id); // remove other result with this id if one exists
				m_Results.Add(id, result);
			}

		}

		/// <summary>
		/// Turns world section IDs into IDs relative to the layer's minimum; with MinX 3, section 5
		/// becomes 2.
		/// </summary>
		private void ToLayerSection(int layerId, ref int sectionX, ref int sectionY)
		{
			LayerInfo layer = m_Layers[layerId];
			sectionX -= layer.MinX;
			sectionY -= layer.MinY;
		}

		private void ToLayerPosition(int layerId, ref WayPoint waypoint)
		{
			LayerInfo layer = m_Layers[layerId];
			waypoint.X -= layer.SectionMinX;
			waypoint.Y -= layer.SectionMinY;
		}

		private void ToLayerPosition(int layerId, ref float positionX, ref float positionY)
		{
			LayerInfo layer = m_Layers[layerId];
			positionX -= layer.SectionMinX;
			positionY -= layer.SectionMinY;
		}

		private void FromLayerSections(int layerId, ref int sectionX, ref int sectionY)
		{
			LayerInfo layer = m_Layers[layerId];
			sectionX += layer.MinX;
			sectionY += layer.MinY;
		}

		private void FromLayerPosition(int layerId, ref WayPoint waypoint)
		{
			float x = waypoint.X, y = waypoint.Y;
			FromLayerPosition(layerId, ref x, ref y);
			waypoint.X = x;
			waypoint.Y = y;
		}

		private void FromLayerPosition(int layerId, ref float positionX, ref float positionY)
		{
			LayerInfo layer = m_Layers[layerId];
			// MinX * SectionSize equals SectionMinX, so this exactly undoes ToLayerPosition: with
			// an offset of -200, layer x 250 returns to world x 50.
			positionX += layer.MinX * layer.SectionSize;
			positionY += layer.MinY * layer.SectionSize;
		}

		/// <summary>
		/// Writes each converted point back at its index, so the caller's list is changed in place.
		/// </summary>
		private void FromLayerPosition(int layerId, List<WayPoint> waypoints)
		{
			for (int i = 0; i < waypoints.Count; i++)
			{
				WayPoint point = waypoints[i];
				FromLayerPosition(layerId, ref point);
				waypoints[i] = point;
			}
		}

		/// <summary>
		/// Queries the native log only when m_Log is positive, and passes a non-empty string to
		/// Log.
		/// </summary>
		private void CheckLog()
		{
			if (m_Log > 0)
			{
				string log = PacofiWrapper.GetLogString(m_Instance);
				if (log.Length > 0)
				{
					Log(log);
				}
			}
		}

		/// <summary>
		/// Write-locks the native data while the native layer is created and its LayerInfo stored,
		/// so no query runs between the two steps.
		/// </summary>
		public void AddLayer(Tuple<int, int> minimum, Tuple<int, int> maximum, float sectionSize, uint layerIndex)
		{
			if (m_Mode != OperationMode.Full)
				return;

			m_LockNative.EnterWriteLock();

			try
			{
				// Pads with default LayerInfo until layerIndex exists: with one layer present and
				// layerIndex 3, three entries are added, and 1 and 2 stay uninitialized unless
				// added later.
				while (m_Layers.Count < layerIndex + 1)
					m_Layers.Add(new LayerInfo());

				int xLevelSectionCnt = maximum.Item1 - minimum.Item1 + 1;
				int yLevelSectionCnt = maximum.Item2 - minimum.Item2 + 1;
				// The native layer is square and sized by the larger section count: min (0,0) to
				// max (9,3) gives 10 by 4 sections, so 10.
				int nAreasize = System.Math.Max(xLevelSectionCnt, yLevelSectionCnt);

				PacofiWrapper.AddLayer(m_Instance, (int)layerIndex, nAreasize, sectionSize);

				m_Layers[(int)layerIndex] = new LayerInfo((int)layerIndex, minimum.Item1, minimum.Item2, maximum.Item1, maximum.Item2, sectionSize);
			}
			finally
			{
				m_LockNative.ExitWriteLock();
			}
		}

		public bool SetMesh(int iLayer, int iSx, int iSy, float fRotation, String fileName)
		{
			if (m_Mode != OperationMode.Full)
				return false;

			// The mesh key is the hash of the file name, so names with equal hashes map to the
			// same key.
			uint nameKey = (uint)fileName.GetHashCode();

			// Section IDs become layer-relative before they reach the native call.
			ToLayerSection(iLayer, ref iSx, ref iSy);

			m_LockNative.EnterWriteLock();

			try
			{
				// The file is read and registered only when the native side reports the key as
				// unregistered, so a key that is already registered is not read from disk again.
				int iRet = PacofiWrapper.IsMeshRegistered(m_Instance, nameKey);
				if (iRet == 0)
				{
					float[] pFloats = null;
					UInt16[] pShorts = null;
					int iVertCnt = 0;
					int iShortCnt = 0;

					if (ReadMeshFromDisk(fileName, out pFloats, out pShorts, out iVertCnt, out iShortCnt))
					{
						PacofiWrapper.RegisterMesh(m_Instance, nameKey, pFloats, pShorts, iVertCnt, iShortCnt);
					}
				}

				// The sign only chooses between 90 and 270 for quarter turns. Magnitudes within
				// 0.1 of 0, PI/2 or PI select 0, 90 or 180, and anything else keeps 270. Examples:
				// -1.57 gives 270, 1.57 gives 90, -3.14 gives 180, 2.0 gives 270.
				bool useInverseRotation = fRotation < 0;
				fRotation = System.Math.Abs(fRotation);

				int iRot = 270;
				// Default rotation (0).

				if (fRotation < 0.1 && fRotation > -0.1)
				{
					iRot = 0;
				}
				// Rotation by 90 degrees.
				else if (fRotation < System.Math.PI / 2 + 0.1 && fRotation > System.Math.PI / 2 - 0.1)
				{
					if (useInverseRotation)
						iRot = 270;
					else
						iRot = 90;
				}
				// Rotation by 180 degrees.
				else if (fRotation < System.Math.PI + 0.1 && fRotation > System.Math.PI - 0.1)
				{
					iRot = 180;
				}

				PacofiWrapper.SetMesh(m_Instance, iLayer, iSx, iSy, nameKey, iRot);
				CheckLog();
			}
			finally
			{
				m_LockNative.ExitWriteLock();
			}
			return true;
		}

		/// <summary>
		/// Reads a 7-byte ID, a 16-bit version that must be 1, a 16-bit vertex count, three floats
		/// per vertex, a 16-bit index count that must be a multiple of three, then 16-bit indices
		/// that must each be below the vertex count. A failed check or an exception returns false.
		/// </summary>
		private bool ReadMeshFromDisk(String fileName, out float[] vertices, out UInt16[] indices, out int iVertCnt, out int iIdxCnt)
		{
			vertices = null;
			indices = null;
			iVertCnt = 0;
			iIdxCnt = 0;

			try
			{
				System.IO.FileInfo fileInfo = new System.IO.FileInfo(fileName);
				// The buffer spans the whole file and each field is read at the next offset, so
				// offsets into data match offsets in the file.
				byte[] data = new byte[fileInfo.Length];

				using (System.IO.FileStream fs = new System.IO.FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
				{
					int iOffset = 0;

					fs.Read(data, iOffset, 7);
					String sFileID = System.BitConverter.ToString(data, iOffset, 7);
					iOffset += 7;

					fs.Read(data, iOffset, 2);
					short sVersion = System.BitConverter.ToInt16(data, iOffset);
					iOffset += 2;

					if (sVersion != 1)
						return false;

					fs.Read(data, iOffset, 2);
					iVertCnt = System.BitConverter.ToInt16(data, iOffset);
					iOffset += 2;

					if (iVertCnt < 0 || iVertCnt > UInt16.MaxValue)
						return false;

					// A vertex count of 0 returns true with both arrays null and both counts 0.
					if (iVertCnt > 0)
					{
						vertices = new float[iVertCnt * 3];

						// Example: 4 vertices need 12 floats, which is 48 bytes starting at offset
						// 11.
						fs.Read(data, iOffset, iVertCnt * 3 * 4);

						for (int i = 0; i < iVertCnt * 3; ++i)
						{
							vertices[i] = System.BitConverter.ToSingle(data, iOffset);
							iOffset += 4;
						}

						fs.Read(data, iOffset, 2);
						iIdxCnt = System.BitConverter.ToInt16(data, iOffset);
						iOffset += 2;

						if (iIdxCnt < 0 || iIdxCnt > UInt16.MaxValue || (iIdxCnt % 3) != 0)
							return false;

						indices = new UInt16[iIdxCnt];
						fs.Read(data, iOffset, iIdxCnt * 2);

						for (int i = 0; i < iIdxCnt; ++i)
						{
							indices[i] = (ushort)System.BitConverter.ToInt16(data, iOffset);
							iOffset += 2;

							// Stops at the first index outside the vertex range, and the method
							// then returns false.
							if (indices[i] >= iVertCnt)
								return false;
						}
					}
				}
				return true;
			}
			catch (Exception err)
			{
				Console.WriteLine(err.Message);
				return false;
			}
		}

		public void RemoveMesh(int iLayer, int iSx, int iSy)
		{
			if (m_Mode != OperationMode.Full)
				return;

			ToLayerSection(iLayer, ref iSx, ref iSy);

			m_LockNative.EnterWriteLock();

			try
			{
				PacofiWrapper.RemoveMesh(m_Instance, iLayer, iSx, iSy);
			}
			finally
			{
				m_LockNative.ExitWriteLock();
			}
		}

		/// <summary>
		/// Queries do not check the mode; the position is shifted into layer coordinates before the
		/// read lock is taken.
		/// </summary>
		public bool IsAreaWalkable(int iLayer, WayPoint vec, float fRot, float halfW, float halfD)
		{
			ToLayerPosition(iLayer, ref vec);

			m_LockNative.EnterReadLock();

			try
			{
				return PacofiWrapper.IsAreaWalkable(m_Instance, iLayer, vec.X, vec.Y, fRot, halfW, halfD) != 0;
			}
			finally
			{
				m_LockNative.ExitReadLock();
			}
		}



		public bool IsLineWalkable(int iLayer, Mogre.Vector3 vecA, Mogre.Vector3 vecB, bool mayWalkInObjects)
		{
			return IsLineWalkable(iLayer, new WayPoint(vecA), new WayPoint(vecB), mayWalkInObjects);
		}

		public bool IsLineWalkable(int iLayer, WayPoint vecA, WayPoint vecB, bool mayWalkInObjects)
		{
			ToLayerPosition(iLayer, ref vecA);
			ToLayerPosition(iLayer, ref vecB);

			m_LockNative.EnterReadLock();

			try
			{
				return PacofiWrapper.IsLineWalkable(m_Instance, iLayer, vecA.X, vecA.Y, vecB.X, vecB.Y, mayWalkInObjects) != 0;
			}
			finally
			{
				m_LockNative.ExitReadLock();
			}
		}

		public bool IsPositionWalkable(int iLayer, Mogre.Vector3 vec)
		{
			// Assume that only NPCs that [can see-]walk in objects need to check for walkability
			return IsPositionWalkable(iLayer, new WayPoint(vec), true);
		}

		public bool IsPositionWalkable(int iLayer, Mogre.Vector3 vec, bool mayWalkInObjects)
		{
			return IsPositionWalkable(iLayer, new WayPoint(vec), mayWalkInObjects);
		}


		/// <summary>
		/// mayWalkInObjects defaults to true, as in the Mogre overload.
		/// </summary>
		public bool IsPositionWalkable(int iLayer, WayPoint vec)
		{
			return IsPositionWalkable(iLayer, vec, true);
		}


		public bool IsPositionWalkable(int iLayer, WayPoint vec, bool mayWalkInObjects)
		{
			ToLayerPosition(iLayer, ref vec);

			m_LockNative.EnterReadLock();

			try
			{
				return PacofiWrapper.IsPositionWalkable(m_Instance, iLayer, vec.X, vec.Y, mayWalkInObjects) != 0;
			}
			finally
			{
				m_LockNative.ExitReadLock();
			}
		}

		public bool DoesPathExist(uint dungeonLevel, Mogre.Vector3 approximateStart, Mogre.Vector3 end, bool mayEndInObject)
		{
			return DoesPathExist((int)dungeonLevel, new WayPoint(approximateStart), new WayPoint(end), mayEndInObject);
		}

		/// <summary>
		/// Uses the same lock order as DoAction; mayEndInObject reaches the native call as 1 or 0.
		/// </summary>
		private bool DoesPathExist(int iLayer, WayPoint vecA, WayPoint vecB, bool mayEndInObject)
		{
			ToLayerPosition(iLayer, ref vecA);
			ToLayerPosition(iLayer, ref vecB);

			m_LockPathCreation.WaitOne();
			m_LockNative.EnterReadLock();

			try
			{
				return PacofiWrapper.DoesPathExist(m_Instance, iLayer, vecA.X, vecA.Y, vecB.X, vecB.Y, mayEndInObject ? 1 : 0) != 0;
			}
			finally
			{
				m_LockNative.ExitReadLock();
				m_LockPathCreation.ReleaseMutex();
			}
		}

		/// <summary>
		/// Only x and z are copied back, so vecN.y keeps its incoming value; the WayPoint's Y holds
		/// the Vector3's z.
		/// </summary>
		public bool GetNextWalkablePosition(int iLayer, Mogre.Vector3 vecA, ref Mogre.Vector3 vecN)
		{
			WayPoint wayPointA = new WayPoint(vecA);
			WayPoint wayPointN = new WayPoint(vecN);
			bool success = GetNextWalkablePosition(iLayer, wayPointA, ref wayPointN);

			// Mogre's Vector3 is a struct, so the result has to be copied back.
			vecN.x = wayPointN.X;
			vecN.z = wayPointN.Y;

			return success;
		}


		/// <summary>
		/// The incoming value of vecN is ignored: the native call writes a layer position, which is
		/// converted to world coordinates after the lock is released.
		/// </summary>
		public bool GetNextWalkablePosition(int iLayer, WayPoint vecA, ref WayPoint vecN)
		{
			ToLayerPosition(iLayer, ref vecA);

			m_LockNative.EnterReadLock();

			bool returnValue;


			try
			{
				float x = 0.0f;
				float y = 0.0f;

				returnValue = PacofiWrapper.GetNextWalkablePosition(m_Instance, iLayer, vecA.X, vecA.Y, ref x, ref y) != 0;

				vecN.X = x;
				vecN.Y = y;
			}
			finally
			{
				m_LockNative.ExitReadLock();
			}

			FromLayerPosition(iLayer, ref vecN);

			return returnValue;
		}

		/// <summary>
		/// Rotation and half extents are passed unchanged; only the centre is shifted into layer
		/// coordinates.
		/// </summary>
		public void AddPathObject(int iLayer, int id, WayPoint vec, float fRot, float halfW, float halfD, bool mayWalkInObject)
		{
			if (m_Mode != OperationMode.Full)
				return;

			ToLayerPosition(iLayer, ref vec);

			m_LockNative.EnterWriteLock();

			try
			{
				PacofiWrapper.AddPathObject(m_Instance, iLayer, id, vec.X, vec.Y, fRot, halfW, halfD, mayWalkInObject ? 1 : 0);
			}
			finally
			{
				m_LockNative.ExitWriteLock();
			}
		}


		/// <summary>
		/// Removal goes by the id given to AddPathObject, so no coordinate conversion is needed.
		/// </summary>
		public void RemovePathObject(int iLayer, int id)
		{
			if (m_Mode != OperationMode.Full)
				return;

			m_LockNative.EnterWriteLock();

			try
			{
				PacofiWrapper.RemovePathObject(m_Instance, iLayer, id);
			}
			finally
			{
				m_LockNative.ExitWriteLock();
			}
		}

		public void ShowDbgWin(Boolean bShow, int iLayer, float x, float z)
		{
			PacofiWrapper.ShowDbgWin(m_Instance, (bShow ? 1 : 0), iLayer, x, z);
			return;
		}

		/// <summary>
		/// Show Dbg Win
		/// </summary>
		public void ShowDbgWin(int instance, int iLayer, float x, float z)
		{
			// Toggles: the first call sends 1 and sets m_DbgbShow, and the next sends 0 and clears
			// it. This overload uses the passed instance, not m_Instance.
			PacofiWrapper.ShowDbgWin(instance, m_DbgbShow ? 0 : 1, iLayer, x, z);
			m_DbgbShow = !m_DbgbShow;
			return;
		}


		/// <summary>
		/// Unlike a queued request, this search never lets the path end in an object, and it
		/// replaces pathList with a fresh list.
		/// </summary>
		void FindPath(int iLayer, WayPoint vcStart, WayPoint vcEnd, ref List<WayPoint> pathList)
		{
			ToLayerPosition(iLayer, ref vcStart);
			ToLayerPosition(iLayer, ref vcEnd);

			pathList = new List<WayPoint>();

			m_LockPathCreation.WaitOne();
			m_LockNative.EnterReadLock();

			try
			{
				PacofiWrapper.SearchPath(m_Instance, iLayer, vcStart, vcEnd, true, false, ref pathList);
			}
			finally
			{
				m_LockNative.ExitReadLock();
				m_LockPathCreation.ReleaseMutex();
			}

			FromLayerPosition(iLayer, pathList);
		}

		/// <summary>
		/// Only x and z are shifted into layer coordinates; rHeight receives the native value
		/// unchanged.
		/// </summary>
		public bool CalcHeight(int iLayer, float x, float z, ref float rHeight)
		{
			ToLayerPosition(iLayer, ref x, ref z);

			m_LockNative.EnterReadLock();

			try
			{
				return PacofiWrapper.CalcHeight(m_Instance, iLayer, x, z, ref rHeight) != 0;
			}
			finally
			{
				m_LockNative.ExitReadLock();
			}
		}

		/// <summary>
		/// Removes a stored result and the first request with this id still in the queue; a request
		/// the worker has already taken still stores its result afterwards.
		/// </summary>
		public void DeleteTask(UInt32 taskId)
		{
			lock (m_Results)
			{
				m_Results.Remove(taskId);
			}

			lock (m_ActionQueue)
			{
				for (LinkedListNode<Action> node = m_ActionQueue.First; node != null; node = node.Next)
				{
					if (node.Value.Id == taskId)
					{
						m_ActionQueue.Remove(node);
						break;
					}
				}
			}
		}

		/// <summary>
		/// Coordinates are converted before queueing. The id is taken and the request queued under
		/// one lock, so ids reach the queue in increasing order.
		/// </summary>
		public UInt32 QueuePathRequest(int iLayer, WayPoint vcStart, WayPoint vcEnd, bool mayEndInObject)
		{
			ToLayerPosition(iLayer, ref vcStart);
			ToLayerPosition(iLayer, ref vcEnd);

			UInt32 id;
			ActionPathCalc request;

			lock (m_ActionQueue)
			{
				m_IdCounter++;
				id = m_IdCounter;

				request = new ActionPathCalc(id, iLayer, vcStart, vcEnd, mayEndInObject);

				if (m_WorkerThread == null)
				{
					// Runs on the caller's thread while the queue lock is held, so the result is
					// already in m_Results when the id is returned.
					DoAction(request); // no worker thread, calculate right away
				}
				else
				{
					m_ActionQueue.AddLast(request);
					m_autoEvent.Set(); // wake up worker thread
				}
			}
			return id;
		}

		/// <summary>
		/// A found result is removed whether or not it is a path, so each id can be fetched once;
		/// when nothing is found, pathList is left unchanged and false is returned.
		/// </summary>
		public bool FetchPath(uint id, ref List<WayPoint> pathList)
		{
			Result result = null;
			bool success = false;

			lock (m_Results)
			{
				if (m_Results.TryGetValue(id, out result))
				{
					if (result.Task == EnTask.CALCPATH)
					{
						pathList = ((ResultPathCalc)result).Path;
						success = true;
					}

					// no matter what, remove the found element
					m_Results.Remove(id);
				}
			}

			return success;
		}

		/// <summary>
		/// Returns null when the native search reports no path; otherwise the list is converted to
		/// world coordinates after the locks are released.
		/// </summary>
		public List<WayPoint> GetPathSynchronous(uint dungeonLevel, WayPoint start, WayPoint target, bool mayEndInObjects)
		{
			ToLayerPosition((int)dungeonLevel, ref start);
			ToLayerPosition((int)dungeonLevel, ref target);

			List<WayPoint> calculatedPath = new List<WayPoint>();

			m_LockPathCreation.WaitOne();
			m_LockNative.EnterReadLock();


			try
			{
				if (!PacofiWrapper.SearchPath(m_Instance, (int)dungeonLevel, start, target, true, mayEndInObjects, ref calculatedPath))
					return null; // path not found
			}
			finally
			{
				m_LockNative.ExitReadLock();
				m_LockPathCreation.ReleaseMutex();
			}

			FromLayerPosition((int)dungeonLevel, calculatedPath);

			return calculatedPath;
		}

		public List<WayPoint> GetPathSynchronous(uint dungeonLevel, Mogre.Vector3 start, Mogre.Vector3 target, bool mayEndInObjects)
		{
			return GetPathSynchronous(dungeonLevel, new WayPoint(start), new WayPoint(target), mayEndInObjects);
		}

		#region DEBUG
		/// <summary>
		/// Runs a native search for the debug display; when toVector is the zero vector, the start
		/// and end are both fromVector.
		/// </summary>
		unsafe public void ShowInPacofi(uint dungeonLevel, Mogre.Vector3 fromVector, Mogre.Vector3 toVector)
		{
			WayPoint from = new WayPoint(fromVector);
			WayPoint to = new WayPoint(toVector);
			ToLayerPosition((int)dungeonLevel, ref from);
			ToLayerPosition((int)dungeonLevel, ref to);

			m_LockPathCreation.WaitOne();
			m_LockNative.EnterReadLock();

			try
			{
				IntPtr pVertices = new IntPtr();
				int iWaypointCount = 0;
				if (toVector == Mogre.Vector3.ZERO)
					PacofiWrapper.SearchPath_Call(m_Instance, (int)dungeonLevel, from.X, from.Y, from.X, from.Y, 1, 1, ref pVertices, ref iWaypointCount);
				else
					PacofiWrapper.SearchPath_Call(m_Instance, (int)dungeonLevel, from.X, from.Y, to.X, to.Y, 1, 1, ref pVertices, ref iWaypointCount);
			}
			finally
			{
				m_LockNative.ExitReadLock();
				m_LockPathCreation.ReleaseMutex();
			}
		}
		#endregion
	}
}
