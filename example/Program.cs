using System;
using System.IO;
using System.Windows.Forms;

namespace AlviMex.Example
{
    /// <summary>
    /// A form holding an AIFileGridView that lists the folder named by the first argument, or the
    /// current folder.
    /// </summary>
    public static class Program
    {
        #region Entry Point

        [STAThread]
        public static void Main(string[] args)
        {
            AIFileGridView aGrid = new AIFileGridView();
            // The grid settings the designer writes for this control.
            aGrid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            aGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            aGrid.AllowUserToAddRows = false;
            aGrid.AllowUserToDeleteRows = false;
            aGrid.EditMode = DataGridViewEditMode.EditProgrammatically;
            aGrid.RowHeadersWidth = 30;
            aGrid.Dock = DockStyle.Fill;
            aGrid.DirectoryPath = args.Length > 0 ? args[0] : Directory.GetCurrentDirectory();

            Form aForm = new Form();
            aForm.Text = "AIFileGridView - " + aGrid.DirectoryPath;
            aForm.Width = 500;
            aForm.Height = 300;
            aForm.Controls.Add(aGrid);

            Application.Run(aForm);
        }

        #endregion
    }
}
