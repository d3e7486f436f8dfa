/*
 * Tests each job of the file grid on real files, each inside a new temporary folder that the
 * constructor creates and Dispose deletes. Most tests hand a grid to Host, which applies the
 * designer's grid settings, docks the grid on a Form, shows it and pumps messages. The tests
 * assert on rows as soon as Host returns, so the listing must be finished by then. Each Form is
 * recorded in _forms so that Dispose can release it before the folder is deleted. The assembly
 * attribute turns off parallel test runs, so the tests run one at a time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using AlviMex;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlviMex.Tests
{
    /// <summary>
    /// The jobs of AIFileGridView, each through a grid placed on a shown Form, on files made in a
    /// temporary folder.
    /// </summary>
    public class AIFileGridViewTests : IDisposable
    {
        #region Private Variable declarations

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder, and a Guid
        /// in "N" format makes the folder name unique.
        /// </summary>
        private readonly string _folder;
        /// <summary>
        /// Holds every Form that Host or the designer test shows, so that Dispose can release it;
        /// disposing a Form also disposes the grid it holds.
        /// </summary>
        private readonly List<Form> _forms = new List<Form>();

        #endregion

        #region Setup

        public AIFileGridViewTests()
        {
            this._folder = Path.Combine(Path.GetTempPath(), "aifilegrid-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(this._folder);
        }

        public void Dispose()
        {
            // Forms are disposed first; the recursive delete then removes the folder along with
            // every file that MakeFile wrote into it.
            foreach (Form aForm in this._forms) aForm.Dispose();
            Directory.Delete(this._folder, true);
        }

        /// <summary>
        /// Writes a file of the given length into the temporary folder.
        /// </summary>
        private FileInfo MakeFile(string aName, int aLength)
        {
            string aPath = Path.Combine(this._folder, aName);
            // The array is all zero bytes, so the file is exactly aLength bytes long; a length of
            // 0 gives an empty file.
            File.WriteAllBytes(aPath, new byte[aLength]);
            // A new FileInfo is read after the write, so its length and LastWriteTime match the
            // file on disk.
            return new FileInfo(aPath);
        }

        /// <summary>
        /// Sets the grid settings the designer writes for the control, places it on a Form and
        /// shows it, which creates the control.
        /// </summary>
        private T Host<T>(T aGrid) where T : AIFileGridView
        {
            // These are the same settings that Program sets; the designer test later expects a
            // sited grid to reach these values on its own.
            aGrid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            aGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            aGrid.AllowUserToAddRows = false;
            aGrid.AllowUserToDeleteRows = false;
            aGrid.EditMode = DataGridViewEditMode.EditProgrammatically;
            aGrid.RowHeadersWidth = 30;
            aGrid.Dock = DockStyle.Fill;

            Form aForm = new Form();
            aForm.Width = 600;
            aForm.Height = 300;
            aForm.Controls.Add(aGrid);
            this._forms.Add(aForm);
            // Showing the Form creates the grid's handle, and DoEvents runs the pending messages
            // before the grid is returned.
            aForm.Show();
            Application.DoEvents();
            return aGrid;
        }

        private AIFileGridView HostFolder(string aPath)
        {
            // The object initializer sets DirectoryPath before Host shows the grid.
            return this.Host(new AIFileGridView { DirectoryPath = aPath });
        }

        private static List<string> Names(IEnumerable<FileInfo> aFiles)
        {
            // The names are sorted so that comparisons do not depend on the order in which the
            // grid lists the rows.
            return aFiles.Select(f => f.Name).OrderBy(n => n).ToList();
        }

        #endregion

        #region Jobs 1-4: Listing, options, filter and refresh

        [Fact]
        public void ListsEachFileOfTheFolder()
        {
            // The three lengths test the size text: 2048 bytes gives "2 KB", 100 bytes gives "1
            // KB", so part of a kilobyte rounds up, and 0 stays "0 KB".
            FileInfo aFile = this.MakeFile("notes.txt", 2048);
            this.MakeFile("small.bin", 100);
            this.MakeFile("empty", 0);

            AIFileGridView aGrid = this.HostFolder(this._folder);

            // These are header texts; the column Names used below are FileName, FileSize, FileType
            // and LastModified.
            Assert.Equal(new[] { "Name", "Size", "File Type", "Last Modified" },
                aGrid.Columns.Cast<DataGridViewColumn>().Select(c => c.HeaderText));
            Assert.Equal(3, aGrid.Rows.Count);
            // ToDictionary throws on a duplicate key, but file names within one folder are unique.
            Dictionary<string, DataGridViewRow> aRows = aGrid.Rows.Cast<DataGridViewRow>()
                .ToDictionary(r => (string)r.Cells["FileName"].Value);

            DataGridViewRow aRow = aRows["notes.txt"];
            Assert.Equal("2 KB", aRow.Cells["FileSize"].Value);
            Assert.Equal("TXT File", aRow.Cells["FileType"].Value);
            // The cell holds a DateTime equal to LastWriteTime rather than formatted text, which
            // the sort test relies on.
            Assert.Equal(aFile.LastWriteTime, aRow.Cells["LastModified"].Value);
            AIRowInfo aInfo = Assert.IsType<AIRowInfo>(aRow.Tag);
            Assert.Equal(aFile.FullName, aInfo.RowFileInfo.FullName);
            Assert.Equal(new Size(16, 16), aInfo.RowIcon.Size);

            Assert.Equal("1 KB", aRows["small.bin"].Cells["FileSize"].Value);
            Assert.Equal("0 KB", aRows["empty"].Cells["FileSize"].Value);
            // A file with no extension gets the plain type "File".
            Assert.Equal("File", aRows["empty"].Cells["FileType"].Value);

            // A folder that does not exist, or no DirectoryPath at all even after RefreshView,
            // gives an empty grid with no exception.
            Assert.Empty(this.HostFolder(Path.Combine(this._folder, "missing")).Rows);
            AIFileGridView aNoFolder = this.Host(new AIFileGridView());
            aNoFolder.RefreshView();
            Assert.Empty(aNoFolder.Rows);
        }

        [Fact]
        public void ColumnAndNameOptionsShapeTheGrid()
        {
            // The name has two dots, and hiding the extension drops only the last part, giving
            // "report.final".
            this.MakeFile("report.final.txt", 10);

            AIFileGridView aGrid = this.Host(new AIFileGridView
            {
                DirectoryPath = this._folder,
                UseFileSizeColumn = false,
                UseFileTypeColumn = false,
                UseLastModifiedColumn = false,
                ShowFileExtension = false,
                UseFileNameColumnShading = false
            });
            // With all three optional columns turned off, only FileName is left.
            Assert.Equal(new[] { "FileName" }, aGrid.Columns.Cast<DataGridViewColumn>().Select(c => c.Name));
            Assert.Equal("report.final", aGrid.Rows[0].Cells["FileName"].Value);
            // Alpha 0 means no back colour was set on the column; the default shading is the 244,
            // 244, 244 grey checked below.
            Assert.Equal(0, aGrid.Columns["FileName"].DefaultCellStyle.BackColor.A);

            AIFileGridView aShaded = this.HostFolder(this._folder);
            Assert.Equal(4, aShaded.Columns.Count);
            Assert.Equal(Color.FromArgb(244, 244, 244), aShaded.Columns["FileName"].DefaultCellStyle.BackColor);
        }

        [Fact]
        public void CustomFilterListsOnlyTheGivenExtensions()
        {
            this.MakeFile("a.txt", 1);
            this.MakeFile("b.xml", 1);

            // Custom mode with an empty FileTypes list still lists both files.
            AIFileGridView aGrid = this.Host(new AIFileGridView { DirectoryPath = this._folder, FileFilter = AIFileGridView.AIFileFilter.Custom });
            Assert.Equal(2, aGrid.Rows.Count);

            // Each change to the filter is followed by RefreshView before the rows are checked.
            aGrid.FileTypes.Add(new AIFileType { FileExtension = ".txt" });
            aGrid.RefreshView();
            Assert.Equal(new[] { "a.txt" }, Names(aGrid.GetAllFiles()));

            // ".TXT" matches nothing, so the test expects a case-sensitive match on the extension.
            aGrid.FileTypes[0].FileExtension = ".TXT";
            aGrid.RefreshView();
            Assert.Empty(aGrid.Rows);

            // None lists everything again, even though FileTypes still holds an entry.
            aGrid.FileFilter = AIFileGridView.AIFileFilter.None;
            aGrid.RefreshView();
            Assert.Equal(2, aGrid.Rows.Count);
        }

        [Fact]
        public void RefreshViewRereadsTheFolderButNotInManualMode()
        {
            FileInfo aFirst = this.MakeFile("a.txt", 1);
            AIFileGridView aGrid = this.HostFolder(this._folder);

            // The folder changes after the first listing: b.txt is added and a.txt is deleted.
            this.MakeFile("b.txt", 1);
            aFirst.Delete();
            aGrid.RefreshView();
            Assert.Equal(new[] { "b.txt" }, Names(aGrid.GetAllFiles()));

            // After the switch to Manual, RefreshView does not pick up c.txt, and the earlier
            // listing stays.
            aGrid.FileMode = AIFileGridView.AIFileMode.Manual;
            this.MakeFile("c.txt", 1);
            aGrid.RefreshView();
            Assert.Equal(new[] { "b.txt" }, Names(aGrid.GetAllFiles()));
        }

        #endregion

        #region Jobs 5-7: Adding, removing and reading back

        [Fact]
        public void ManualModeListsOnlyAddedFiles()
        {
            FileInfo aFirst = this.MakeFile("a.txt", 1);
            FileInfo aSecond = this.MakeFile("b.txt", 1);

            // In Manual mode the grid starts empty, even though the folder holds two files.
            AIFileGridView aGrid = this.Host(new AIFileGridView { DirectoryPath = this._folder, FileMode = AIFileGridView.AIFileMode.Manual });
            Assert.Empty(aGrid.Rows);

            aGrid.AddFileItem(aFirst.FullName);
            aGrid.AddFileItem(aSecond);
            // A path to a file that does not exist is ignored by both overloads, so only two rows
            // result.
            aGrid.AddFileItem(Path.Combine(this._folder, "missing.txt"));
            aGrid.AddFileItem(new FileInfo(Path.Combine(this._folder, "missing.txt")));

            Assert.Equal(new[] { "a.txt", "b.txt" }, Names(aGrid.GetAllFiles()));
            // The FileInfo overload stores the very object it is given, and rows follow the order
            // in which they were added.
            Assert.Same(aSecond, ((AIRowInfo)aGrid.Rows[1].Tag).RowFileInfo);
            Assert.Equal("TXT File", aGrid.Rows[0].Cells["FileType"].Value);
        }

        [Fact]
        public void RemoveFileItemByIndexFileInfoAndName()
        {
            foreach (string aName in new[] { "a.txt", "b.txt", "c.txt", "d.txt" }) this.MakeFile(aName, 1);
            AIFileGridView aGrid = this.Host(new AIFileGridView { DirectoryPath = this._folder, ShowFileExtension = false });
            FileInfo aListed = aGrid.GetAllFiles().First(f => f.Name == "a.txt");

            // With four rows, index 4 is one past the end and -1 is below it; both return false
            // and leave the rows alone.
            Assert.False(aGrid.RemoveFileItem(4));
            Assert.False(aGrid.RemoveFileItem(-1));
            // A different FileInfo for the same path is not removed, so removal by FileInfo
            // matches the object, not its path.
            Assert.False(aGrid.RemoveFileItem(new FileInfo(aListed.FullName)));
            Assert.True(aGrid.RemoveFileItem(aListed));
            // With extensions hidden, both the full name "b.txt" and the shown text "c" are
            // accepted.
            Assert.True(aGrid.RemoveFileItem("b.txt"));
            Assert.True(aGrid.RemoveFileItem("c"));
            Assert.Equal(new[] { "d.txt" }, Names(aGrid.GetAllFiles()));
            Assert.True(aGrid.RemoveFileItem(0));
            Assert.Empty(aGrid.Rows);
        }

        [Fact]
        public void GetAllAndSelectedFiles()
        {
            foreach (string aName in new[] { "a.txt", "b.txt", "c.txt" }) this.MakeFile(aName, 1);
            AIFileGridView aGrid = this.HostFolder(this._folder);

            Assert.Equal(new[] { "a.txt", "b.txt", "c.txt" }, Names(aGrid.GetAllFiles()));

            // Any selection the shown grid starts with is cleared, so only rows 0 and 2 end up
            // selected.
            aGrid.ClearSelection();
            aGrid.Rows[0].Selected = true;
            aGrid.Rows[2].Selected = true;
            // The expected names come from the rows' Tags, so the test does not fix which file
            // sits in which row.
            List<string> aExpected = Names(new[] { aGrid.Rows[0], aGrid.Rows[2] }.Select(r => ((AIRowInfo)r.Tag).RowFileInfo));
            Assert.Equal(aExpected, Names(aGrid.GetSelectedFiles()));
        }

        #endregion

        #region Job 8: Sorting

        /// <summary>
        /// Reaches OnSortCompare as the .NET Framework's sort calls it.
        /// </summary>
        private class SortingGrid : AIFileGridView
        {
            /// <summary>
            /// Builds the arguments the way a sort does, from the column, both cell values and both
            /// row indexes, then calls the protected OnSortCompare and returns the arguments so
            /// that Handled and SortResult can be read.
            /// </summary>
            public DataGridViewSortCompareEventArgs Compare(string aColumn, int aRow1, int aRow2)
            {
                DataGridViewColumn aCol = this.Columns[aColumn];
                DataGridViewSortCompareEventArgs aArgs = new DataGridViewSortCompareEventArgs(aCol,
                    this.Rows[aRow1].Cells[aCol.Index].Value, this.Rows[aRow2].Cells[aCol.Index].Value, aRow1, aRow2);
                this.OnSortCompare(aArgs);
                return aArgs;
            }
        }

        [Fact]
        public void SortComparesRealSizeAndDate()
        {
            // "10 KB" sorts before "2 KB" as text and "10/1/2020" before "9/1/2001".
            FileInfo aBig = this.MakeFile("big.bin", 10240);
            FileInfo aSmall = this.MakeFile("small.bin", 2048);
            // The big file is also the newer one, so it must compare greater on both columns.
            aBig.LastWriteTime = new DateTime(2020, 10, 1);
            aSmall.LastWriteTime = new DateTime(2001, 9, 1);

            SortingGrid aGrid = this.Host(new SortingGrid { DirectoryPath = this._folder });
            int aBigRow = aGrid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells["FileName"].Value == "big.bin").Index;
            // With exactly two rows the indexes are 0 and 1, so the other row is 1 minus aBigRow.
            int aSmallRow = 1 - aBigRow;

            foreach (string aColumn in new[] { "FileSize", "LastModified" })
            {
                DataGridViewSortCompareEventArgs aArgs = aGrid.Compare(aColumn, aBigRow, aSmallRow);
                Assert.True(aArgs.Handled);
                Assert.True(aArgs.SortResult > 0, aColumn);
                // Swapping the two rows must flip the sign of the result.
                Assert.True(aGrid.Compare(aColumn, aSmallRow, aBigRow).SortResult < 0, aColumn);
            }

            // The added row, at index 2, has no AIRowInfo Tag, and the test expects a compare
            // against it to stay unhandled.
            aGrid.Rows.Add();
            Assert.False(aGrid.Compare("FileSize", aBigRow, 2).Handled);
        }

        #endregion

        #region Jobs 9-11: Painting, the shell and the designer

        [Fact]
        public void PaintsTheIconAndSelectionInTheNameCell()
        {
            this.MakeFile("a.txt", 1);
            this.MakeFile("b.txt", 1);
            AIFileGridView aGrid = this.HostFolder(this._folder);
            aGrid.ClearSelection();
            aGrid.Rows[0].Selected = true;

            using (Bitmap aBitmap = new Bitmap(aGrid.Width, aGrid.Height))
            {
                aGrid.DrawToBitmap(aBitmap, new Rectangle(0, 0, aGrid.Width, aGrid.Height));
                foreach (DataGridViewRow aRow in aGrid.Rows)
                {
                    // Column 0 is FileName, and passing false gives the whole cell rather than
                    // only its visible part.
                    Rectangle aCell = aGrid.GetCellDisplayRectangle(0, aRow.Index, false);
                    // Opposite corners of a 16 by 16 area that starts 4 pixels right of and 2
                    // pixels below the cell origin must be black, while its middle at offset (12,
                    // 10) must not be.
                    Assert.Equal(Color.Black.ToArgb(), aBitmap.GetPixel(aCell.X + 4, aCell.Y + 2).ToArgb());
                    Assert.Equal(Color.Black.ToArgb(), aBitmap.GetPixel(aCell.X + 19, aCell.Y + 17).ToArgb());
                    Assert.NotEqual(Color.Black.ToArgb(), aBitmap.GetPixel(aCell.X + 12, aCell.Y + 10).ToArgb());

                    Color aBack = aRow.Selected ? aGrid.DefaultCellStyle.SelectionBackColor : Color.FromArgb(244, 244, 244);
                    // Near the cell's right edge, a selected row shows the selection colour and
                    // any other row shows the 244 grey shading.
                    Assert.Equal(aBack.ToArgb(), aBitmap.GetPixel(aCell.Right - 3, aCell.Y + 3).ToArgb());
                }

                // The new row carries no Tag and is left to the base painting.
                aGrid.AllowUserToAddRows = true;
                // No assertion follows, so this draw passes as long as it does not throw.
                aGrid.DrawToBitmap(aBitmap, new Rectangle(0, 0, aGrid.Width, aGrid.Height));
            }
        }

        [Fact]
        public void ShellGivesTypeNameAndIconSizes()
        {
            // The helpers get only a file name, with no file on disk; they return the type text
            // and icons of 16 and 32 pixels for Small and Large.
            Assert.Equal("XML File", AIFileGridView.GetFileType("data.xml"));
            Assert.Equal(new Size(16, 16), AIFileGridView.GetFileIcon("data.xml", AIFileGridView.IconSize.Small, false).Size);
            Assert.Equal(new Size(32, 32), AIFileGridView.GetFileIcon("data.xml", AIFileGridView.IconSize.Large, false).Size);
        }

        /// <summary>
        /// A site as the Windows Forms designer gives a control on a design surface.
        /// </summary>
        private class DesignSite : ISite
        {
            public IComponent Component { get; set; }
            public IContainer Container { get { return null; } }
            /// <summary>
            /// Returning true here makes the sited grid report DesignMode.
            /// </summary>
            public bool DesignMode { get { return true; } }
            public string Name { get; set; }
            /// <summary>
            /// Every service request gets null.
            /// </summary>
            public object GetService(Type serviceType) { return null; }
        }

        [Fact]
        public void DesignerGetsToolboxBitmapAndGridDefaults()
        {
            // The attribute is read through TypeDescriptor, and it must yield an image for the
            // type.
            ToolboxBitmapAttribute aAttribute = (ToolboxBitmapAttribute)TypeDescriptor.GetAttributes(typeof(AIFileGridView))[typeof(ToolboxBitmapAttribute)];
            Assert.NotNull(aAttribute.GetImage(typeof(AIFileGridView)));

            this.MakeFile("a.txt", 1);
            AIFileGridView aGrid = new AIFileGridView { DirectoryPath = this._folder };
            // The site is set before the grid is added and shown, so the grid is already in design
            // mode when it is created.
            aGrid.Site = new DesignSite { Component = aGrid, Name = "aIFileGridView1" };
            Form aForm = new Form();
            this._forms.Add(aForm);
            aForm.Controls.Add(aGrid);
            aForm.Show();
            Application.DoEvents();

            // None of these values are set by the test; the grid must apply them itself when
            // sited.
            Assert.Equal(DataGridViewCellBorderStyle.SingleHorizontal, aGrid.CellBorderStyle);
            Assert.Equal(DataGridViewSelectionMode.FullRowSelect, aGrid.SelectionMode);
            Assert.False(aGrid.AllowUserToAddRows);
            Assert.False(aGrid.AllowUserToDeleteRows);
            Assert.Equal(DataGridViewEditMode.EditProgrammatically, aGrid.EditMode);
            Assert.Equal(30, aGrid.RowHeadersWidth);
            // Although a.txt is in the folder, the grid in design mode shows no columns or rows.
            Assert.Empty(aGrid.Columns);
            Assert.Empty(aGrid.Rows);
        }

        #endregion
    }
}
