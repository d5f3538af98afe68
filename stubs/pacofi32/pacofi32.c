/*
 * pacofi32: a small working replacement for the native path-collision library pacofi32.dll,
 * which is not available here. It holds the entry points that PacofiWrapper declares and
 * computes every answer from the meshes, layers and objects it is handed: floor tests on the
 * sector meshes, object rectangles, and a breadth-first search on a grid of CELLS cells per
 * sector side. The debug window (a renderer in the original) is a text map printed to stdout.
 * pacofi32.targets builds it into libpacofi32.so, which Mono loads for "pacofi32.dll".
 */
#include <math.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define CELLS 16 /* path grid cells per sector side */
#define MAX_INSTANCES 64
#define EPS 1e-4f

typedef struct
{
	unsigned id;
	int vertCnt, idxCnt;
	float *v;
	unsigned short *idx;
} Mesh;

typedef struct
{
	int id, walkIn;
	float x, z, c, s, halfW, halfD;
} Obj;

typedef struct
{
	int sectors;
	float size;
	unsigned *mesh; /* mesh id of each sector */
	int *rot;       /* rotation of each sector's mesh in degrees, -1: no mesh */
	Obj *objs;
	int objCnt;
} Layer;

typedef struct
{
	int logLvl;
	Mesh *meshes;
	int meshCnt;
	Layer *layers;
	int layerCnt;
	pthread_mutex_t logLock;
	char *log;
	int logLen;
	unsigned short *logOut;
	float *path; /* the last path, x/z pairs, kept until the next search */
	int pathCnt;
	int dbgShow, dbgLayer;
	float dbgX, dbgZ;
} Inst;

static Inst *g_Instances[MAX_INSTANCES];

static Inst *instanceOf(int instance)
{
	return (instance >= 0 && instance < MAX_INSTANCES) ? g_Instances[instance] : NULL;
}

static void logLine(Inst *in, const char *fmt, ...)
{
	char line[256];
	va_list ap;
	if (in->logLvl <= 0)
		return;
	va_start(ap, fmt);
	int n = vsnprintf(line, sizeof line - 1, fmt, ap);
	va_end(ap);
	if (n < 0)
		return;
	if (n > (int)sizeof line - 2)
		n = sizeof line - 2;
	line[n++] = '\n';
	pthread_mutex_lock(&in->logLock);
	char *grown = realloc(in->log, in->logLen + n);
	if (grown)
	{
		memcpy(grown + in->logLen, line, n);
		in->log = grown;
		in->logLen += n;
	}
	pthread_mutex_unlock(&in->logLock);
}

static Layer *layerOf(Inst *in, int iLayer)
{
	if (iLayer >= 0 && iLayer < in->layerCnt && in->layers[iLayer].sectors > 0)
		return &in->layers[iLayer];
	logLine(in, "unknown layer %d", iLayer);
	return NULL;
}

static Mesh *findMesh(Inst *in, unsigned meshId)
{
	for (int i = 0; i < in->meshCnt; i++)
		if (in->meshes[i].id == meshId)
			return &in->meshes[i];
	return NULL;
}

/* Whether layer position (x, z) lies on a triangle of its sector's mesh; gives the height there. */
static int floorAt(Inst *in, const Layer *L, float x, float z, float *height)
{
	int sx = (int)floorf(x / L->size), sy = (int)floorf(z / L->size);
	if (sx < 0 || sy < 0 || sx >= L->sectors || sy >= L->sectors)
		return 0;
	int k = sy * L->sectors + sx;
	Mesh *m = L->rot[k] < 0 ? NULL : findMesh(in, L->mesh[k]);
	if (!m)
		return 0;
	/* turn the point back into the mesh's frame: the inverse of the yaw that placed the mesh */
	float a = L->rot[k] * (float)M_PI / 180.0f, c = cosf(a), s = sinf(a);
	float dx = x - (sx + 0.5f) * L->size, dz = z - (sy + 0.5f) * L->size;
	float px = dx * c - dz * s, pz = dx * s + dz * c;
	for (int t = 0; t + 2 < m->idxCnt; t += 3)
	{
		const float *A = m->v + 3 * m->idx[t], *B = m->v + 3 * m->idx[t + 1], *C = m->v + 3 * m->idx[t + 2];
		float d = (B[2] - C[2]) * (A[0] - C[0]) + (C[0] - B[0]) * (A[2] - C[2]);
		if (fabsf(d) < 1e-12f)
			continue;
		float u = ((B[2] - C[2]) * (px - C[0]) + (C[0] - B[0]) * (pz - C[2])) / d;
		float w = ((C[2] - A[2]) * (px - C[0]) + (A[0] - C[0]) * (pz - C[2])) / d;
		if (u < -EPS || w < -EPS || u + w > 1.0f + EPS)
			continue;
		if (height)
			*height = u * A[1] + w * B[1] + (1.0f - u - w) * C[1];
		return 1;
	}
	return 0;
}

static int inObject(const Obj *o, float x, float z)
{
	float dx = x - o->x, dz = z - o->z;
	return fabsf(dx * o->c - dz * o->s) <= o->halfW && fabsf(dx * o->s + dz * o->c) <= o->halfD;
}

/* On the floor and in no blocking object. With skipWalkIn, objects one may walk in don't block;
   with except, the objects that hold that point don't block. */
static int walkable(Inst *in, const Layer *L, float x, float z, int skipWalkIn, const float *except)
{
	if (!floorAt(in, L, x, z, NULL))
		return 0;
	for (int i = 0; i < L->objCnt; i++)
	{
		const Obj *o = &L->objs[i];
		if ((skipWalkIn && o->walkIn) || (except && inObject(o, except[0], except[1])))
			continue;
		if (inObject(o, x, z))
			return 0;
	}
	return 1;
}

static int lineWalkable(Inst *in, const Layer *L, float x1, float z1, float x2, float z2, int skipWalkIn, const float *except)
{
	int n = (int)ceilf(hypotf(x2 - x1, z2 - z1) / (L->size / CELLS / 4.0f));
	for (int i = 0; i <= n; i++)
	{
		float t = n ? (float)i / n : 0.0f;
		if (!walkable(in, L, x1 + (x2 - x1) * t, z1 + (z2 - z1) * t, skipWalkIn, except))
			return 0;
	}
	return 1;
}

static int cellOpen(Inst *in, const Layer *L, int cx, int cy, const float *except)
{
	float cs = L->size / CELLS;
	return walkable(in, L, (cx + 0.5f) * cs, (cy + 0.5f) * cs, 1, except);
}

static int cellOf(const Layer *L, float x, float z)
{
	int n = L->sectors * CELLS, cx = (int)floorf(x * CELLS / L->size), cy = (int)floorf(z * CELLS / L->size);
	return (cx < 0 || cy < 0 || cx >= n || cy >= n) ? -1 : cy * n + cx;
}

/* The debug window: a text map around its centre, with the last path. */
static void drawMap(Inst *in)
{
	Layer *L = layerOf(in, in->dbgLayer);
	if (!L)
	{
		printf("pacofi debug window: no layer %d\n", in->dbgLayer);
		fflush(stdout);
		return;
	}
	int n = L->sectors * CELLS, cols = n < 64 ? n : 64, rows = n < 32 ? n : 32;
	float cs = L->size / CELLS;
	int x0 = (int)(in->dbgX / cs) - cols / 2, z0 = (int)(in->dbgZ / cs) - rows / 2;
	x0 = x0 < 0 ? 0 : (x0 > n - cols ? n - cols : x0);
	z0 = z0 < 0 ? 0 : (z0 > n - rows ? n - rows : z0);
	char *map = malloc(rows * cols);
	if (!map)
		return;
	for (int j = 0; j < rows; j++)
		for (int i = 0; i < cols; i++)
		{
			float x = (x0 + i + 0.5f) * cs, z = (z0 + j + 0.5f) * cs;
			map[j * cols + i] = !floorAt(in, L, x, z, NULL) ? '#' : (walkable(in, L, x, z, 0, NULL) ? '.' : 'o');
		}
	for (int p = 0; p + 1 < in->pathCnt; p++)
	{
		float *a = in->path + 2 * p, *b = a + 2;
		int steps = (int)ceilf(hypotf(b[0] - a[0], b[1] - a[1]) / (cs / 4.0f));
		for (int k = 0; k <= steps; k++)
		{
			float t = steps ? (float)k / steps : 0.0f;
			int i = (int)floorf((a[0] + (b[0] - a[0]) * t) / cs) - x0, j = (int)floorf((a[1] + (b[1] - a[1]) * t) / cs) - z0;
			if (i >= 0 && j >= 0 && i < cols && j < rows)
				map[j * cols + i] = '*';
		}
	}
	printf("pacofi debug window: layer %d, cells x %d-%d, z %d-%d\n", in->dbgLayer, x0, x0 + cols - 1, z0, z0 + rows - 1);
	for (int j = 0; j < rows; j++)
		printf("%.*s\n", cols, map + j * cols);
	fflush(stdout);
	free(map);
}

/* Breadth-first search from the cell of (ax, az) to the cell of (bx, bz); the path goes to
   in->path. Returns the number of its points, 0 when there is none. */
static int search(Inst *in, int iLayer, float ax, float az, float bx, float bz, int smooth, int mayEnd)
{
	Layer *L = layerOf(in, iLayer);
	float end[2] = { bx, bz };
	const float *except = mayEnd ? end : NULL;
	int found = 0;

	in->pathCnt = 0;
	if (L)
	{
		int n = L->sectors * CELLS, a = cellOf(L, ax, az), b = cellOf(L, bx, bz);
		char *open = malloc(n * n);
		int *prev = malloc(n * n * sizeof(int)), *queue = malloc(n * n * sizeof(int));
		if (a >= 0 && b >= 0 && open && prev && queue && walkable(in, L, bx, bz, 1, except))
		{
			for (int c = 0; c < n * n; c++)
			{
				open[c] = (char)cellOpen(in, L, c % n, c / n, except);
				prev[c] = -2;
			}
			open[a] = open[b] = 1;
			prev[a] = -1;
			queue[0] = a;
			for (int head = 0, tail = 1; head < tail && prev[b] == -2; head++)
			{
				int c = queue[head], cx = c % n, cy = c / n;
				for (int dy = -1; dy <= 1; dy++)
					for (int dx = -1; dx <= 1; dx++)
					{
						int nx = cx + dx, ny = cy + dy, next = ny * n + nx;
						if ((!dx && !dy) || nx < 0 || ny < 0 || nx >= n || ny >= n || prev[next] != -2 || !open[next])
							continue;
						if (dx && dy && !(open[cy * n + nx] && open[ny * n + cx]))
							continue; /* no cutting of corners */
						prev[next] = c;
						queue[tail++] = next;
					}
			}
			if (prev[b] != -2)
			{
				int cnt = 2;
				for (int c = prev[b]; c != a && c >= 0; c = prev[c])
					cnt++;
				float *pts = malloc(2 * cnt * sizeof(float)), cs = L->size / CELLS;
				if (pts)
				{
					pts[0] = ax;
					pts[1] = az;
					pts[2 * cnt - 2] = bx;
					pts[2 * cnt - 1] = bz;
					int k = cnt - 2;
					for (int c = prev[b]; c != a && c >= 0; c = prev[c], k--)
					{
						pts[2 * k] = (c % n + 0.5f) * cs;
						pts[2 * k + 1] = (c / n + 0.5f) * cs;
					}
					if (smooth)
					{
						int kept = 1;
						for (int i = 1; i < cnt - 1; i++)
							if (!lineWalkable(in, L, pts[2 * kept - 2], pts[2 * kept - 1], pts[2 * i + 2], pts[2 * i + 3], 1, except))
							{
								pts[2 * kept] = pts[2 * i];
								pts[2 * kept + 1] = pts[2 * i + 1];
								kept++;
							}
						pts[2 * kept] = bx;
						pts[2 * kept + 1] = bz;
						cnt = kept + 1;
					}
					free(in->path);
					in->path = pts;
					in->pathCnt = found = cnt;
				}
			}
		}
		free(open);
		free(prev);
		free(queue);
		if (!found)
			logLine(in, "no path from (%g, %g) to (%g, %g) on layer %d", ax, az, bx, bz, iLayer);
	}
	if (in->dbgShow)
		drawMap(in);
	return found;
}

int Pacofi_Test(void)
{
	return 1;
}

void Pacofi_Release(int instance)
{
	Inst *in = instanceOf(instance);
	if (!in)
		return;
	for (int i = 0; i < in->meshCnt; i++)
	{
		free(in->meshes[i].v);
		free(in->meshes[i].idx);
	}
	for (int i = 0; i < in->layerCnt; i++)
	{
		free(in->layers[i].mesh);
		free(in->layers[i].rot);
		free(in->layers[i].objs);
	}
	free(in->meshes);
	free(in->layers);
	free(in->log);
	free(in->logOut);
	free(in->path);
	pthread_mutex_destroy(&in->logLock);
	free(in);
	g_Instances[instance] = NULL;
}

int Pacofi_Setup(int instance, int logLvl)
{
	if (instance < 0 || instance >= MAX_INSTANCES)
		return 0;
	Pacofi_Release(instance);
	Inst *in = calloc(1, sizeof(Inst));
	if (!in)
		return 0;
	in->logLvl = logLvl;
	pthread_mutex_init(&in->logLock, NULL);
	g_Instances[instance] = in;
	return 1;
}

void Pacofi_GetLogString(int instance, unsigned short **pString, int *count)
{
	static unsigned short empty[1];
	Inst *in = instanceOf(instance);
	*pString = empty;
	*count = 0;
	if (!in)
		return;
	pthread_mutex_lock(&in->logLock);
	unsigned short *text = malloc((in->logLen + 1) * sizeof(unsigned short));
	if (text)
	{
		for (int i = 0; i < in->logLen; i++)
			text[i] = (unsigned char)in->log[i];
		free(in->logOut);
		in->logOut = text;
		*pString = text;
		*count = in->logLen;
		in->logLen = 0;
	}
	pthread_mutex_unlock(&in->logLock);
}

void Pacofi_UnregisterMesh(int instance, unsigned meshId)
{
	Inst *in = instanceOf(instance);
	Mesh *m = in ? findMesh(in, meshId) : NULL;
	if (!m)
		return;
	free(m->v);
	free(m->idx);
	*m = in->meshes[--in->meshCnt];
}

int Pacofi_IsMeshRegistered(int instance, unsigned meshId)
{
	Inst *in = instanceOf(instance);
	return in && findMesh(in, meshId) != NULL;
}

void Pacofi_RegisterMesh(int instance, unsigned meshId, const float *pVertices, const unsigned short *pIndices, int iVertCnt, int iIdxCnt)
{
	Inst *in = instanceOf(instance);
	if (!in)
		return;
	Pacofi_UnregisterMesh(instance, meshId);
	Mesh *grown = realloc(in->meshes, (in->meshCnt + 1) * sizeof(Mesh));
	if (!grown)
		return;
	in->meshes = grown;
	Mesh m = { meshId, iVertCnt, iIdxCnt, malloc(3 * iVertCnt * sizeof(float) + 1), malloc(iIdxCnt * sizeof(unsigned short) + 1) };
	if (!m.v || !m.idx)
	{
		free(m.v);
		free(m.idx);
		return;
	}
	if (iVertCnt > 0)
		memcpy(m.v, pVertices, 3 * iVertCnt * sizeof(float));
	if (iIdxCnt > 0)
		memcpy(m.idx, pIndices, iIdxCnt * sizeof(unsigned short));
	in->meshes[in->meshCnt++] = m;
}

void Pacofi_AddLayer(int instance, int layerId, int iSectors, float fSize)
{
	Inst *in = instanceOf(instance);
	if (!in)
		return;
	if (layerId < 0 || iSectors <= 0 || fSize <= 0.0f)
	{
		logLine(in, "bad layer %d: %d sectors of %g", layerId, iSectors, fSize);
		return;
	}
	if (layerId >= in->layerCnt)
	{
		Layer *grown = realloc(in->layers, (layerId + 1) * sizeof(Layer));
		if (!grown)
			return;
		memset(grown + in->layerCnt, 0, (layerId + 1 - in->layerCnt) * sizeof(Layer));
		in->layers = grown;
		in->layerCnt = layerId + 1;
	}
	Layer *L = &in->layers[layerId];
	free(L->mesh);
	free(L->rot);
	free(L->objs);
	memset(L, 0, sizeof(Layer));
	L->mesh = calloc(iSectors * iSectors, sizeof(unsigned));
	L->rot = malloc(iSectors * iSectors * sizeof(int));
	if (!L->mesh || !L->rot)
		return;
	for (int k = 0; k < iSectors * iSectors; k++)
		L->rot[k] = -1;
	L->sectors = iSectors;
	L->size = fSize;
}

static Layer *sectorOf(Inst *in, int iLayer, int iSx, int iSy, int *k)
{
	Layer *L = layerOf(in, iLayer);
	if (L && (iSx < 0 || iSy < 0 || iSx >= L->sectors || iSy >= L->sectors))
	{
		logLine(in, "no sector (%d, %d) on layer %d", iSx, iSy, iLayer);
		L = NULL;
	}
	if (L)
		*k = iSy * L->sectors + iSx;
	return L;
}

void Pacofi_SetMesh(int instance, int iLayer, int iSx, int iSy, unsigned meshId, int iRot)
{
	Inst *in = instanceOf(instance);
	int k;
	Layer *L = in ? sectorOf(in, iLayer, iSx, iSy, &k) : NULL;
	if (!L)
		return;
	L->mesh[k] = meshId;
	L->rot[k] = ((iRot % 360) + 360) % 360;
	if (!findMesh(in, meshId))
	{
		logLine(in, "unknown mesh %u for sector (%d, %d)", meshId, iSx, iSy);
		L->rot[k] = -1;
	}
}

void Pacofi_RemoveMesh(int instance, int iLayer, int iSectorX, int iSectorY)
{
	Inst *in = instanceOf(instance);
	int k;
	Layer *L = in ? sectorOf(in, iLayer, iSectorX, iSectorY, &k) : NULL;
	if (L)
		L->rot[k] = -1;
}

void Pacofi_AddPathObject(int instance, int iLayer, int id, float x, float z, float fRot, float halfW, float halfD, int mayWalkInObject)
{
	Inst *in = instanceOf(instance);
	Layer *L = in ? layerOf(in, iLayer) : NULL;
	if (!L)
		return;
	Obj *grown = realloc(L->objs, (L->objCnt + 1) * sizeof(Obj));
	if (!grown)
		return;
	L->objs = grown;
	L->objs[L->objCnt++] = (Obj) { id, mayWalkInObject != 0, x, z, cosf(fRot), sinf(fRot), halfW, halfD };
}

void Pacofi_RemovePathObject(int instance, int iLayer, int id)
{
	Inst *in = instanceOf(instance);
	Layer *L = in ? layerOf(in, iLayer) : NULL;
	if (!L)
		return;
	int kept = 0;
	for (int i = 0; i < L->objCnt; i++)
		if (L->objs[i].id != id)
			L->objs[kept++] = L->objs[i];
	L->objCnt = kept;
}

int Pacofi_IsPositionWalkable(int instance, int iLayer, float x, float z, int mayWalkInObjects)
{
	Inst *in = instanceOf(instance);
	Layer *L = in ? layerOf(in, iLayer) : NULL;
	return L && walkable(in, L, x, z, mayWalkInObjects, NULL);
}

int Pacofi_IsLineWalkable(int instance, int iLayer, float x1, float z1, float x2, float z2, int mayWalkInObjects)
{
	Inst *in = instanceOf(instance);
	Layer *L = in ? layerOf(in, iLayer) : NULL;
	return L && lineWalkable(in, L, x1, z1, x2, z2, mayWalkInObjects, NULL);
}

int Pacofi_IsAreaWalkable(int instance, int iLayer, float x, float z, float fRot, float halfW, float halfD)
{
	Inst *in = instanceOf(instance);
	Layer *L = in ? layerOf(in, iLayer) : NULL;
	if (!L)
		return 0;
	float step = L->size / CELLS / 4.0f, c = cosf(fRot), s = sinf(fRot);
	int nu = (int)ceilf(halfW / step), nv = (int)ceilf(halfD / step);
	for (int i = -nu; i <= nu; i++)
		for (int j = -nv; j <= nv; j++)
		{
			float u = nu ? halfW * i / nu : 0.0f, v = nv ? halfD * j / nv : 0.0f;
			if (!walkable(in, L, x + u * c + v * s, z - u * s + v * c, 0, NULL))
				return 0;
		}
	return 1;
}

int Pacofi_CalcHeight(int instance, int iLayer, float x, float z, float *rHeight)
{
	Inst *in = instanceOf(instance);
	Layer *L = in ? layerOf(in, iLayer) : NULL;
	return L && floorAt(in, L, x, z, rHeight);
}

int Pacofi_SearchPath(int instance, int iLayer, float fAx, float fAy, float fBx, float fBy, int iSmooth, int mayEndInObjects, float **pVertices, int *elements)
{
	Inst *in = instanceOf(instance);
	*elements = in ? search(in, iLayer, fAx, fAy, fBx, fBy, iSmooth, mayEndInObjects) : 0;
	*pVertices = in ? in->path : NULL;
	return *elements > 0;
}

int Pacofi_DoesPathExist(int instance, int iLayer, float fAx, float fAy, float fBx, float fBy, int mayEndInObject)
{
	Inst *in = instanceOf(instance);
	return in && search(in, iLayer, fAx, fAy, fBx, fBy, 0, mayEndInObject) > 0;
}

int Pacofi_GetNextWalkablePosition(int instance, int iLayer, float fAx, float fAy, float *fNx, float *fNy)
{
	Inst *in = instanceOf(instance);
	Layer *L = in ? layerOf(in, iLayer) : NULL;
	if (!L)
		return 0;
	if (walkable(in, L, fAx, fAy, 1, NULL))
	{
		*fNx = fAx;
		*fNy = fAy;
		return 1;
	}
	int n = L->sectors * CELLS, best = -1;
	float cs = L->size / CELLS, bestDist = 0.0f;
	for (int c = 0; c < n * n; c++)
	{
		float d = hypotf((c % n + 0.5f) * cs - fAx, (c / n + 0.5f) * cs - fAy);
		if ((best < 0 || d < bestDist) && cellOpen(in, L, c % n, c / n, NULL))
		{
			best = c;
			bestDist = d;
		}
	}
	if (best < 0)
		return 0;
	*fNx = (best % n + 0.5f) * cs;
	*fNy = (best / n + 0.5f) * cs;
	return 1;
}

void Pacofi_ShowDbgWin(int instance, int iShow, int iLayer, float x, float z)
{
	Inst *in = instanceOf(instance);
	if (!in)
		return;
	in->dbgShow = iShow;
	in->dbgLayer = iLayer;
	in->dbgX = x;
	in->dbgZ = z;
	if (iShow)
		drawMap(in);
	else
	{
		printf("pacofi debug window closed\n");
		fflush(stdout);
	}
}
