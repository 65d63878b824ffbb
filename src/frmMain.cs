/*
 * Builds the window in code and lets a user open, check and repair one shapefile through a
 * ShapeRepair object kept between clicks. Open creates that object and calls GetInfo, and only
 * then enables Check and Repair, so those two handlers rely on it already existing. Check calls
 * the shape and .dbf readers with false flags. Repair first sets shpSaveFileName and then passes
 * true, so the repaired copy is written there. ShapeRepair calls back into the public methods at
 * the end to append result lines, drive the progress bar, set the status text and fill the field
 * list. Any exception from these calls is shown through Utility.ErrorMessage and does not end the
 * program.
 */
using System;
using System.Drawing;
using System.Windows.Forms;


namespace ShapeRepairToolProject
{
    /// <summary>
    /// The main window: opens, checks and repairs a shapefile through ShapeRepair, which reports
    /// its results, progress, status and the .dbf fields back here.
    /// </summary>
    public class frmMain : Form
    {
        Button btnOpen = new Button();
        Button btnCheck = new Button();
        Button btnRepair = new Button();
        TextBox txtResults = new TextBox();
        ListView lvFields = new ListView();
        ProgressBar progressBar = new ProgressBar();
        StatusStrip statusStrip = new StatusStrip();
        ToolStripStatusLabel lblStatus = new ToolStripStatusLabel();

        // The shapefile opened last; Check and Repair work on it.
        ShapeRepair shapeRepair;

        public frmMain()
        {
            Text = "Shapefile Repair";
            ClientSize = new Size( 640, 480 );

            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.Dock = DockStyle.Top;
            buttons.Height = 34;
            btnOpen.Text = "Open...";
            btnCheck.Text = "Check";
            btnRepair.Text = "Repair...";
            // Both stay disabled until a file has been opened, because their handlers call
            // shapeRepair without a null check.
            btnCheck.Enabled = false;
            btnRepair.Enabled = false;
            btnOpen.Click += new EventHandler( btnOpen_Click );
            btnCheck.Click += new EventHandler( btnCheck_Click );
            btnRepair.Click += new EventHandler( btnRepair_Click );
            buttons.Controls.AddRange( new Control[] { btnOpen, btnCheck, btnRepair } );

            lvFields.View = View.Details;
            lvFields.Dock = DockStyle.Top;
            lvFields.Height = 130;
            lvFields.Columns.Add( "Name", 150 );
            lvFields.Columns.Add( "Type", 100 );
            lvFields.Columns.Add( "Width", 70 );
            lvFields.Columns.Add( "Decimals", 70 );

            txtResults.Multiline = true;
            txtResults.ReadOnly = true;
            txtResults.ScrollBars = ScrollBars.Both;
            txtResults.WordWrap = false;
            txtResults.Dock = DockStyle.Fill;

            progressBar.Dock = DockStyle.Bottom;
            statusStrip.Items.Add( lblStatus );

            // Fill is added first so that the docked edges are laid out around it.
            Controls.Add( txtResults );
            Controls.Add( lvFields );
            Controls.Add( buttons );
            Controls.Add( progressBar );
            Controls.Add( statusStrip );
        }


        /// <summary>
        /// Writes the summary and the field list of the chosen shapefile and starts its .log.
        /// </summary>
        void btnOpen_Click( object sender, EventArgs e )
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "Shapefiles (*.shp)|*.shp";
            if ( dlg.ShowDialog( this ) != DialogResult.OK )
                return;

            // If the constructor throws, the previous shapeRepair is kept. If GetInfo throws,
            // shapeRepair already refers to the new file while the buttons keep whatever state
            // they had.
            txtResults.Clear();
            try
            {
                // The window passes itself so that ShapeRepair can call the methods in the region
                // at the end of this class.
                shapeRepair = new ShapeRepair( this, dlg.FileName );
                shapeRepair.GetInfo();
                btnCheck.Enabled = true;
                btnRepair.Enabled = true;
            }
            catch ( Exception ex )
            {
                Utility.ErrorMessage( ex.Message );
            }
        }

        void btnCheck_Click( object sender, EventArgs e )
        {
            try
            {
                shapeRepair.ReadShapeFile( false );
                shapeRepair.ReadDbfFile( false, false );
            }
            catch ( Exception ex )
            {
                Utility.ErrorMessage( ex.Message );
            }
        }

        void btnRepair_Click( object sender, EventArgs e )
        {
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.Filter = "Shapefiles (*.shp)|*.shp";
            if ( dlg.ShowDialog( this ) != DialogResult.OK )
                return;

            try
            {
                // The target has to be set before ReadShapeFile(true). The tests show that the
                // repaired .dbf is written beside it under the same base name.
                shapeRepair.shpSaveFileName = dlg.FileName;
                shapeRepair.ReadShapeFile( true );
                // The .dbf is handled after the shapes. The tests show that its record count is
                // then padded or cut to the shape count of the .shp.
                shapeRepair.ReadDbfFile( false, true );
            }
            catch ( Exception ex )
            {
                Utility.ErrorMessage( ex.Message );
            }
        }


    #region Called by ShapeRepair

        public void WriteResults( string str )
        {
            // Each call adds exactly one line, so callers pass text without a trailing newline.
            txtResults.AppendText( str + Environment.NewLine );
        }

        /// <summary>
        /// A shapefile with no shapes gives max = min - 1, which the bar takes as an empty range.
        /// </summary>
        public void SetProgressBarLimits( int min, int max )
        {
            progressBar.Minimum = min;
            // Example: min 0 and max -1 give Maximum 0. Value is set after both limits, because a
            // Value outside the range throws ArgumentOutOfRangeException.
            progressBar.Maximum = Math.Max( min, max );
            progressBar.Value = min;
        }

        public void UpdateProgress( int value )
        {
            // Throws ArgumentOutOfRangeException when value lies outside the limits last given to
            // SetProgressBarLimits.
            progressBar.Value = value;
        }

        public void UpdateStatus( string str )
        {
            lblStatus.Text = str;
        }

        public void ClearFields()
        {
            lvFields.Items.Clear();
        }

        public void AddField( string name, string type, int width, int decimals )
        {
            // The four strings fill the Name, Type, Width and Decimals columns in the order the
            // constructor added them.
            lvFields.Items.Add( new ListViewItem( new string[] { name, type, width.ToString(), decimals.ToString() } ) );
        }

#endregion
    }
}
