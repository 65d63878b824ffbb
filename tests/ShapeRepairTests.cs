/*
 * Runs the repair workflow against real files. Each test gets its own temporary folder, copies
 * fixtures from the data folder beside the test binary into it under a chosen base name, and
 * drives ShapeRepair with a new frmMain in the order the window's buttons use. The Repair helper
 * rebuilds the Open-then-Repair sequence: GetInfo, then shpSaveFileName, then ReadShapeFile, then
 * ReadDbfFile. Assertions either read the .log written beside the input or reopen the written
 * files through the ShapeLib bindings. Dispose deletes the folder together with everything the
 * test wrote.
 */
using System;
using System.IO;
using MapTools;
using Xunit;

namespace ShapeRepairToolProject.Tests
{
    public class ShapeRepairTests : IDisposable
    {
        /// <summary>
        /// A random name under the system temp folder, so each test instance, which xUnit creates
        /// once per test, has its own folder.
        /// </summary>
        readonly string dir = Path.Combine( Path.GetTempPath(), Path.GetRandomFileName() );

        public ShapeRepairTests()
        {
            Directory.CreateDirectory( dir );
        }

        public void Dispose()
        {
            // Recursive, so copied fixtures, outputs and logs are removed together.
            Directory.Delete( dir, true );
        }

        // Copies files of tests/data into the temporary folder as name.*; returns name.shp there.
        string Data( string name, params string[] files )
        {
            foreach ( string file in files )
                File.Copy( Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "data", file ),
                    Path.Combine( dir, name + Path.GetExtension( file ) ) );
            return Path.Combine( dir, name + ".shp" );
        }

        // Opens the shapefile as the window's Open does, then runs its Repair into fixed.shp.
        string Repair( string shpFileName )
        {
            // frmMain serves only as the callback target and is never shown.
            ShapeRepair repair = new ShapeRepair( new frmMain(), shpFileName );
            repair.GetInfo();
            repair.shpSaveFileName = Path.Combine( dir, "fixed.shp" );
            repair.ReadShapeFile( true );
            repair.ReadDbfFile( false, true );
            return repair.shpSaveFileName;
        }

        [Fact]
        public void CopyShpCopiesEveryShapeInOrder()
        {
            string shp = Data( "good", "good.shp", "good.shx" );
            new shapelibTest().CopyShp( shp, Path.Combine( dir, "copy.shp" ) );

            // Byte equality of both the .shp and the .shx means the copy kept the header, every
            // shape and their order.
            Assert.Equal( File.ReadAllBytes( shp ), File.ReadAllBytes( Path.Combine( dir, "copy.shp" ) ) );
            Assert.Equal( File.ReadAllBytes( Path.ChangeExtension( shp, ".shx" ) ), File.ReadAllBytes( Path.Combine( dir, "copy.shx" ) ) );
        }

        [Fact]
        public void CopyDbfCopiesEveryRecord()
        {
            Data( "good", "good.dbf" );
            new shapelibTest().CopyDBF( Path.Combine( dir, "good.dbf" ), Path.Combine( dir, "copy.dbf" ) );

            Assert.Equal( File.ReadAllBytes( Path.Combine( dir, "good.dbf" ) ), File.ReadAllBytes( Path.Combine( dir, "copy.dbf" ) ) );
        }

        [Fact]
        public void OpenLogsCountTypeAndFields()
        {
            string shp = Data( "good", "good.shp", "good.shx", "good.dbf" );
            // GetInfo writes name.log beside the .shp. The asserted lines come from good's three
            // PolyLine shapes and its .dbf fields.
            new ShapeRepair( new frmMain(), shp ).GetInfo();

            string log = File.ReadAllText( Path.ChangeExtension( shp, ".log" ) );
            Assert.Contains( "Number Entries: 3", log );
            Assert.Contains( "ShapeType: PolyLine", log );
            Assert.Contains( "Field 0: NAME, type String 10, 0", log );
            Assert.Contains( "Field 2: VAL, type Double 8, 2", log );
            Assert.Contains( "0 errors found in DBF file", log );
        }

        // broken: shape 1 is dropped (its index points past the end of the .shp), the others are
        // PolyLines under a Polygon header, and the .dbf has 2 records for 3 shapes.
        [Fact]
        public void CheckCountsDroppedAndMislabelledShapesAndShortDbf()
        {
            string shp = Data( "broken", "broken.shp", "broken.shx", "broken.dbf" );
            ShapeRepair repair = new ShapeRepair( new frmMain(), shp );
            repair.GetInfo();

            // ReadShapeFile returns the error count: the dropped shape 1 plus the two PolyLines
            // under a Polygon header make 3.
            Assert.Equal( 3, repair.ReadShapeFile( false ) );
            // The single .dbf error is the record count, 2 records against 3 shapes.
            Assert.Equal( 1, repair.ReadDbfFile( false, false ) );
            string log = File.ReadAllText( Path.ChangeExtension( shp, ".log" ) );
            Assert.Contains( "Null Shape object at shape 1", log );
            Assert.Contains( "Shape type (PolyLine) mismatch (Polygon) at shape 2", log );
            Assert.Contains( "3 errors found in SHP file", log );
            Assert.Contains( "DBF number of records (2) does not match SHP file (3)", log );
            Assert.Contains( "1 errors found in DBF file", log );
        }

        [Fact]
        public void RepairWritesOneRecordPerShapeOfTheHeaderTypeAndPadsDbf()
        {
            string fixedShp = Repair( Data( "broken", "broken.shp", "broken.shx", "broken.dbf", "broken.prj" ) );

            // Reads the repaired file back through the bindings. Each object is destroyed once its
            // type has been copied out.
            IntPtr hShp = ShapeLib.SHPOpen( fixedShp, "rb" );
            int nEntities = 0;
            ShapeLib.ShapeType shapeType = ShapeLib.ShapeType.NullShape;
            ShapeLib.SHPGetInfo( hShp, ref nEntities, ref shapeType, null, null );
            ShapeLib.ShapeType[] types = new ShapeLib.ShapeType[ nEntities ];
            for ( int i = 0; i < nEntities; i++ )
            {
                ShapeLib.SHPObject obj = ShapeLib.SHPReadObject( hShp, i );
                types[ i ] = obj.shpType;
                ShapeLib.SHPDestroyObject( obj );
            }
            ShapeLib.SHPClose( hShp );
            Assert.Equal( ShapeLib.ShapeType.Polygon, shapeType );
            // The dropped shape keeps its place as a NullShape record, so the count stays 3. The
            // PolyLines are written as Polygons to match the header.
            Assert.Equal( new[] { ShapeLib.ShapeType.Polygon, ShapeLib.ShapeType.NullShape, ShapeLib.ShapeType.Polygon }, types );

            IntPtr hDbf = ShapeLib.DBFOpen( Path.ChangeExtension( fixedShp, ".dbf" ), "rb" );
            Assert.Equal( 3, ShapeLib.DBFGetRecordCount( hDbf ) );
            // Record 1 keeps its original value, and the missing record 2 is added with a null
            // field.
            Assert.Equal( "beta", ShapeLib.DBFReadStringAttribute( hDbf, 1, 0 ) );
            Assert.Equal( 1, ShapeLib.DBFIsAttributeNULL( hDbf, 2, 0 ) );
            ShapeLib.DBFClose( hDbf );
            // The .prj beside the input is carried over to the output name.
            Assert.True( File.Exists( Path.ChangeExtension( fixedShp, ".prj" ) ) );
        }

        [Fact]
        public void RepairTruncatesDbfToTheShapeCount()
        {
            // A .dbf named long is paired with good's three shapes, and Repair cuts it to that
            // count.
            string fixedShp = Repair( Data( "long", "good.shp", "good.shx", "long.dbf" ) );

            IntPtr hDbf = ShapeLib.DBFOpen( Path.ChangeExtension( fixedShp, ".dbf" ), "rb" );
            Assert.Equal( 3, ShapeLib.DBFGetRecordCount( hDbf ) );
            ShapeLib.DBFClose( hDbf );
        }

        [Fact]
        public void CheckOfAShapefileWithNoShapesFindsNoErrors()
        {
            string shp = Path.Combine( dir, "empty.shp" );
            // Creating and closing at once leaves a .shp and .shx with a header and no shapes. No
            // .dbf exists, and ReadShapeFile runs here without GetInfo.
            ShapeLib.SHPClose( ShapeLib.SHPCreate( shp, ShapeLib.ShapeType.Point ) );

            Assert.Equal( 0, new ShapeRepair( new frmMain(), shp ).ReadShapeFile( false ) );
        }

        // The window shows these exceptions in an error box.
        [Fact]
        public void MissingDbfAndUncreatableTargetThrow()
        {
            string shp = Data( "nodbf", "good.shp", "good.shx" );
            ShapeRepair repair = new ShapeRepair( new frmMain(), shp );
            // GetInfo needs the .dbf, and its absence is reported with the full expected path.
            Exception ex = Assert.Throws<Exception>( () => repair.GetInfo() );
            Assert.Equal( "Error opening DBF file " + Path.ChangeExtension( shp, ".dbf" ), ex.Message );

            repair.shpSaveFileName = Path.Combine( dir, "missing", "fixed.shp" );
            // The target folder does not exist, so creating fixed.shp fails and
            // ReadShapeFile(true) throws.
            ex = Assert.Throws<Exception>( () => repair.ReadShapeFile( true ) );
            Assert.Contains( "can't be overwritten", ex.Message );
        }
    }
}
