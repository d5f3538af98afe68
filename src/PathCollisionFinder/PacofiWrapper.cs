/*
 * Exposes a native path-finding and collision library (pacofi32.dll) to managed code through
 * stdcall P/Invoke declarations. Each call takes an integer instance value, and most also take a
 * layer id. Most members call straight into the library. SearchPath, RegisterMesh and GetLogString
 * wrap raw-pointer entry points and do the marshalling by hand in unsafe code. Results come back
 * as ints, and SearchPath treats a zero return as failure.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Seltalia.PathCollisionFinder
{
    /// <summary>
    /// All members are static and the class keeps no fields of its own.
    /// </summary>
    public class PacofiWrapper
    {
        [DllImport("pacofi32.dll", EntryPoint = "Pacofi_Test", CallingConvention = CallingConvention.StdCall)]
        public static extern int Test();

        [DllImport("pacofi32.dll", EntryPoint = "Pacofi_Setup", CallingConvention = CallingConvention.StdCall)]
        public static extern int Setup(int instance, int logLvl);

        [DllImport("pacofi32.dll", EntryPoint = "Pacofi_Release", CallingConvention = CallingConvention.StdCall)]
        public static extern void Release(int instance);

        [DllImport("pacofi32.dll", EntryPoint = "Pacofi_ShowDbgWin", CallingConvention = CallingConvention.StdCall)]
        public static extern void ShowDbgWin(int instance, int iShow, int iLayer, float x, float z);

        [DllImport("pacofi32.dll", EntryPoint = "Pacofi_AddPathObject", CallingConvention = CallingConvention.StdCall)]
        public static extern void AddPathObject(int instance, int iLayer, int id, float x, float z, float fRot, float halfW, float halfD, int mayWalkInObject);

        [DllImport("pacofi32.dll", EntryPoint = "Pacofi_RemovePathObject", CallingConvention = CallingConvention.StdCall)]
        public static extern void RemovePathObject(int instance, int iLayer, int id);

        [DllImport("pacofi32.dll", EntryPoint = "Pacofi_IsAreaWalkable", CallingConvention = CallingConvention.StdCall)]
        public static extern int IsAreaWalkable(int instance, int iLayer, float x, float z, float fRot, float halfW, float halfD);
        
        /// <summary>
        /// A bool parameter is marshalled by default as a four-byte Win32 BOOL, whereas
        /// neighbouring calls such as IsAreaWalkable's siblings pass their flags as int 0 or 1.
        /// </summary>
        [DllImport("pacofi32.dll", EntryPoint = "Pacofi_IsPositionWalkable", CallingConvention = CallingConvention.StdCall)]
        public static extern int IsPositionWalkable(int instance, int iLayer, float x, float z, bool mayWalkInObjects);

        [DllImport("pacofi32.dll", EntryPoint = "Pacofi_IsLineWalkable", CallingConvention = CallingConvention.StdCall)]
        public static extern int IsLineWalkable(int instance, int iLayer, float x1, float z1, float x2, float z2, bool mayWalkInObjects);

        [DllImport("pacofi32.dll", EntryPoint = "Pacofi_SetMesh", CallingConvention = CallingConvention.StdCall)]
        public static extern void SetMesh(int instance, int iLayer, int iSx, int iSy, UInt32 meshId, int iRot);

        [DllImport("pacofi32.dll", EntryPoint = "Pacofi_RemoveMesh", CallingConvention = CallingConvention.StdCall)]
        public static extern void RemoveMesh(int instance, int iLayer, int iSectorX, int iSectorY);

        /// <summary>
        /// The native call writes a buffer pointer and a waypoint count through the two ref
        /// parameters; SearchPath below turns them into WayPoints.
        /// </summary>
        [DllImport("pacofi32.dll", EntryPoint = "Pacofi_SearchPath", CallingConvention = CallingConvention.StdCall)]

        public static extern int SearchPath_Call(int instance, int iLayer, float fAx, float fAy, float fBx, float fBy, int iSmooth,int mayEndInObjects, ref IntPtr pVertices, ref Int32 elements);

        /// <summary>
        /// Appends the found waypoints to pathList without clearing it, so pathList must be
        /// non-null and any earlier entries stay in front. When the native call returns zero, it
        /// returns false and leaves the list unchanged.
        /// </summary>
        public static unsafe bool SearchPath(int instance, int iLayer, WayPoint vcStart, WayPoint vcEnd, bool bSmooth, bool mayEndInObjects, ref List<WayPoint> pathList)
        {
            // Both outputs start at zero because they are passed by ref and filled by the native
            // call.
            IntPtr pVertices = new IntPtr(0);
            Int32 iWaypointCount = 0;
            if (SearchPath_Call(instance, iLayer, vcStart.X, vcStart.Y, vcEnd.X, vcEnd.Y, bSmooth ? 1 : 0, (mayEndInObjects) ? 1: 0, ref pVertices, ref iWaypointCount) == 0) return false;
            // The buffer is read as tightly packed floats, x then y for each waypoint. For a count
            // of 3, the loop reads six floats at offsets 0 to 5.
            float* fpVertices = (float*) pVertices.ToPointer();
            for (int i = 0; i < iWaypointCount; i++)
            {
                // The second native coordinate fills WayPoint.Y, the 2D second axis, which
                // WayPoint.ToVector3 places on z.
                pathList.Add(new WayPoint(*fpVertices, *(fpVertices + 1)));
                fpVertices += 2;
            }
            return true;
        }

        [DllImport("pacofi32.dll", EntryPoint = "Pacofi_RegisterMesh", CallingConvention = CallingConvention.StdCall)]
        public static extern void RegisterMesh_Call(int instance, UInt32 meshId, IntPtr pVertices, IntPtr pIndices, int iVertCnt, int iIdxCnt);

        /// <summary>
        /// iVertCnt and iIdxCnt are passed on as given rather than taken from the array lengths, so
        /// the caller must keep them within the arrays.
        /// </summary>
        public static unsafe void RegisterMesh(int instance, UInt32 meshId, float[] vertices, UInt16[] indices, int iVertCnt, int iIdxCnt)
        {
            // fixed pins each array so the garbage collector cannot move it while the native call
            // reads it. The pointers are valid only inside these blocks, which is why the call
            // stays nested here.
            fixed (float* pV = vertices)
            {
                IntPtr vertexPtr = new IntPtr(pV);

                fixed (UInt16* pI = indices)
                {
                    IntPtr indexPtr = new IntPtr(pI);

                    RegisterMesh_Call(instance, meshId, vertexPtr, indexPtr, iVertCnt, iIdxCnt);
                }
            }
        }

        [DllImport("pacofi32.dll", EntryPoint = "Pacofi_UnregisterMesh", CallingConvention = CallingConvention.StdCall)]
        public static extern void UnregisterMesh(int instance, UInt32 meshId);

        [DllImport("pacofi32.dll", EntryPoint = "Pacofi_IsMeshRegistered", CallingConvention = CallingConvention.StdCall)]
        public static extern int IsMeshRegistered(int instance, UInt32 meshId);

        [DllImport("pacofi32.dll", EntryPoint = "Pacofi_GetLogString", CallingConvention = CallingConvention.StdCall)]
        public static extern void GetLogString_Call(int instance, ref IntPtr pString, ref Int32 count);

        /// <summary>
        /// Copies count UTF-16 chars (a C# char is two bytes) from the pointer the native call
        /// returns into a new managed string. The native buffer itself is only read, not released
        /// here.
        /// </summary>
        public static unsafe String GetLogString(int instance)
        {
            IntPtr pString = new IntPtr(0);
            Int32 count = 0;
            GetLogString_Call(instance, ref pString, ref count);
            char* pChars = (char*) (pString.ToPointer());
            return new String(pChars, 0, count);
        }

        [DllImport("pacofi32.dll", EntryPoint = "Pacofi_DoesPathExist", CallingConvention = CallingConvention.StdCall)]
        public static extern int DoesPathExist(int instance, int iLayer, float fAx, float fAy, float fBx, float fBy, int mayEndInObject);

        [DllImport("pacofi32.dll", EntryPoint = "Pacofi_GetNextWalkablePosition", CallingConvention = CallingConvention.StdCall)]
        public static extern int GetNextWalkablePosition(int instance, int iLayer, float fAx, float fAy, ref float fNx, ref float fNy);

        [DllImport("pacofi32.dll", EntryPoint = "Pacofi_AddLayer", CallingConvention = CallingConvention.StdCall)]
        public static extern void AddLayer(int instance, int layerId, int iSectors, float fSize);

        [DllImport("pacofi32.dll", EntryPoint = "Pacofi_CalcHeight", CallingConvention = CallingConvention.StdCall)]
        public static extern int CalcHeight(int instance, int iLayer, float x, float z, ref float rHeight);
    }
}
