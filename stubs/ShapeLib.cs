// Stand-in for the MapTools.ShapeLib binding that the program calls: P/Invoke declarations and
// thin wrappers over Debian's shapelib (libshp, package libshp-dev), which does all the reading
// and writing. Only the members that the program calls are here.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace MapTools
{
    public class ShapeLib
    {
        const string Lib = "shp";

        public enum ShapeType
        {
            NullShape = 0, Point = 1, PolyLine = 3, Polygon = 5, MultiPoint = 8,
            PointZ = 11, PolyLineZ = 13, PolygonZ = 15, MultiPointZ = 18,
            PointM = 21, PolyLineM = 23, PolygonM = 25, MultiPointM = 28, MultiPatch = 31
        }

        public enum PartType
        {
            TriangleStrip = 0, TriangleFan = 1, OuterRing = 2, InnerRing = 3, FirstRing = 4, Ring = 5
        }

        public enum DBFFieldType
        {
            FTString, FTInteger, FTDouble, FTLogical, FTDate, FTInvalid
        }

        /// <summary>
        /// A managed copy of libshp's struct SHPObject; the pointers still point into the native
        /// object until SHPDestroyObject frees it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class SHPObject
        {
            public ShapeType shpType;
            public int nShapeId;
            public int nParts;
            public IntPtr paPartStart;
            public IntPtr paPartType;
            public int nVertices;
            public IntPtr padfX;
            public IntPtr padfY;
            public IntPtr padfZ;
            public IntPtr padfM;
            public double dfXMin;
            public double dfYMin;
            public double dfZMin;
            public double dfMMin;
            public double dfXMax;
            public double dfYMax;
            public double dfZMax;
            public double dfMMax;
            public int bMeasureIsUsed;
            public int bFastModeReadObject;
        }

        // The native object behind each managed copy, so that it can be freed once.
        static readonly Dictionary<SHPObject, IntPtr> nativeObjects = new Dictionary<SHPObject, IntPtr>();

        static SHPObject Wrap(IntPtr psObject)
        {
            if (psObject == IntPtr.Zero)
                return null;
            SHPObject obj = (SHPObject)Marshal.PtrToStructure(psObject, typeof(SHPObject));
            nativeObjects[obj] = psObject;
            return obj;
        }

        [DllImport(Lib)]
        public static extern IntPtr SHPOpen(string pszShapeFile, string pszAccess);

        [DllImport(Lib)]
        public static extern IntPtr SHPCreate(string pszShapeFile, ShapeType nShapeType);

        [DllImport(Lib)]
        public static extern void SHPClose(IntPtr hSHP);

        [DllImport(Lib, EntryPoint = "SHPGetInfo")]
        static extern void NativeSHPGetInfo(IntPtr hSHP, ref int pnEntities, ref ShapeType pshpType,
            [Out] double[] adfMinBound, [Out] double[] adfMaxBound);

        /// <summary>
        /// libshp writes four doubles (X, Y, Z, M) into each bounds array; as many of them as the
        /// caller's array holds are copied into it, and a null array takes none.
        /// </summary>
        public static void SHPGetInfo(IntPtr hSHP, ref int pnEntities, ref ShapeType pshpType,
            double[] adfMinBound, double[] adfMaxBound)
        {
            double[] min = new double[4];
            double[] max = new double[4];
            NativeSHPGetInfo(hSHP, ref pnEntities, ref pshpType, min, max);
            if (adfMinBound != null)
                Array.Copy(min, adfMinBound, Math.Min(min.Length, adfMinBound.Length));
            if (adfMaxBound != null)
                Array.Copy(max, adfMaxBound, Math.Min(max.Length, adfMaxBound.Length));
        }

        [DllImport(Lib, EntryPoint = "SHPReadObject")]
        static extern IntPtr NativeSHPReadObject(IntPtr hSHP, int iShape);

        public static SHPObject SHPReadObject(IntPtr hSHP, int iShape)
        {
            return Wrap(NativeSHPReadObject(hSHP, iShape));
        }

        /// <summary>
        /// Writes the managed fields as they are now, so a changed type or id is written.
        /// </summary>
        [DllImport(Lib)]
        public static extern int SHPWriteObject(IntPtr hSHP, int iShape, SHPObject psObject);

        [DllImport(Lib, EntryPoint = "SHPDestroyObject")]
        static extern void NativeSHPDestroyObject(IntPtr psObject);

        /// <summary>
        /// An object that was not returned by these wrappers, or one already destroyed, is ignored
        /// in this stub. libshp's SHPDestroyObject frees any non-null pointer it is given.
        /// </summary>
        public static void SHPDestroyObject(SHPObject psObject)
        {
            IntPtr native;
            if (psObject != null && nativeObjects.TryGetValue(psObject, out native))
            {
                nativeObjects.Remove(psObject);
                NativeSHPDestroyObject(native);
            }
        }

        [DllImport(Lib, EntryPoint = "SHPCreateSimpleObject")]
        static extern IntPtr NativeSHPCreateSimpleObject(ShapeType nSHPType, int nVertices,
            double[] padfX, double[] padfY, double[] padfZ);

        public static SHPObject SHPCreateSimpleObject(ShapeType nSHPType, int nVertices,
            double[] padfX, double[] padfY, double[] padfZ)
        {
            return Wrap(NativeSHPCreateSimpleObject(nSHPType, nVertices, padfX, padfY, padfZ));
        }

        [DllImport(Lib, EntryPoint = "SHPCreateObject")]
        static extern IntPtr NativeSHPCreateObject(ShapeType nSHPType, int nShapeId, int nParts,
            int[] panPartStart, PartType[] panPartType, int nVertices,
            double[] padfX, double[] padfY, double[] padfZ, double[] padfM);

        public static SHPObject SHPCreateObject(ShapeType nSHPType, int nShapeId, int nParts,
            int[] panPartStart, PartType[] panPartType, int nVertices,
            double[] padfX, double[] padfY, double[] padfZ, double[] padfM)
        {
            return Wrap(NativeSHPCreateObject(nSHPType, nShapeId, nParts, panPartStart, panPartType,
                nVertices, padfX, padfY, padfZ, padfM));
        }

        [DllImport(Lib)]
        public static extern IntPtr DBFOpen(string pszDBFFile, string pszAccess);

        [DllImport(Lib)]
        public static extern IntPtr DBFCloneEmpty(IntPtr hDBF, string pszFilename);

        [DllImport(Lib)]
        public static extern void DBFClose(IntPtr hDBF);

        [DllImport(Lib)]
        public static extern int DBFGetRecordCount(IntPtr hDBF);

        [DllImport(Lib)]
        public static extern int DBFGetFieldCount(IntPtr hDBF);

        [DllImport(Lib)]
        public static extern DBFFieldType DBFGetFieldInfo(IntPtr hDBF, int iField,
            StringBuilder szFieldName, ref int pnWidth, ref int pnDecimals);

        [DllImport(Lib)]
        public static extern int DBFIsAttributeNULL(IntPtr hDBF, int iShape, int iField);

        [DllImport(Lib, EntryPoint = "DBFReadStringAttribute")]
        static extern IntPtr NativeDBFReadStringAttribute(IntPtr hDBF, int iShape, int iField);

        // The returned string belongs to libshp: it is copied, never freed.
        public static string DBFReadStringAttribute(IntPtr hDBF, int iShape, int iField)
        {
            return Marshal.PtrToStringAnsi(NativeDBFReadStringAttribute(hDBF, iShape, iField));
        }

        [DllImport(Lib)]
        public static extern int DBFReadIntegerAttribute(IntPtr hDBF, int iShape, int iField);

        [DllImport(Lib)]
        public static extern double DBFReadDoubleAttribute(IntPtr hDBF, int iShape, int iField);

        [DllImport(Lib, EntryPoint = "DBFReadLogicalAttribute")]
        static extern IntPtr NativeDBFReadLogicalAttribute(IntPtr hDBF, int iShape, int iField);

        public static bool DBFReadLogicalAttribute(IntPtr hDBF, int iShape, int iField)
        {
            string value = Marshal.PtrToStringAnsi(NativeDBFReadLogicalAttribute(hDBF, iShape, iField));
            return !string.IsNullOrEmpty(value) && "TtYy".IndexOf(value[0]) >= 0;
        }

        [DllImport(Lib)]
        public static extern int DBFWriteNULLAttribute(IntPtr hDBF, int iShape, int iField);

        [DllImport(Lib)]
        public static extern int DBFWriteStringAttribute(IntPtr hDBF, int iShape, int iField,
            string pszFieldValue);

        [DllImport(Lib)]
        public static extern int DBFWriteIntegerAttribute(IntPtr hDBF, int iShape, int iField,
            int nFieldValue);

        [DllImport(Lib)]
        public static extern int DBFWriteDoubleAttribute(IntPtr hDBF, int iShape, int iField,
            double dFieldValue);

        [DllImport(Lib, EntryPoint = "DBFWriteLogicalAttribute")]
        static extern int NativeDBFWriteLogicalAttribute(IntPtr hDBF, int iShape, int iField,
            byte lFieldValue);

        public static int DBFWriteLogicalAttribute(IntPtr hDBF, int iShape, int iField, bool lFieldValue)
        {
            return NativeDBFWriteLogicalAttribute(hDBF, iShape, iField, (byte)(lFieldValue ? 'T' : 'F'));
        }

        // The record belongs to libshp and stays valid until the next read from the same file.
        [DllImport(Lib)]
        public static extern IntPtr DBFReadTuple(IntPtr hDBF, int hEntity);

        [DllImport(Lib)]
        public static extern int DBFWriteTuple(IntPtr hDBF, int hEntity, IntPtr pRawTuple);
    }
}
