/*
 * Copies a shapefile's geometry and its attribute table into new files through the ShapeLib native
 * handle wrappers. CopyShp opens the source read-only, reads its shape count and type, creates an
 * output of the same type, and appends each shape in index order before closing both handles.
 * CopyDBF clones the source table's field layout into an empty file and writes the raw record
 * tuples across at matching record indices. The two methods share no state and can be called
 * independently.
 */
using System;
using MapTools;

namespace ShapeRepairToolProject
{
    public class shapelibTest
    {
        public shapelibTest()
        {
           
        }

        public void CopyShp(string shpFileName, string newShapeFile)
        {
            IntPtr ptrInHandle;
            IntPtr ptrOutHandle;

            ShapeLib.ShapeType SHPType = ShapeLib.ShapeType.NullShape;
            ShapeLib.ShapeType outSHPType = ShapeLib.ShapeType.NullShape;
            int numShapes = 0;

            // The "rb" mode opens the file read-only, and a zero handle signals that the open
            // failed.
            ptrInHandle = ShapeLib.SHPOpen(shpFileName, "rb");

            if (ptrInHandle == System.IntPtr.Zero)
            {
                throw (new Exception("Unable to open: " + shpFileName));
            }

            // Retrieve the number of shapes and the file type
            ShapeLib.SHPGetInfo(ptrInHandle, ref numShapes, ref SHPType, null, null);

            // Create the new shape file using the shape type of the currently opened shapefile.
            ptrOutHandle = ShapeLib.SHPCreate(newShapeFile, SHPType);
            if (ptrOutHandle == System.IntPtr.Zero)
            {
                // The input handle is closed before throwing so it is not left open when creating
                // the output fails.
                ShapeLib.SHPClose(ptrInHandle);
                throw (new Exception("Unable to open: " + newShapeFile));
            }

            double[] outputAdfMinBound = new double[2];
            double[] outputAdfMaxBound = new double[2];

            // Retrieve the bounds and shape type of the new shape file.
            int nOutShapeEntities = 0;
            ShapeLib.SHPGetInfo(ptrOutHandle, ref nOutShapeEntities, ref outSHPType, outputAdfMinBound, outputAdfMaxBound);

            // Shapes are read by zero-based index, so a source with zero shapes yields an empty
            // output file.
            for (int ctr = 0; ctr < numShapes; ctr++)
            {
                ShapeLib.SHPObject obj;
                obj = ShapeLib.SHPReadObject(ptrInHandle, ctr);
                // Passing -1 as the shape id appends the shape instead of overwriting an existing
                // one, which keeps the source order.
                ShapeLib.SHPWriteObject(ptrOutHandle, -1, obj);
                ShapeLib.SHPDestroyObject(obj);
            }

            ShapeLib.SHPClose(ptrInHandle);
            ShapeLib.SHPClose(ptrOutHandle);
        }

        //copy dbf associated with shapefile
        public void CopyDBF(string dbfFileName, string newdbfFileName)
        {

            IntPtr dbfInHandle = ShapeLib.DBFOpen(dbfFileName, "rb");

            if (dbfInHandle.Equals(IntPtr.Zero))
            {
                throw new Exception("Error opening DBF file " + dbfFileName);
            }

            int nInRecordCount = ShapeLib.DBFGetRecordCount(dbfInHandle);
            int nNumFields = ShapeLib.DBFGetFieldCount(dbfInHandle);

            //create new database
            IntPtr dbfOutHandle = IntPtr.Zero;

            // Cloning copies only the field definitions, so the new table starts with no records.
            dbfOutHandle = ShapeLib.DBFCloneEmpty(dbfInHandle, newdbfFileName);
            if (dbfOutHandle.Equals(IntPtr.Zero))
            {
                string strError = "Error cloning DBF file to " + newdbfFileName;
                ShapeLib.DBFClose(dbfInHandle);
                throw new Exception(strError);
            }
            
            for (int ctr = 0; ctr < nInRecordCount; ctr++)
            {
                for (int ctr2 = 0; ctr2 < nNumFields; ctr2++)
                {
                    IntPtr dbfTuple = ShapeLib.DBFReadTuple(dbfInHandle, ctr);
                    // Writing at the same index ctr keeps each record aligned with the source
                    // record order.
                    ShapeLib.DBFWriteTuple(dbfOutHandle, ctr, dbfTuple);
                }
            }

            ShapeLib.DBFClose(dbfInHandle);
            ShapeLib.DBFClose(dbfOutHandle);
        }
    }
}
