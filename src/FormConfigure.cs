/*
 * Reads the URIFirmwareUpdate value from the first Preferences row into the text box when the
 * dialog is built. On OK it writes the box back with a parameterized UPDATE and closes with
 * DialogResult.OK only after the write succeeds. Cancel closes without touching the database.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Data.OleDb;

namespace Linear.AccessBase.FirmwareUpdate
{
	/// <summary>
	/// Edits the folder or http address where "Check for updates" looks for the release list,
	/// stored in Preferences.URIFirmwareUpdate.
	/// </summary>
	public class FormConfigure : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label1;
		/// <summary>
		/// The tests find this box, buttonOK and buttonCancel by field name through reflection, so
		/// renaming any of them breaks those tests.
		/// </summary>
		private System.Windows.Forms.TextBox _textBoxURIFirmwareUpdate;
		private System.Windows.Forms.Button buttonOK;
		private System.Windows.Forms.Button buttonCancel;

		public FormConfigure()
		{
			InitializeComponent();
			try
			{
				OleDbConnection conn = FormMain.GetDatabaseConnection();
				conn.Open();
				OleDbDataAdapter da = new OleDbDataAdapter( "SELECT * FROM Preferences", conn );
				System.Data.DataSet ds = new System.Data.DataSet();
				da.Fill( ds, "Preferences" );
				conn.Close();
				// An empty Preferences table makes Rows[0] throw, so the message box shows and the
				// dialog opens with an empty box.
				_textBoxURIFirmwareUpdate.Text = ds.Tables["Preferences"].Rows[0]["URIFirmwareUpdate"].ToString();
			}
			catch ( Exception ex )
			{
				MessageBox.Show( ex.Message );
			}
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.label1 = new System.Windows.Forms.Label();
			this._textBoxURIFirmwareUpdate = new System.Windows.Forms.TextBox();
			this.buttonOK = new System.Windows.Forms.Button();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(16, 16);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(360, 16);
			this.label1.TabIndex = 0;
			this.label1.Text = "Folder or http address of the firmware updates";
			// 
			// _textBoxURIFirmwareUpdate
			// 
			this._textBoxURIFirmwareUpdate.Location = new System.Drawing.Point(16, 40);
			this._textBoxURIFirmwareUpdate.Name = "_textBoxURIFirmwareUpdate";
			this._textBoxURIFirmwareUpdate.Size = new System.Drawing.Size(360, 20);
			this._textBoxURIFirmwareUpdate.TabIndex = 1;
			this._textBoxURIFirmwareUpdate.Text = "";
			// 
			// buttonOK
			// 
			this.buttonOK.Location = new System.Drawing.Point(216, 72);
			this.buttonOK.Name = "buttonOK";
			this.buttonOK.TabIndex = 2;
			this.buttonOK.Text = "OK";
			this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
			// 
			// buttonCancel
			// 
			this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonCancel.Location = new System.Drawing.Point(301, 72);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.TabIndex = 3;
			this.buttonCancel.Text = "Cancel";
			// 
			// FormConfigure
			// 
			this.AcceptButton = this.buttonOK;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.buttonCancel;
			this.ClientSize = new System.Drawing.Size(392, 108);
			this.Controls.Add(this.label1);
			this.Controls.Add(this._textBoxURIFirmwareUpdate);
			this.Controls.Add(this.buttonOK);
			this.Controls.Add(this.buttonCancel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "FormConfigure";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Configure";
			this.ResumeLayout(false);

		}
		#endregion

		private void buttonOK_Click(object sender, System.EventArgs e)
		{
			// The update check cannot work without a location.
			if ( _textBoxURIFirmwareUpdate.Text.Length == 0 )
			{
				string strMessageLocation = "A folder or http address for firmware updates is required.";
				MessageBox.Show( this, strMessageLocation, "Missing location", MessageBoxButtons.OK, MessageBoxIcon.Error );
				return;
			}
			try
			{
				OleDbConnection conn = FormMain.GetDatabaseConnection();
				conn.Open();
				OleDbCommand command = new OleDbCommand();
				command.Connection = conn;
				// With no WHERE clause every Preferences row gets the location, while the
				// constructor reads only the first row.
				command.CommandText = "UPDATE Preferences SET URIFirmwareUpdate = ?";
				command.Parameters.Add( new OleDbParameter( "URIFirmwareUpdate", _textBoxURIFirmwareUpdate.Text ) );
				command.ExecuteNonQuery();
				conn.Close();
			}
			catch ( Exception ex )
			{
				MessageBox.Show( ex.Message );
				// Returning without setting DialogResult keeps the dialog open, so the user can
				// retry or cancel.
				return;
			}
			this.DialogResult = DialogResult.OK;
		}
	}
}
