/*
 * Checks a shapefile and its attribute table for defects and can write a repaired copy, reporting
 * each finding both to the form's results view and to a log file beside the source. GetInfo reads
 * the shape header into the count, type and bounds fields, then reads the DBF field list.
 * ReadShapeFile walks every shape, counting null shapes, id mismatches and type mismatches, and
 * can write corrected shapes to a new file. ReadDbfFile reads the field types into fieldTypes and,
 * unless only the header is wanted, hands the open table to ReadDbfRecords, which copies records
 * and cuts or pads them to the shape count. The DBF checks compare against _nEntities, so a shape
 * header read should come first, and ReadDbfRecords depends on the log and the field types that
 * ReadDbfFile has just set up.
 */
using System;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;
using MapTools;
using static MapTools.ShapeLib;


namespace ShapeRepairToolProject
{
    public class ShapeRepair
    {
        /// <summary>
        /// Receives results, progress and the field list; WriteLog writes through it, so it must be
        /// set before any read method runs.
        /// </summary>
        frmMain pForm;
        
 // Log file
        string logFileName;
        /// <summary>
        /// Opened at the start and closed at the end of each public read; it stays null until the
        /// first OpenLogFile call.
        /// </summary>
        StreamWriter logStreamWriter;

        
 // Shp File
        string _shpFileName;
        /// <summary>
        /// Target path for the repaired copy; the new .dbf and .prj names are derived from it by
        /// changing the extension.
        /// </summary>
        string _shpSaveFileName;
        /// <summary>
        /// Filled by SHPGetInfo and used as the reference count when the DBF record count is
        /// checked or adjusted.
        /// </summary>
        int _nEntities;
        ShapeType _shapeType;
        /// <summary>
        /// Both arrays have four entries filled by SHPGetInfo; only the first two are written to
        /// the log.
        /// </summary>
        double[] _minBounds = new double[4];
        double[] _maxBounds = new double[4];

  // Dbf File
        int _dbfRecCount;
        int _dbfFieldCount;


        /// <summary>
        /// Rebuilt by each ReadDbfFile call and indexed by field number in ReadDbfRecords, so it
        /// must describe the same table that is passed there.
        /// </summary>
        DBFFieldType[] fieldTypes;

        public string shpFileName
        {
            get { return _shpFileName; }
            set { _shpFileName = value; }
        }

        public string shpSaveFileName
        {
            get { return _shpSaveFileName; }
            set { _shpSaveFileName = value; }
        }

        public int nEntities
        {
            get { return _nEntities; }
        }

        public ShapeType shapeType
        {
            get { return _shapeType; }
        }


        /// <summary>
        /// Returns the stored array itself, so a caller's changes alter the bounds this object
        /// holds.
        /// </summary>
        public double[] minBounds
        {
            get { return _minBounds; }
        }

        public double[] maxBounds
        {
            get { return _maxBounds; }
        }

        public int dbfRecCount
        {
            get { return _dbfRecCount; }
        }

        public int dbfFieldCount
        {
            get { return _dbfFieldCount; }
        }



        /// <summary>
        /// init runs first because it sets pForm and _shpFileName to null; running it after the two
        /// assignments would wipe them.
        /// </summary>
        public ShapeRepair( frmMain frm, string filename )
        {
            init();
            _shpFileName = filename;
            pForm = frm;
        }

        /// <summary>
        /// Leaves _shpSaveFileName, _shapeType, fieldTypes and the log writer as they are.
        /// </summary>
        public void init()
        {
            pForm = null;
            _shpFileName = null;
            _nEntities = 0;
            _minBounds = new double[4];
            _maxBounds = new double[4];
            _dbfRecCount = 0;
            _dbfFieldCount = 0;

        }


    #region Logging 

        void OpenLogFile( bool forAppend )
        {
            // The catch absorbs the failure from calling Close while no writer has been opened
            // yet.
            try
            {
                logStreamWriter.Close();
            }
            catch ( Exception )
            {}

            // The log sits beside the shapefile, for example roads.shp logs to roads.log.
            logFileName = Path.ChangeExtension( _shpFileName, ".log" );

            // GetInfo starts a fresh log with false; every other call appends, so one session's
            // output builds up in a single file.
            if ( forAppend )
                this.logStreamWriter = File.AppendText( logFileName );
            else
                this.logStreamWriter = File.CreateText( logFileName );
        }

        void CloseLogFile()
        {
            logStreamWriter.Close();
        }

        /// <summary>
        /// Both the form and an open log writer are needed here; calling it outside an OpenLogFile
        /// and CloseLogFile pair fails.
        /// </summary>
        public void WriteLog( string str )
        {
            pForm.WriteResults( str );
            logStreamWriter.WriteLine( str );
        }

#endregion

        public void GetInfo()
        {
            // The log is truncated here, then closed before the DBF read reopens it in append
            // mode, because ReadDbfFile manages its own log session.
            OpenLogFile( false );

            IntPtr hShp = ShapeLib.SHPOpen( _shpFileName, "rb" );
            ShapeLib.SHPGetInfo( hShp, ref _nEntities, ref _shapeType, _minBounds, _maxBounds );
            ShapeLib.SHPClose( hShp );
            WriteLog( "Number Entries: " + nEntities );
            WriteLog( "ShapeType: " + shapeType );
            WriteLog( "Min XY: " + _minBounds[0] + ", " + _minBounds[1] );
            WriteLog( "Max XY: " + _maxBounds[0] + ", " + _maxBounds[1] );

            CloseLogFile();

            // Only the DBF header is read, and the record count is checked against the _nEntities
            // just loaded.
            ReadDbfFile( true, false );
        }


#region methods from the C SHP Library




/************************************************************************/
/*                            _SHPWriteNullShape                        */
/************************************************************************/
/// <summary>
/// Writes a null shape to the shape file.
/// </summary>
/// <param name="hShpNew"></param>
        void WriteNullShape( IntPtr hShpNew )
        {
            // A null placeholder is appended (index -1) so that later shapes keep the same record
            // numbers as in the source; the object is freed once written.
            SHPObject pShp;

            pShp = ShapeLib.SHPCreateSimpleObject( ShapeType.NullShape, 0, null, null, null );
            ShapeLib.SHPWriteObject( hShpNew, -1, pShp );
            ShapeLib.SHPDestroyObject( pShp );
        }




        /// <summary>
        /// Copies the unmanaged part and vertex arrays into managed arrays and builds a new object
        /// from them. A single-part shape goes through SHPCreateSimpleObject, which is given X, Y
        /// and Z only; shapes with more parts keep the id, part starts, part types and M values.
        /// </summary>
        SHPObject CloneShapeObject( SHPObject pShpObj )
        {
            // Have to extract and convert all arrays based on the API test program in c#
            int[] paPartStart = new int[ pShpObj.nParts ];
            Marshal.Copy( pShpObj.paPartStart, paPartStart, 0, pShpObj.nParts );

            
            int[] paPartTypeInt = new int[ pShpObj.nParts ];
            PartType[] paPartType = new PartType[ pShpObj.nParts ];
            // Part types are copied as raw ints and then cast to PartType one by one.
            Marshal.Copy( pShpObj.paPartType, paPartTypeInt, 0, pShpObj.nParts );
            for ( int i = 0; i < pShpObj.nParts; i++ )
                paPartType[ i ] = (PartType) paPartTypeInt[ i ];

            double[] padfX = new double[ pShpObj.nVertices ];
            Marshal.Copy( pShpObj.padfX, padfX, 0, pShpObj.nVertices );
            
            double[] padfY = new double[ pShpObj.nVertices ];
            Marshal.Copy( pShpObj.padfY, padfY, 0, pShpObj.nVertices );
            
            double[] padfZ = new double[ pShpObj.nVertices ];
            Marshal.Copy( pShpObj.padfZ, padfZ, 0, pShpObj.nVertices );
            
            double[] padfM = new double[ pShpObj.nVertices ];
            Marshal.Copy( pShpObj.padfM, padfM, 0, pShpObj.nVertices );


            SHPObject pShpObjNew = null;
            if ( pShpObj.nParts == 1 )
                pShpObjNew = ShapeLib.SHPCreateSimpleObject( pShpObj.shpType, pShpObj.nVertices,
                    padfX, padfY, padfZ );
            else
                pShpObjNew = ShapeLib.SHPCreateObject( pShpObj.shpType, pShpObj.nShapeId,
                    pShpObj.nParts, paPartStart, paPartType, pShpObj.nVertices,
                    padfX, padfY, padfZ, padfM );

            return pShpObjNew;
            
        }


        /// <summary>
        /// Produces five header lines plus one line per part and one "x, y, z, m" line per vertex;
        /// a shape with one part and two vertices gives eight lines.
        /// </summary>
        string ShapeObject_ToString( SHPObject pShpObj )
        { 
            // Have to extract and convert all arrays based on the API test program in c#
            int[] paPartStart = new int[ pShpObj.nParts ];
            Marshal.Copy( pShpObj.paPartStart, paPartStart, 0, pShpObj.nParts );

            
            int[] paPartTypeInt = new int[ pShpObj.nParts ];
            PartType[] paPartType = new PartType[ pShpObj.nParts ];
            Marshal.Copy( pShpObj.paPartType, paPartTypeInt, 0, pShpObj.nParts );
            for ( int i = 0; i < pShpObj.nParts; i++ )
                paPartType[ i ] = (PartType) paPartTypeInt[ i ];

            double[] padfX = new double[ pShpObj.nVertices ];
            Marshal.Copy( pShpObj.padfX, padfX, 0, pShpObj.nVertices );
            
            double[] padfY = new double[ pShpObj.nVertices ];
            Marshal.Copy( pShpObj.padfY, padfY, 0, pShpObj.nVertices );
            
            double[] padfZ = new double[ pShpObj.nVertices ];
            Marshal.Copy( pShpObj.padfZ, padfZ, 0, pShpObj.nVertices );
            
            double[] padfM = new double[ pShpObj.nVertices ];
            Marshal.Copy( pShpObj.padfM, padfM, 0, pShpObj.nVertices );


            string str = "";
            string lf = System.Environment.NewLine;
            str = "Shape Type: " + pShpObj.shpType + lf;
            str += "Shape ID: " + pShpObj.nShapeId + lf;
            str += "nParts: " + pShpObj.nParts + lf;
            for ( int i = 0; i < pShpObj.nParts; i++ )
                str += " paPartStart: " + paPartStart[ i ] + ",  paPartType: " + paPartType[ i ] + lf;

            str += "nVertices: " + pShpObj.nVertices + lf;
            for ( int i = 0; i < pShpObj.nVertices; i++ )
                str += padfX[ i ] + ", " + padfY[ i ] + ", " + padfZ[ i ] + ", " + padfM[ i ] + lf;

            return str;
        }




/************************************************************************/
/*                            ReadShapeFile()                           */
/*                                                                      */
/*      Read the .shp file, looking for dropped shapes. If dropped      */
/*      shapes are found, an error is counted and written to            */
/*      logFile.                                                        */
/*                                                                      */
/*      returns: count of errors found                                  */
/************************************************************************/
        public int ReadShapeFile( bool WriteNewShapeFile )
        {
            // Counts every defect found; the caller receives this total.
            int errorCount = 0;

            OpenLogFile( true );

            WriteLog( "Opening shape file " + _shpFileName );
            IntPtr hShp = ShapeLib.SHPOpen( _shpFileName, "rb" );

            WriteLog( "Reading header" );
            // Null bounds arrays mean only the count and type are refreshed, so the stored bounds
            // keep their GetInfo values.
            ShapeLib.SHPGetInfo( hShp, ref _nEntities, ref _shapeType, null, null );

            IntPtr hShpNew = IntPtr.Zero;

            if ( WriteNewShapeFile )
            {
                // The new file is created with the source header's type, which is why every
                // written shape is forced to that type below.
                hShpNew = ShapeLib.SHPCreate( _shpSaveFileName, _shapeType );

                // A zero handle is reported as a file that can't be overwritten; the source is
                // closed, but the log is left for the next OpenLogFile to close.
                if ( hShpNew == IntPtr.Zero )
                {
                    errorCount++;
                    WriteLog( "Shapefile " + _shpSaveFileName + " exists and can't be overwritten" );
                    ShapeLib.SHPClose( hShp );
                    throw new Exception( "Shapefile " + _shpSaveFileName + " exists and can't be overwritten" );
                }

                double[] newMinBounds = new double[2];
                double[] newMaxBounds = new double[2];
                int newEntities = 0;
                ShapeType newShapeType = ShapeType.NullShape;

                ShapeLib.SHPGetInfo( hShpNew, ref newEntities, ref newShapeType, newMinBounds, newMaxBounds );
            }

            // The range matches the zero-based iEnt values passed to UpdateProgress in the loop.
            pForm.SetProgressBarLimits( 0, _nEntities-1 );


            WriteLog( "Reading shapes" );

            int iNewEntityNdx = 0;

            for ( int iEnt = 0; iEnt < _nEntities; iEnt++ )
            {
                SHPObject pObj = ShapeLib.SHPReadObject( hShp, iEnt );
                pForm.UpdateProgress( iEnt );
                // A shape that can't be read is counted, and in write mode replaced by a null
                // placeholder so the new file's numbering stays in step.
                if ( pObj == null )
                {
                    errorCount++;
                    WriteLog( "Null Shape object at shape " + iEnt.ToString() );
                    if ( WriteNewShapeFile )
                        WriteNullShape( hShpNew );
                }
                else
                {
                    // The id is reset to the shape's position; a shape at index 5 that carries id
                    // 7 is logged and written with id 5.
                    if ( pObj.nShapeId != iEnt )
                    {
                        errorCount++;
                        WriteLog( "Shape Id mismatch at shape " + iEnt.ToString() );
                        pObj.nShapeId = iEnt;
                    }


                    // A shape whose type differs from the header is logged and written with the
                    // header type.
                    if ( pObj.shpType != _shapeType )
                    {
                        errorCount++;
                        WriteLog( "Shape type (" + pObj.shpType + ") mismatch (" + _shapeType + ") at shape " + iEnt.ToString() );
                        pObj.shpType = _shapeType;
                    }


                    if ( WriteNewShapeFile )
                    {
                        // Because every source index yields exactly one written record, the
                        // returned index should equal iEnt; a difference closes both shape files
                        // and throws, leaving the log open until the next OpenLogFile closes it.
                        iNewEntityNdx = ShapeLib.SHPWriteObject( hShpNew, -1, pObj );
                        if ( iNewEntityNdx != iEnt )
                        {
                            errorCount++;
                            string str = "Error writing shape, new entity number does not match current shape number";
                            WriteLog( str );
                            ShapeLib.SHPClose( hShp );
                            ShapeLib.SHPClose( hShpNew );
                            throw new Exception( str );
                        }
                    }

                    // Freed only on this branch, since a null read has nothing to free.
                    ShapeLib.SHPDestroyObject( pObj );

                }






            }

            ShapeLib.SHPClose( hShp );
            WriteLog( "Shape file successfully read" );

            // The handle is non-zero only in write mode, after a successful SHPCreate.
            if ( hShpNew != IntPtr.Zero )
            {
                ShapeLib.SHPClose( hShpNew );
                WriteLog( "Shape file successfully written" );

            }

        // Copy Projection file
            if ( WriteNewShapeFile )
            {
                // A projection file is copied only when the source has one and the target doesn't;
                // any failure here is swallowed so the shapes already written still count as a
                // success.
                try
                {

                    FileInfo fiOldPrj = new FileInfo( Path.ChangeExtension( _shpFileName, "prj" ) );
                    if ( fiOldPrj.Exists )
                    {
                        FileInfo fiNewPrj = new FileInfo( Path.ChangeExtension( _shpSaveFileName, "prj" ) );
                        if ( !fiNewPrj.Exists )
                            fiOldPrj.CopyTo( Path.ChangeExtension( _shpSaveFileName, "prj" ) );
                    }
                }
                catch ( Exception )
                {}
            }
            else
                WriteLog( errorCount + " errors found in SHP file" );

            CloseLogFile();

            return errorCount;
        }








/************************************************************************/
/*                             StripFieldType                           */
/*                                                                      */
/*      Remove the FT portion at the start of each field type           */
/************************************************************************/
        string StripFieldType( string fieldTypeName )
        {
            // Drops the first two characters, so "FTString" becomes "String"; names of two
            // characters or fewer are returned unchanged.
            if ( fieldTypeName.Length > 2 )
                return fieldTypeName.Remove( 0, 2 );
            else
                return fieldTypeName;
        }



















/************************************************************************/
/*                              ReadDbfFile()                           */
/************************************************************************/

        public int ReadDbfFile( bool headerOnly, bool WriteNewDbfFile )
        {
            // The open failure throws before returning, so the value returned is 0 or 1 and
            // reflects only the record-count check.
            int errCount = 0;

            OpenLogFile( true );

            pForm.UpdateStatus( "Reading DBF file" );
            string pszDBFFile = Path.ChangeExtension( _shpFileName, ".dbf" );

            IntPtr hDbf = ShapeLib.DBFOpen( pszDBFFile, "rb" );

            // On failure the exception leaves the log open; the next OpenLogFile closes it.
            if ( hDbf.Equals( IntPtr.Zero ) )
            {
                errCount++;
                WriteLog( "Error opening DBF file " + pszDBFFile );
                throw new Exception( "Error opening DBF file " + pszDBFFile );
            }


            _dbfRecCount = ShapeLib.DBFGetRecordCount( hDbf );
            _dbfFieldCount = ShapeLib.DBFGetFieldCount( hDbf );


            // With 120 records and 118 shapes this logs a mismatch; if no shape header was read,
            // _nEntities is 0 and any non-empty table is reported.
            if ( _dbfRecCount != _nEntities )
            {
                errCount++;
                WriteLog( "DBF number of records (" + _dbfRecCount.ToString() + ") does not match SHP file (" + _nEntities.ToString() + ")" );
            }

            int pnWidth = 0; 
            int pnDecimals = 0;


            fieldTypes = new DBFFieldType[ _dbfFieldCount ];
            string[] fieldName = new string[ _dbfFieldCount ];

            WriteLog( "Reading DBF field types" );
            // The form's field list is cleared and then refilled in field order.
            pForm.ClearFields();

            for ( int i = 0; i < _dbfFieldCount; i++ )
            {
                // DBF field names hold at most 11 characters, so a capacity of 12 leaves room for
                // the terminator.
                StringBuilder TempString = new StringBuilder( 12 );

                fieldTypes[i] = ShapeLib.DBFGetFieldInfo( hDbf, i, TempString, ref pnWidth, ref pnDecimals );
                fieldName[i] = TempString.ToString();
                pForm.AddField( fieldName[i], StripFieldType( fieldTypes[ i ].ToString() ), pnWidth, pnDecimals );
                WriteLog( "Field " + i + ": " + fieldName[i] + ", type " + StripFieldType( fieldTypes[ i ].ToString() ) + " " + pnWidth + ", " + pnDecimals );
            }


            // With headerOnly only the field list is read, which is how GetInfo uses it.
            // The source table is closed here, where it was opened, when reading the records fails.
            if ( !headerOnly )
            {
                try
                {
                    ReadDbfRecords( hDbf, WriteNewDbfFile );
                }
                catch ( Exception )
                {
                    ShapeLib.DBFClose( hDbf );
                    throw;
                }
            }

        // Write to the log file
            if ( !WriteNewDbfFile )
                WriteLog( errCount + " errors found in DBF file" );

            pForm.UpdateStatus( "Closing DBF file" );
            // The source table is closed only after ReadDbfRecords has finished with it.
            ShapeLib.DBFClose( hDbf );

            CloseLogFile();

            return errCount;
        }









/* -------------------------------------------------------------------- */
/*  WriteAttribute() - Write an attribute record to a .dbf file.        */
/* -------------------------------------------------------------------- */

        int WriteAttribute( IntPtr hDbf, int iRecord, int iField, DBFFieldType fieldType, object oVal )
        {
            // Returns the library's write result; a field type not listed here writes nothing and
            // returns 0. Only strings map null to a DBF null; for the numeric and logical types
            // Convert turns null into 0 or false.
            int retVal = 0;

            switch ( fieldType )
            {
                case DBFFieldType.FTString :
                    if ( oVal == null )
                        retVal = ShapeLib.DBFWriteNULLAttribute( hDbf, iRecord, iField );
                    else
                        retVal = ShapeLib.DBFWriteStringAttribute( hDbf, iRecord, iField, oVal.ToString() );
                    break;

                case DBFFieldType.FTInteger :
                    retVal = ShapeLib.DBFWriteIntegerAttribute( hDbf, iRecord, iField, Convert.ToInt32( oVal ) );
                    break;

                case DBFFieldType.FTDouble :
                    retVal = ShapeLib.DBFWriteDoubleAttribute( hDbf, iRecord, iField, Convert.ToDouble( oVal ) );
                    break;

                case DBFFieldType.FTLogical :
                    retVal = ShapeLib.DBFWriteLogicalAttribute( hDbf, iRecord, iField, Convert.ToBoolean( oVal ) );
                    break;

            }
        
            return retVal;
        }


        public void ReadDbfRecords( IntPtr hDbf, bool WriteNewDbfFile )
        {
            // Runs inside ReadDbfFile's log session and relies on fieldTypes having been filled
            // from this same hDbf.
            WriteLog( "Reading Attributes" );


            IntPtr hDbfNew = IntPtr.Zero;
            if ( WriteNewDbfFile )
            {
                // A missing save name stops before any output table is created.
                if ( _shpSaveFileName == null )
                {
                    string str = "Save filename is null";
                    WriteLog( str );
                    throw new Exception( str );

                }
                string newDbfFileName = Path.ChangeExtension( _shpSaveFileName, ".dbf" );
                // DBFCloneEmpty gives the new table the source's field layout with no records.
                hDbfNew = ShapeLib.DBFCloneEmpty( hDbf, newDbfFileName );
                if ( hDbfNew.Equals( IntPtr.Zero ) )
                {
                    string str = "Error cloning DBF file to " + newDbfFileName;
                    WriteLog( str );
                    throw new Exception( str );
                }
            }



            // Takes the smaller of the two counts; with 120 records and 118 shapes, 118 records
            // are copied and the truncation is logged.
            int nRecords = _dbfRecCount;
            if ( _nEntities < _dbfRecCount )
            {
                nRecords = _nEntities;
                WriteLog( "Truncating DBF file to " + nRecords + " records, it was " + _dbfRecCount );
            }



            int iRecord;

            for ( iRecord = 0; iRecord < nRecords; iRecord++ )
            {

                for ( int iField = 0; iField < _dbfFieldCount; iField++ )
                {
                    DBFFieldType fieldType = fieldTypes[ iField ];
                    object oVal = null;

                    switch ( fieldType )
                    {

                        case DBFFieldType.FTString :

                            // A value is read only when the attribute is not null (the call
                            // returns 0); otherwise oVal stays null and WriteAttribute writes a
                            // DBF null.
                            if ( ShapeLib.DBFIsAttributeNULL( hDbf, iRecord, iField ) == 0 )
                            {
                                oVal = ShapeLib.DBFReadStringAttribute( hDbf, iRecord, iField );
                            }
                            break;

                        case DBFFieldType.FTInteger :
                            oVal = ShapeLib.DBFReadIntegerAttribute( hDbf, iRecord, iField );
                            break;

                        case DBFFieldType.FTDouble :
                            oVal = ShapeLib.DBFReadDoubleAttribute( hDbf, iRecord, iField );
                            break;

                        case DBFFieldType.FTLogical :
                            oVal = ShapeLib.DBFReadLogicalAttribute( hDbf, iRecord, iField );
                            break;
                        // Any other field type leaves oVal null, and WriteAttribute writes nothing
                        // for it.
                        default :
                            break;

                    }
                    if ( WriteNewDbfFile )
                        WriteAttribute( hDbfNew, iRecord, iField, fieldType, oVal );
                }



            }

            // After the loop iRecord equals nRecords, the number of records copied.
            WriteLog( iRecord + " records read" );



            // Pads the new table up to the shape count; with 115 records and 118 shapes, three
            // all-null records are added and "118 records written" is logged. After truncation the
            // difference is 0 and no padding runs.
            if ( hDbfNew != IntPtr.Zero )
            {
                WriteLog( "Writing " + (_nEntities - nRecords ) + " additional DBF records" );
                for ( iRecord = nRecords; iRecord < _nEntities; iRecord++ )
                {
                    for ( int iField = 0; iField < _dbfFieldCount; iField++ )
                    {
                        ShapeLib.DBFWriteNULLAttribute( hDbfNew, iRecord, iField );
                    }
                }



                // Only the new table is closed here; the source handle belongs to ReadDbfFile.
                ShapeLib.DBFClose( hDbfNew );
                WriteLog( iRecord + " records written" );
            }




        }





#endregion
}




}
