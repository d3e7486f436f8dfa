/*
 * Shows the files of a folder in a DataGridView, one row per file, with a hand-painted name column
 * that carries the file's shell icon. When the control is created at runtime, CreateColumns builds
 * the columns from the boolean options, and PopulateRows then fills the rows from DirectoryPath in
 * Automatic mode, keeping only files that pass the extension filter. Each row keeps an AIRowInfo
 * in its Tag holding its FileInfo and icon, and the remove, get, paint and sort methods all read
 * that Tag back. Type names and icons come from the shell through the SHGetFileInfo declarations
 * in WinAPI. Column options take effect only when the control is created, while RefreshView
 * rereads the folder and the filter at any time.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.IO;
using System.ComponentModel;

namespace AlviMex
{
    /// <summary>
    /// Gives the control its toolbox image, loaded from the resource named here next to the
    /// AIFileGridView type.
    /// </summary>
    [global::System.Drawing.ToolboxBitmap(typeof(AlviMex.AIFileGridView), "AIFileGridView3.bmp")]
    public class AIFileGridView : System.Windows.Forms.DataGridView
    {
        #region GridSettings Enum
        /// <summary>
        /// None shows every file. Custom keeps only the extensions listed in FileTypes, and
        /// AcceptedFileType still lets everything through while that list is null or empty.
        /// </summary>
        public enum AIFileFilter
        {
            None,
            Custom
        }

        /// <summary>
        /// In Automatic mode PopulateRows reads DirectoryPath. In Manual mode PopulateRows returns
        /// at once, so rows come only from the AddFileItem overloads.
        /// </summary>
        public enum AIFileMode
        {
            Automatic,
            Manual
        }

        /// <summary>
        /// Units for FormatSize. With lowest, the value is divided by 1024 until it is no longer
        /// above 1024, and the unit is chosen from the number of divisions.
        /// </summary>
        public enum AIFileSizes
        {
            lowest,
            bytes,
            KB,
            MB,
            GB
        }
        #endregion

        #region Private Variable declarations

        /// <summary>
        /// While this is empty, PopulateRows adds no rows.
        /// </summary>
        private string _directoryPath = "";
        private bool _useLastModifiedColumn = true;
        private bool _useFileTypeColumn = true;
        private bool _showFileExtension = true;
        private bool _useFileSizeColumn = true;
        private bool _useFileNameColumnShading = true;
        private AIFileFilter _FileFilter;
        /// <summary>
        /// Created empty by the constructor and filled by the designer through the Content
        /// serialization on FileTypes. Null or empty means no filtering.
        /// </summary>
        private List<AIFileType> _FileTypes;
        private AIFileMode _FileMode;

        #endregion

        #region Custom Properties

        /// <summary>
        /// Setting this does not reload the grid. After the control is created, RefreshView must be
        /// called to show the new folder.
        /// </summary>
        [Category("File View Options"),
        Description("The directory path to pull files from")]
        public string DirectoryPath
        {
            get { return this._directoryPath; }
            set { this._directoryPath = value; }
        }

        [Category("File View Options"),
        DefaultValue(AIFileFilter.None),
        Description("Whether to filter the files shown by file type (e.g. XML, BMP). Custom is used in combination with the AIFileTypes property")]
        public AIFileFilter FileFilter
        {
            get { return this._FileFilter; }
            set { this._FileFilter = value; }
        }

        /// <summary>
        /// The setter can store null, and AcceptedFileType treats null the same as an empty list.
        /// </summary>
        [Category("File View Options"),
        DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Content),
        Description("The file types to filter by. Only used when FileFilter is set to Custom.")]
        public List<AIFileType> FileTypes
        {
            get { return this._FileTypes; }
            set { this._FileTypes = value; }
        }

        [Category("File View Options"),
        DefaultValue(AIFileMode.Automatic),
        Description("Select Automatic to instruct AIFileGridView to populate rows based on the DirectoryPath property OR select manual to add files programatically")]
        public AIFileMode FileMode
        {
            get { return this._FileMode; }
            set { this._FileMode = value; }
        }

        /// <summary>
        /// Read only by CreateColumns, which runs when the control is created, so a later change
        /// does not add or remove the column. The same holds for the other column and shading
        /// flags.
        /// </summary>
        [Category("File View Options"),
        DefaultValue(true),
        Description("Whether to show the Last Modified column")]
        public bool UseLastModifiedColumn
        {
            get { return this._useLastModifiedColumn; }
            set { this._useLastModifiedColumn = value; }
        }

        [Category("File View Options"),
        DefaultValue(true),
        Description("Whether to show the File Type column")]
        public bool UseFileTypeColumn
        {
            get { return this._useFileTypeColumn; }
            set { this._useFileTypeColumn = value; }
        }

        /// <summary>
        /// Read by AddCellData for each row it fills, so a change affects only rows added
        /// afterwards.
        /// </summary>
        [Category("File View Options"),
        DefaultValue(true),
        Description("Whether to show the file extension in the File Name column")]
        public bool ShowFileExtension
        {
            get { return this._showFileExtension; }
            set { this._showFileExtension = value; }
        }

        [Category("File View Options"),
        DefaultValue(true),
        Description("Whether to show the File Size column")]
        public bool UseFileSizeColumn
        {
            get { return this._useFileSizeColumn; }
            set { this._useFileSizeColumn = value; }
        }

        [Category("File View Options"),
        DefaultValue(true),
        Description("Whether to paint a gray backcolor for the File Name column")]
        public bool UseFileNameColumnShading
        {
            get { return this._useFileNameColumnShading; }
            set { this._useFileNameColumnShading = value; }
        }
        #endregion

        #region Control Constructor

        public AIFileGridView()
        {
            // The field has no initializer, so this test always passes and every control starts
            // with an empty list that does no filtering.
            if (this._FileTypes == null) this._FileTypes = new List<AIFileType>();
        }
        #endregion

        #region Overridden Methods

        /// <summary>
        /// In the designer it only sets the grid's look and behaviour. At runtime it builds the
        /// columns and loads the folder.
        /// </summary>
        protected override void OnCreateControl()
        {
            base.OnCreateControl();

            if (DesignMode)
            {
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
                SelectionMode = DataGridViewSelectionMode.FullRowSelect;
                AllowUserToAddRows = false;
                AllowUserToDeleteRows = false;
                EditMode = DataGridViewEditMode.EditProgrammatically;
                AutoGenerateColumns = false;
                this.RowHeadersWidth = 30;
            }
            else
            {
                // Columns must exist before rows are filled, because CreateCells makes one cell
                // per current column and AddCellData writes only into columns that exist.
                this.CreateColumns();
                this.PopulateRows();
            }

        }

        #endregion

        #region Control Methods

        /// <summary>
        /// Rereads DirectoryPath and the filter settings. In Manual mode, or with no existing
        /// directory, it leaves the rows unchanged.
        /// </summary>
        public void RefreshView() {
            this.PopulateRows();
        }

        /// <summary>
        /// Allows an existing FileInfo object to be added to the FileView
        /// </summary>
        public void AddFileItem(FileInfo fileInfo) {
            // A file that does not exist is ignored without an error. The extension filter is not
            // applied here, so any existing file gets a row.
            if (!fileInfo.Exists) return;

            string aType = "";
            DataGridViewRow aRow = new DataGridViewRow();
            // Creates cells that match the grid's current columns, so it relies on CreateColumns
            // having already run.
            aRow.CreateCells(this);

            System.Drawing.Icon aIcon = GetFileIcon(fileInfo.FullName, IconSize.Small, false);
            aType = GetFileType(fileInfo.FullName);

            AddCellData(aRow, fileInfo.Name, aType, fileInfo.LastWriteTime, fileInfo.Length);

            // The painting, sorting, removal and GetAllFiles/GetSelectedFiles code all find the
            // file and icon through this Tag.
            aRow.Tag = new AIRowInfo(fileInfo, aIcon);
            aRow.Resizable = DataGridViewTriState.False;
            Rows.Add(aRow);
        }

        /// <summary>
        /// Allows any file item (not necessarily residing in the Directory Path) to be added.
        /// </summary>
        public void AddFileItem(string fileName) {
            // A relative name is resolved against the process's current directory, as FileInfo
            // does.
            FileInfo aFileInfo = new FileInfo(fileName);

            if (!aFileInfo.Exists) return;

            string aType = "";
            DataGridViewRow aRow = new DataGridViewRow();
            aRow.CreateCells(this);

            System.Drawing.Icon aIcon = GetFileIcon(aFileInfo.FullName, IconSize.Small, false);
            aType = GetFileType(aFileInfo.FullName);

            AddCellData(aRow, aFileInfo.Name, aType, aFileInfo.LastWriteTime, aFileInfo.Length);

            aRow.Tag = new AIRowInfo(aFileInfo, aIcon);
            aRow.Resizable = DataGridViewTriState.False;
            Rows.Add(aRow);
        }

        /// <summary>
        /// An index outside the rows returns false instead of throwing.
        /// </summary>
        public bool RemoveFileItem(int index) {
            if (index >= 0 && index < this.Rows.Count) {
                this.Rows.RemoveAt(index);
                return true;
            } else {
                return false;
            }
        }

        /// <summary>
        /// FileInfo does not override ==, so this is a reference comparison. Only the exact
        /// instance stored in a row's Tag, such as one taken from GetAllFiles, matches, and a new
        /// FileInfo for the same path does not. Only the first matching row is removed.
        /// </summary>
        public bool RemoveFileItem(FileInfo fileInfo) {
            for (int i = 0; i < this.Rows.Count; i++) { 
                if (this.Rows[i].Tag != null) {
                    AIRowInfo rowInfo = (AIRowInfo)this.Rows[i].Tag;
                    if (rowInfo.RowFileInfo == fileInfo) {
                        this.Rows.RemoveAt(i);
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Matches either FileInfo.Name, which includes the extension, or the text shown in the
        /// name cell, which lacks it when ShowFileExtension is false. Both comparisons are ordinal
        /// and case-sensitive, and only the first match is removed.
        /// </summary>
        public bool RemoveFileItem(String fileName) {
            Boolean fileNameColExists = this.Columns.Contains("FileName");
            for (int i = 0; i < this.Rows.Count; i++) {
                if (this.Rows[i].Tag != null) {
                    AIRowInfo rowInfo = (AIRowInfo) this.Rows[i].Tag;
                    if (rowInfo.RowFileInfo.Name == fileName) {
                        this.Rows.RemoveAt(i);
                        return true;
                    } else if (fileNameColExists && ((String) this.Rows[i].Cells["FileName"].Value == fileName)) {
                        this.Rows.RemoveAt(i);
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the files in grid row order and skips rows with no Tag.
        /// </summary>
        public List<FileInfo> GetAllFiles() {
            List<FileInfo> files = new List<FileInfo>();
            for (int i = 0; i < this.Rows.Count; i++) {
                if (this.Rows[i].Tag != null) {
                    AIRowInfo rowInfo = (AIRowInfo)this.Rows[i].Tag;
                    files.Add(rowInfo.RowFileInfo);
                }
            }

            return files;
        }

        /// <summary>
        /// Follows the order of the SelectedRows collection, not the row order. A null Tag casts to
        /// null and is skipped.
        /// </summary>
        public List<FileInfo> GetSelectedFiles() {
            List<FileInfo> files = new List<FileInfo>();
            for (int i = 0; i < this.SelectedRows.Count; i++) {
                AIRowInfo rowInfo = (AIRowInfo)this.SelectedRows[i].Tag;
                if (rowInfo != null) {
                    files.Add(rowInfo.RowFileInfo);
                }
            }

            return files;
        }

        /// <summary>
        /// Example with KB, as AddCellData calls it: 1536000 bytes / 1024 = 1500, shown as "1,500
        /// KB". With lowest, the same value is divided twice to 1.46 and shown as "1.46 MB". Zero
        /// bytes gives "0 KB".
        /// </summary>
        private String FormatSize(double dblSizeInBytes, AIFileSizes SizeRequired) {
            double dblFormattedSize = 0;
            double originalSize = dblSizeInBytes;
            int j = 0;
            String formatStr = "#,##0";
            String suffix = "";

            if (SizeRequired == AIFileSizes.lowest) {
                // loop through and format to the largest size we can
                while (dblSizeInBytes > 1024) {
                    dblSizeInBytes /= 1024;
                    j++;
                }
            }

            switch (SizeRequired)
            {
                case AIFileSizes.lowest:
                    dblFormattedSize = dblSizeInBytes;
                    switch (j) 
                    {
                        case 0:
                            suffix= " bytes";
                            break;
                        case 1:
                            suffix = " KB";
                            // The KB format "0" rounds to a whole number without group separators,
                            // so 1000.6 KB becomes "1001 KB".
                            formatStr = "0";
                            break;
                        case 2:
                            suffix = " MB";
                            formatStr = "F2";
                            break;
                        case 3:
                            suffix = " GB";
                            formatStr = "F1";
                            break;
                        default:
                            suffix = " bytes";
                            formatStr = "F1";
                            break;
                    }
                    break;
                case AIFileSizes.bytes:
                    dblFormattedSize = dblSizeInBytes;
                    suffix = " bytes";
                    break;
                case AIFileSizes.KB:
                    dblFormattedSize = dblSizeInBytes / 1024;
                    suffix = " KB";
                    break;
                case AIFileSizes.MB:
                    dblFormattedSize = dblSizeInBytes / 1024 / 1024;
                    suffix = " MB";
                    break;
                case AIFileSizes.GB:
                    dblFormattedSize = dblSizeInBytes / 1024 / 1024 / 1024;
                    suffix = " GB";
                    break;
            }

            // Keeps a non-empty file from being shown as zero. For example, 100 bytes in KB is
            // 0.098, which is raised to 1 and shown as "1 KB".
            if (dblFormattedSize < 1 && originalSize > 0)
            {
                dblFormattedSize = 1;
            }

            // ToString uses the current culture, so group and decimal separators follow the user's
            // locale.
            return dblFormattedSize.ToString(formatStr) + suffix;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// A file is rejected only when the filter is Custom and the list has entries. To match, an
        /// entry must be written exactly as FileInfo.Extension returns it, with the leading dot and
        /// the same case, such as ".xml".
        /// </summary>
        private bool AcceptedFileType(FileInfo aFileInfo)
        {
            if (this._FileTypes == null) return true;
            if (this._FileTypes.Count == 0) return true;
            if (this._FileFilter == AIFileGridView.AIFileFilter.None) return true;

            bool accepted = false;

            for (int i = 0; i < this._FileTypes.Count; i++)
            {
                if (_FileTypes[i].FileExtension == aFileInfo.Extension) 
                {
                    accepted = true;
                }
            }

            return accepted;
            
        }

        /// <summary>
        /// The name is cut at the last dot, so "a.b.txt" becomes "a.b", and ".profile" is kept whole.
        /// </summary>
        private string GetNameWithoutExt(string aName)
        {
            // Example: "report.v2.txt" gives "report.v2". A name with no dot returns -1 and is
            // kept whole.
            int aLastDot = aName.LastIndexOf(".");
            if (aLastDot > 0) 
            {
                string aNameNoExt = aName.Substring(0, aLastDot);
                return aNameNoExt;
            }
            else 
            {
                return aName;
            }
        }

        /// <summary>
        /// Each value is written only if its column exists. The date is stored as a DateTime and
        /// formatted by the grid, while the size is stored as text, which is why OnSortCompare
        /// sorts size from the FileInfo.
        /// </summary>
        private void AddCellData(DataGridViewRow aRow, string fileName, string FileType, DateTime LastMod, long fileSize)
        {
            if (this._showFileExtension == false) fileName = GetNameWithoutExt(fileName);

            if (this.Columns.Contains("FileName")) aRow.Cells[this.Columns["FileName"].Index].Value = fileName;
            if (this.Columns.Contains("FileSize")) aRow.Cells[this.Columns["FileSize"].Index].Value = FormatSize(fileSize, AIFileSizes.KB);
            if (this.Columns.Contains("FileType")) aRow.Cells[this.Columns["FileType"].Index].Value = FileType;
            if (this.Columns.Contains("LastModified")) aRow.Cells[this.Columns["LastModified"].Index].Value = LastMod;

        }

        /// <summary>
        /// In Manual mode, with no DirectoryPath, or when the directory does not exist, the existing
        /// rows are left untouched. Rows are cleared only after GetFiles has returned, so an
        /// exception from GetFiles keeps the old list.
        /// </summary>
        private void PopulateRows()
        {
            if (this._FileMode == AIFileMode.Manual) return;
            if (string.IsNullOrEmpty(this._directoryPath)) return;

            DirectoryInfo aDirInfo = new DirectoryInfo(this._directoryPath);
            if (!aDirInfo.Exists) return;

            // Lists only the files directly in the folder, not those in subfolders.
            FileInfo[] aFileList = aDirInfo.GetFiles();

            // Clears every row, including rows added earlier with AddFileItem.
            this.Rows.Clear();
            for (int i = 0; i < aFileList.Length; i++)
            {
                if (AcceptedFileType(aFileList[i]))
                {
                    DataGridViewRow aRow = new DataGridViewRow();
                    aRow.CreateCells(this);

                    System.Drawing.Icon aIcon = GetFileIcon(aFileList[i].FullName, IconSize.Small, false);
                    string aType = GetFileType(aFileList[i].FullName);

                    AddCellData(aRow,aFileList[i].Name, aType,aFileList[i].LastWriteTime,aFileList[i].Length);
                    aRow.Tag = new AIRowInfo(aFileList[i],aIcon);
                    aRow.Resizable = DataGridViewTriState.False;
                    this.Rows.Add(aRow);
                }
            }

        }

        /// <summary>
        /// There is no icon column. The icon is painted into the name column by OnCellPainting.
        /// </summary>
        private void CreateColumns()
        {
            DataGridViewTextBoxColumn aNameCol = new DataGridViewTextBoxColumn();
            aNameCol.Name = "FileName";
            aNameCol.HeaderText = "Name";
            aNameCol.Width = 135;
            // The left padding matters only when the grid paints the cell itself. Rows with an
            // icon are drawn by OnCellPainting, which places the text at 24 pixels.
            aNameCol.CellTemplate.Style.Padding = new Padding(15,0,0,0);

            // OnCellPainting uses a column back colour that has non-zero alpha, so this grey forms
            // the background of painted name cells that are not selected.
            if (this._useFileNameColumnShading) aNameCol.DefaultCellStyle.BackColor = Color.FromArgb(244,244,244);

            DataGridViewTextBoxColumn aLastModCol = new DataGridViewTextBoxColumn();
            aLastModCol.Name = "LastModified";
            aLastModCol.HeaderText = "Last Modified";
            aLastModCol.Width = 135;

            DataGridViewTextBoxColumn aTypeCol = new DataGridViewTextBoxColumn();
            aTypeCol.Name = "FileType";
            aTypeCol.HeaderText = "File Type";
            aTypeCol.Width = 85;

            DataGridViewTextBoxColumn aSizeCol = new DataGridViewTextBoxColumn();
            aSizeCol.Name = "FileSize";
            aSizeCol.HeaderText = "Size";
            aSizeCol.Width = 65;
            aSizeCol.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;

            // Removes any columns added elsewhere. The name column is always added first, so it
            // sits at index 0, which OnCellPainting depends on.
            this.Columns.Clear();
            this.Columns.Add(aNameCol);

            // The resulting order is name, then size, type and last modified, each present only if
            // its flag is true.
            if (this._useFileSizeColumn == true) this.Columns.Add(aSizeCol);
            if (this._useFileTypeColumn == true) this.Columns.Add(aTypeCol);
            if (this._useLastModifiedColumn == true) this.Columns.Add(aLastModCol);

            

        }
        #endregion

        #region WinAPI File Type and Icons
        public enum IconSize
        {
            Large, // 32x32
            Small  // 16x16
        }

        /// <summary>
        /// Returns the shell's description of the file's type, as used for the File Type column.
        /// </summary>
        public static string GetFileType(string strFilename)
        {
            WinAPI.SHFILEINFO sh = new WinAPI.SHFILEINFO();

            string strHold = "";
            WinAPI.SHGetFileInfo(strFilename, 0, out sh, Marshal.SizeOf(sh), WinAPI.SHGFI_TYPENAME);
            //return value
            strHold = sh.szTypeName;
            //prevent memory leak from sh.hIcon
            if (sh.hIcon != IntPtr.Zero)
            {
                WinAPI.DestroyIcon(sh.hIcon);
            }
            return strHold;
        }

        /// <summary>
        /// SHGFI_USEFILEATTRIBUTES lets the shell answer from the name and extension without
        /// opening the file. SHGFI_LARGEICON is 0 and adds nothing.
        /// </summary>
        public static Icon GetFileIcon(string name, IconSize size, bool linkOverlay)
        {
            WinAPI.SHFILEINFO shinfo = new WinAPI.SHFILEINFO();
            // Icon.FromHandle does not take ownership of the handle, so the icon is cloned first.
            // The shell handle can then be destroyed and the returned Icon belongs to the caller.
            uint flags = WinAPI.SHGFI_ICON | WinAPI.SHGFI_USEFILEATTRIBUTES;
            if (linkOverlay) flags |= WinAPI.SHGFI_LINKOVERLAY;
            // Small gives 16x16 icons, which fit the 16x16 rectangle OnCellPainting draws into.
            if (IconSize.Small == size)
                flags |= WinAPI.SHGFI_SMALLICON;
            else
                flags |= WinAPI.SHGFI_LARGEICON;
            WinAPI.SHGetFileInfo(name, 0, out shinfo, Marshal.SizeOf(shinfo), flags);
            Icon icon = (Icon)Icon.FromHandle(shinfo.hIcon).Clone();
            WinAPI.DestroyIcon(shinfo.hIcon);

            return icon;
        }

        #endregion

        #region Paint Methods

        /// <summary>
        /// Only cells of column 0, the name column, are painted here. Header cells, with a RowIndex
        /// below 0, are left to the grid.
        /// </summary>
        protected override void OnCellPainting(DataGridViewCellPaintingEventArgs e)
        {
            if (e.ColumnIndex != 0)
            {
                base.OnCellPainting(e);
                e.Handled = false;
                return;
            }

            if (e.RowIndex < 0)
            {
                e.Handled = false;
                return;
            }

            Graphics g = e.Graphics;
            StringFormat aFormat = new StringFormat();

            aFormat.Trimming = StringTrimming.None;

            DataGridViewCell aCell = this.Rows[e.RowIndex].Cells[e.ColumnIndex];
            Pen aForeColor = new Pen(this.ForeColor);

            // An alpha of 0 means the colour was never set, as with Color.Empty, so the control's
            // ForeColor stays in use.
            if (this.DefaultCellStyle.ForeColor.A != 0)
                aForeColor.Color = this.DefaultCellStyle.ForeColor; 

            Pen aBackColor = new Pen(this.DefaultCellStyle.BackColor);

            // A column back colour, such as the grey name shading, takes the place of the grid's
            // default back colour.
            if (this.Columns[e.ColumnIndex].DefaultCellStyle.BackColor.A != 0)
            { 
                aBackColor = new Pen(this.Columns[e.ColumnIndex].DefaultCellStyle.BackColor); 
            }

            // Font order: the cell's own style first, then the control's font. The fixed 8-point
            // font is used only if both are null.
            Font aFont = new Font("Microsoft Sans Serif", 8);

            if (aCell.Style.Font != null) {
                aFont = aCell.Style.Font;
            } else if (this.Font != null) { 
                aFont = this.Font;
            }

            // Rows with no AIRowInfo Tag, such as the new row, or no icon are left as they were
            // drawn by the base painting.
            if (this.Rows[e.RowIndex].Tag == null || ((AIRowInfo)this.Rows[e.RowIndex].Tag).RowIcon == null) return;

            // Selected rows use the grid's default selection colours and replace the column
            // shading.
            if (this.SelectedRows.Contains(this.Rows[e.RowIndex]))
            {
                aBackColor.Color = this.DefaultCellStyle.SelectionBackColor;
                aForeColor.Color = this.DefaultCellStyle.SelectionForeColor;
            }

            // Because Handled becomes true, the grid draws nothing for this cell, so the
            // background and borders below are all drawn here.
            g.FillRectangle(aBackColor.Brush, e.CellBounds);
            
            // SingleHorizontal draws a bottom line, Single draws bottom and right lines, and
            // SingleVertical draws a right line. Any other border style gets no lines.
            if (this.CellBorderStyle == DataGridViewCellBorderStyle.SingleHorizontal)
            {
                g.DrawLine(new Pen(this.GridColor), 
                    e.CellBounds.X, 
                    e.CellBounds.Y + e.CellBounds.Height - 1, 
                    e.CellBounds.X + e.CellBounds.Width,
                    e.CellBounds.Y + e.CellBounds.Height - 1
                );
            }

            if (this.CellBorderStyle == DataGridViewCellBorderStyle.Single)
            {
                g.DrawLine(new Pen(this.GridColor), 
                    e.CellBounds.X, 
                    e.CellBounds.Y + e.CellBounds.Height - 1, 
                    e.CellBounds.X + e.CellBounds.Width,
                    e.CellBounds.Y + e.CellBounds.Height - 1
                );

                g.DrawLine(new Pen(this.GridColor),
                    e.CellBounds.X + e.CellBounds.Width - 1,
                    e.CellBounds.Y,
                    e.CellBounds.X + e.CellBounds.Width - 1,
                    e.CellBounds.Y + e.CellBounds.Height - 1
                );
            }

            if (this.CellBorderStyle == DataGridViewCellBorderStyle.SingleVertical)
            {
                g.DrawLine(new Pen(this.GridColor), 
                    e.CellBounds.X + e.CellBounds.Width - 1, 
                    e.CellBounds.Y, 
                    e.CellBounds.X + e.CellBounds.Width - 1,
                    e.CellBounds.Y + e.CellBounds.Height - 1
                );

            }

            // Layout: the icon sits at x+4 and the text starts at x+24. For a 135-pixel cell the
            // text area is 111 pixels, and it never drops below 2.
            int width = e.CellBounds.Width - 24;
            if (width < 2) width = 2;

            string displayText = (string)aCell.Value;
            // When the text area is 2 pixels or less, only "." is shown. Otherwise text wider than
            // the area is cut by TrimTextTo.
            if (e.CellBounds.Width - 24 > 2) {
                if (g.MeasureString(displayText, aFont).Width > e.CellBounds.Width - 24) {
                    // calculate how small to compress the string
                    displayText = TrimTextTo(displayText, g, aFont, e.CellBounds.Width - 24);

                }
            } else {
                displayText = ".";
            }
            // Centres the text vertically. For a 22-pixel row and a 13-pixel font the offset is
            // (22 - 13) / 2 = 4.5, truncated to 4.
            Int32 contentOffsetY = (Int32)((e.CellBounds.Height - aFont.GetHeight()) / 2f);

            g.DrawString(displayText, aFont, aForeColor.Brush, 
                new RectangleF(e.CellBounds.X + 24, e.CellBounds.Y + contentOffsetY, width, aFont.GetHeight()), aFormat);

            // The icon is placed 2 pixels from the top of the cell rather than centred, so it sits
            // high in tall rows.
            e.Graphics.DrawIcon(((AIRowInfo)this.Rows[e.RowIndex].Tag).RowIcon, 
                new Rectangle(e.CellBounds.X + 4, e.CellBounds.Y + 2, 16, 16));
            e.Handled = true;
            

        }

        /// <summary>
        /// Drops one trailing character at a time until the text measures no more than aWidth minus
        /// 4, then adds "..". If no character fits, the result is just "..". Each step measures the
        /// whole string again.
        /// </summary>
        private string TrimTextTo(string aText, Graphics aGraphics, Font aFont, int aWidth) 
        {
            string newText = aText;

            while (newText.Length > 0 && aGraphics.MeasureString(newText, aFont).Width > aWidth - 4) 
            {
                newText = newText.Substring(0, newText.Length - 1);
            }

            return newText + "..";
        }

        protected override void OnRowPostPaint(DataGridViewRowPostPaintEventArgs e)
        {
            base.OnRowPostPaint(e);
        }

        #endregion

        #region Sort Compare Events

        /// <summary>
        /// The base comparison runs first. For size and date it is replaced by a comparison of the
        /// real FileInfo values, and equal values give 0. If either row has no Tag, Handled is set
        /// false and the base result is used.
        /// </summary>
        protected override void OnSortCompare(DataGridViewSortCompareEventArgs e)
        {
            base.OnSortCompare(e);

            int intCompare = -1;

            // The cell holds formatted text, where "9 KB" would sort after "10 KB" as a string, so
            // sizes are compared by FileInfo.Length instead.
            if (e.Column.Name == "FileSize")
            {
                FileInfo aInfo1 = null;
                FileInfo aInfo2 = null;

                if (this.Rows[e.RowIndex1].Tag != null) 
                    aInfo1 = ((AIRowInfo)this.Rows[e.RowIndex1].Tag).RowFileInfo;

                if (this.Rows[e.RowIndex2].Tag != null)
                    aInfo2 = ((AIRowInfo)this.Rows[e.RowIndex2].Tag).RowFileInfo;

                if (aInfo1 == null || aInfo2 == null) 
                {
                    e.Handled = false;
                    return;
                }

                if (aInfo1.Length < aInfo2.Length) {
                    intCompare = -1;
                } else if (aInfo1.Length == aInfo2.Length) {
                    intCompare = 0;
                } else {
                    intCompare = 1;
                }

                e.SortResult = intCompare;
                e.Handled = true;
            }

            // Dates are compared from FileInfo.LastWriteTime, the value captured when the row's
            // FileInfo was read, not the file's current time.
            if (e.Column.Name == "LastModified") 
            {
                FileInfo aInfo1 = null;
                FileInfo aInfo2 = null;

                if (this.Rows[e.RowIndex1].Tag != null) 
                    aInfo1 = ((AIRowInfo)this.Rows[e.RowIndex1].Tag).RowFileInfo;

                if (this.Rows[e.RowIndex2].Tag != null)
                    aInfo2 = ((AIRowInfo)this.Rows[e.RowIndex2].Tag).RowFileInfo;

                if (aInfo1 == null || aInfo2 == null) 
                {
                    e.Handled = false;
                    return;

                }

                if (aInfo1.LastWriteTime < aInfo2.LastWriteTime) {
                    intCompare = -1;
                } else if (aInfo1.LastWriteTime == aInfo2.LastWriteTime) {
                    intCompare = 0;
                } else {
                    intCompare = 1;
                }

                e.SortResult = intCompare;
                e.Handled = true;
            
            }
        }

        #endregion
    }

    /// <summary>
    /// P/Invoke declarations used only by GetFileType and GetFileIcon.
    /// </summary>
    public class WinAPI
    {
        [DllImport("User32")]
        public extern static int DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// Marshal.SizeOf of this struct is passed to SHGetFileInfo as the buffer size, so the
        /// field order and the fixed lengths of 260 and 80 characters must match the native
        /// SHFILEINFO layout. CharSet.Auto pairs it with the Unicode form of the call on current
        /// Windows.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public int dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        };

        /// <summary>
        /// What the returned IntPtr means depends on the flags, and the callers here ignore it and
        /// read the struct instead.
        /// </summary>
        [DllImport("Shell32", CharSet = CharSet.Auto)]
        public extern static IntPtr SHGetFileInfo(
            string pszPath,
            int dwFileAttributes,
            out SHFILEINFO psfi,
            int cbFileInfo,
            uint flags
            );

        /// <summary>
        /// Flag bits for SHGetFileInfo, combined with bitwise OR as GetFileIcon does.
        /// </summary>
        public const uint SHGFI_ICON = 0x100;
        public const uint SHGFI_DISPLAYNAME = 0x200;
        public const uint SHGFI_TYPENAME = 0x400;
        public const uint SHGFI_ATTRIBUTES = 0x800;
        public const uint SHGFI_ICONLOCATION = 0x1000;
        public const uint SHGFI_EXETYPE = 0x2000;
        public const uint SHGFI_SYSICONINDEX = 0x4000;
        public const uint SHGFI_LINKOVERLAY = 0x8000;
        public const uint SHGFI_SELECTED = 0x10000;
        public const uint SHGFI_ATTR_SPECIFIED = 0x20000;

        /// <summary>
        /// Icon size and option flags in the low bits. Small is bit 0, and USEFILEATTRIBUTES lets
        /// the call work from the name alone.
        /// </summary>
        public const uint SHGFI_LARGEICON = 0x000000000;
        public const uint SHGFI_SMALLICON = 0x000000001;
        public const uint SHGFI_OPENICON = 0x000000002;
        public const uint SHGFI_SHELLICONSIZE = 0x000000004;
        public const uint SHGFI_PIDL = 0x000000008;
        public const uint SHGFI_USEFILEATTRIBUTES = 0x000000010;
        public const uint SHGFI_ADDOVERLAYS = 0x000000020;
        public const uint SHGFI_OVERLAYINDEX = 0x000000040;

        public const uint FILE_ATTRIBUTE_DIRECTORY = 0x00000010;
        public const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;
    }

    #region AIRowInfo Class Declaration

        /// <summary>
        /// Links a grid row to its file and icon through DataGridViewRow.Tag. Both values are set
        /// once in the constructor and are read-only after that.
        /// </summary>
        public class AIRowInfo
        {
            private FileInfo _rowFileInfo;
            private Icon _rowIcon;

            public AIRowInfo(FileInfo RowFileInfo, Icon RowIcon)
            {
                this._rowFileInfo = RowFileInfo;
                this._rowIcon = RowIcon;
            }

            public FileInfo RowFileInfo
            {
                get { return this._rowFileInfo; }
            }

            public Icon RowIcon 
            { 
                get { return this._rowIcon; } 
            }
        }

        #endregion

    /// <summary>
    /// One entry of the FileTypes filter. Its FileExtension is compared exactly against
    /// FileInfo.Extension in AcceptedFileType.
    /// </summary>
    public class AIFileType 
    {
        private string fileExtension;
        public AIFileType() { }

        public string FileExtension {
            get { return fileExtension; }
            set { fileExtension = value; }
        }

    }
}
