/*
 * Runs a three-page wizard that updates controller firmware over a modem or serial port and keeps
 * a local catalogue of firmware files in a Jet database. The constructor fills the connection
 * list, loads the catalogue into a sorted grid, reads preferences and then applies command-line
 * arguments. Grid rows come from the "Check for updates" job, from files dropped onto the grid, or
 * leave through the context menu; each change goes through one shared adapter and one open
 * connection. Long work runs on a WorkerThread, which reports back through two events. Status
 * results are marshalled onto the form's thread before they change any control.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Data;
using System.Runtime.InteropServices;
using WizardControl;
using System.Reflection;
using SerialPorts;
using System.IO;
using System.Xml.Serialization;

namespace Linear.AccessBase.FirmwareUpdate
{
	public class FormMain : System.Windows.Forms.Form
	{
		/// <summary>
		/// Used as the grid's display format for the Date column and to round-trip an imported
		/// file's time, which cuts it to whole seconds.
		/// </summary>
		public static string TimeFormat = "MM/dd/yyyy HH:mm:ss";
		/// <summary>
		/// Product line that every database query, insert and file import is filtered or stamped
		/// with.
		/// </summary>
		public static string ProductLine = "AccessBase";
		/// <summary>
		/// Screen coordinates of the last right-click on the grid, kept so the Delete menu item can
		/// hit-test the same spot after the menu closes.
		/// </summary>
		private Point _rightMouseDownPoint;
		/// <summary>
		/// Network number copied into the selected line; only a NetID argument changes it from the
		/// constructor's value of 1.
		/// </summary>
		private int _nNet;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label5;
		public WizardControl.Wizard _wizardControl;
		private WizardControl.WizardPage _wizardPageEnterControllerInformation;
		private System.Windows.Forms.ComboBox _comboBoxConnectionType;
		private System.Windows.Forms.TextBox _textBoxPassword;
		private System.Windows.Forms.TextBox _textBoxPhoneNumber;
		private System.Windows.Forms.ComboBox _comboBoxNodeAddress;
		private WizardControl.WizardPage _wizardPageConnecting;
		private System.Windows.Forms.Label _labelPhoneNumber;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.GroupBox groupBox2;
		System.Windows.Forms.Label _labelStatus;
		/// <summary>
		/// Background worker that runs one job at a time, handed over through SetThreadJob, and
		/// reports through _SetResultEvent and _MatchFirmwareUpdateEvent.
		/// </summary>
		WorkerThread _workerThread;
		private System.Windows.Forms.ListBox _listBoxConnectionStatus;
		private System.Windows.Forms.Label label4;
		private WizardControl.WizardPage _wizardPagePickFirmwareUpdate;
		private System.Windows.Forms.Button buttonCheckForFirmwareUpdates;
		private System.Windows.Forms.DataGrid dataGridFirmwareUpdates;
		/// <summary>
		/// Catalogue table "FirmwareUpdates"; the grid shows a sorted DataView over it, so rows
		/// added or deleted here show up in the grid.
		/// </summary>
		private System.Data.DataSet _dsFirmwareUpdates;
		/// <summary>
		/// Opened once in FillFirmwareUpdateDataGrid and left open; LoadPreferences and every
		/// insert and delete run on it.
		/// </summary>
		private OleDbConnection _oleDbConnection;
		/// <summary>
		/// Single adapter shared by the catalogue fill, insert and delete; its Insert, Delete and
		/// Select commands are rebuilt before each use.
		/// </summary>
		private OleDbDataAdapter _da;
		/// <summary>
		/// Holds the "Preferences" table; buttonCheckForFirmwareUpdates_Click reads the update URI
		/// from its first row.
		/// </summary>
		private System.Data.DataSet _dsPreferences;
		/// <summary>
		/// Static, so the grid's table style is added at most once per process even if the grid is
		/// filled again.
		/// </summary>
		private static bool bStylesAddedToGrid;
		private System.Windows.Forms.Button buttonConfigure;
		private System.Windows.Forms.ContextMenu contextMenuFirmwareUpdates;
		private System.Windows.Forms.MenuItem menuItemFirmwareUpdateDelete;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.Label label7;

		/// <summary>
		/// Native modem enumeration; the count bounds the indices that may be passed to
		/// GetModemName, which are 0 to count - 1.
		/// </summary>
		[DllImport("modem.dll")]
		public static extern int GetModemCount();

		/// <summary>
		/// Returns a pointer to an ANSI string, which callers read with Marshal.PtrToStringAnsi.
		/// </summary>
		[DllImport("modem.dll")]
		public static extern IntPtr GetModemName(int nModemNumber);	// IntPtr: the library keeps the buffer

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

		/// <summary>
		/// Each argument has the form Name=Value, for example "NodeID=3" or "Connection=4", and is
		/// applied after all defaults are set, so arguments override them.
		/// </summary>
		public FormMain( string [] strArguments )
		{
			// The designer controls must exist before anything below touches the combo boxes or
			// the grid.
			InitializeComponent();
			// The status label is made here rather than by the designer because it belongs to no
			// single page; AfterPageDisplayed moves it onto whichever page is shown.
			_labelStatus = new Label();
			_labelStatus.Location = new Point(24, 215);
			_labelStatus.Size = new Size(600, 24);
			_labelStatus.Name = "labelStatus";
			_labelStatus.Text = "Ready";
			_workerThread = new WorkerThread();
			// Both handlers are attached before StartThread, so they are in place by the time the
			// thread begins running.
			_workerThread._SetResultEvent += new DelegateWorkerResultEventHandler(On_WorkerThreadStatus);
			_workerThread._MatchFirmwareUpdateEvent += new DelegateMatchFirmwareUpdateEventHandler(On_WorkerThreadMatchFirmwareUpdate);
			_workerThread.StartThread();
			// The connection list must be filled before SelectedIndex = 0 below; on an empty list
			// that assignment throws ArgumentOutOfRangeException.
			FillConnectionList();
			// Reset before the grid is filled so CreateDataGridStyles adds the table style.
			bStylesAddedToGrid = false;
			FillFirmwareUpdateDataGrid();
			// Must follow FillFirmwareUpdateDataGrid, which opens the _oleDbConnection that the
			// preferences query runs on.
			LoadPreferences();
			_comboBoxNodeAddress.SelectedIndex = 0;
			// Setting the index raises SelectedIndexChanged, which enables the phone number box
			// only when the first entry is a modem.
			_comboBoxConnectionType.SelectedIndex = 0;
			_nNet = 1;
			foreach (string strArgument in strArguments)
			{
				ProcessArgument(strArgument);
			}
		}

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
			// The worker is stopped before the base form is disposed, even when called from a
			// finalizer.
			if ( _workerThread != null )
			{
				_workerThread.StopThread();
				_workerThread = null;
			}
            if( disposing )
            {
                if (components != null) 
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }

		public void ProcessArgument( string strArgument )
		{
			// The value is the second field of the split, so anything after a second '=' is
			// dropped: "Password=a=b" sets the password to "a". An argument with no '=' has no
			// second field, and indexing it throws.
			char[] splitter = {'='};
			string strArgumentType = strArgument.Split(splitter)[0];
			string strArgumentValue = strArgument.Split(splitter)[1];
			switch ( strArgumentType )
			{
				case "Password":
					_textBoxPassword.Text = strArgumentValue;
					break;
				case "NodeID":
					// Node numbers start at 1 and list positions at 0: "NodeID=3" selects index 2,
					// the entry "3". A number outside 1 to 8 makes the assignment throw.
					_comboBoxNodeAddress.SelectedIndex = System.Int32.Parse( strArgumentValue ) - 1;
					break;
				case "NetID":
					_nNet = System.Int32.Parse( strArgumentValue );
					break;
				case "PhoneNumber":
					_textBoxPhoneNumber.Text = strArgumentValue;
					break;
				case "Connection":
					// A positive value selects "COM" plus that number, for example 4 selects COM4.
					// A negative value selects the modem whose number is its absolute value, counted
					// from 1 (the list numbers modems from 0). Zero, or a name not in the list,
					// leaves the selection as it was.
					int nComConnection = System.Int32.Parse( strArgumentValue );
					if ( nComConnection > 0 )
					{
						for (int i = 0 ; i < _comboBoxConnectionType.Items.Count ; i++ )
						{
							if ( _comboBoxConnectionType.Items[i].ToString().Equals( "COM" + nComConnection ) )
							{
								_comboBoxConnectionType.SelectedIndex = i;
								break;
							}
						}
					}
					else if ( nComConnection < 0 )
					{
						// modem
						int nModem = System.Math.Abs( nComConnection );
						// The item's ToString text is compared with the modem name:
						// "Connection=-2" reads the name of modem index 1 and selects the item
						// whose text matches it.
						string strModemName = Marshal.PtrToStringAnsi( GetModemName( nModem - 1 ) );
						for ( int i = 0 ; i < _comboBoxConnectionType.Items.Count ; i++ )
						{
							if (_comboBoxConnectionType.Items[i].ToString().Equals( strModemName ))
							{
								_comboBoxConnectionType.SelectedIndex = i;
								break;
							}
						}
					}
					break;
				default:
					break;
			}
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(FormMain));
			this._wizardControl = new WizardControl.Wizard();
			this._wizardPagePickFirmwareUpdate = new WizardControl.WizardPage();
			this.label6 = new System.Windows.Forms.Label();
			this.dataGridFirmwareUpdates = new System.Windows.Forms.DataGrid();
			this.buttonConfigure = new System.Windows.Forms.Button();
			this.buttonCheckForFirmwareUpdates = new System.Windows.Forms.Button();
			this._wizardPageEnterControllerInformation = new WizardControl.WizardPage();
			this.label7 = new System.Windows.Forms.Label();
			this._comboBoxNodeAddress = new System.Windows.Forms.ComboBox();
			this.label5 = new System.Windows.Forms.Label();
			this._labelPhoneNumber = new System.Windows.Forms.Label();
			this._textBoxPassword = new System.Windows.Forms.TextBox();
			this.label3 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.label1 = new System.Windows.Forms.Label();
			this._comboBoxConnectionType = new System.Windows.Forms.ComboBox();
			this._textBoxPhoneNumber = new System.Windows.Forms.TextBox();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this._wizardPageConnecting = new WizardControl.WizardPage();
			this.label4 = new System.Windows.Forms.Label();
			this._listBoxConnectionStatus = new System.Windows.Forms.ListBox();
			this.contextMenuFirmwareUpdates = new System.Windows.Forms.ContextMenu();
			this.menuItemFirmwareUpdateDelete = new System.Windows.Forms.MenuItem();
			this._wizardControl.SuspendLayout();
			this._wizardPagePickFirmwareUpdate.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.dataGridFirmwareUpdates)).BeginInit();
			this._wizardPageEnterControllerInformation.SuspendLayout();
			this.groupBox1.SuspendLayout();
			this._wizardPageConnecting.SuspendLayout();
			this.SuspendLayout();
			// 
			// _wizardControl
			// 
			this._wizardControl.BannerBitmap = ((System.Drawing.Image)(resources.GetObject("_wizardControl.BannerBitmap")));
			this._wizardControl.CloseForm = false;
			this._wizardControl.Controls.Add(this._wizardPagePickFirmwareUpdate);
			this._wizardControl.Controls.Add(this._wizardPageEnterControllerInformation);
			this._wizardControl.Controls.Add(this._wizardPageConnecting);
			this._wizardControl.Location = new System.Drawing.Point(0, 0);
			this._wizardControl.Name = "_wizardControl";
			this._wizardControl.Size = new System.Drawing.Size(497, 360);
			this._wizardControl.TabIndex = 0;
			this._wizardControl.Title = "AccessBase Firmware update";
			this._wizardControl.WelcomeBitmap = ((System.Drawing.Image)(resources.GetObject("_wizardControl.WelcomeBitmap")));
			this._wizardControl.WelcomeText = "This wizard will guide you through the process of updating the firmware in you Ac" +
				"cessBase controllers.";
			this._wizardControl.Load += new System.EventHandler(this._wizardControl_Load);
			this._wizardControl.Finished += new WizardControl.Wizard.FinishedEventHandler(this._wizardControl_Finished);
			this._wizardControl.BeforePageDisplayed += new WizardControl.Wizard.BeforePageDisplayedEventHandler(this._wizardControl_BeforePageDisplayed);
			this._wizardControl.AfterPageDisplayed += new WizardControl.Wizard.AfterPageDisplayedEventHandler(this._wizardControl_AfterPageDisplayed);
			this._wizardControl.Cancelled += new WizardControl.Wizard.CancelledEventHandler(this._wizardControl_Cancelled);
			this._wizardControl.ValidatePage += new WizardControl.Wizard.ValidatePageEventHandler(this._wizardControl_ValidatePage);
			// 
			// _wizardPagePickFirmwareUpdate
			// 
			this._wizardPagePickFirmwareUpdate.Controls.Add(this.label6);
			this._wizardPagePickFirmwareUpdate.Controls.Add(this.dataGridFirmwareUpdates);
			this._wizardPagePickFirmwareUpdate.Controls.Add(this.buttonConfigure);
			this._wizardPagePickFirmwareUpdate.Controls.Add(this.buttonCheckForFirmwareUpdates);
			this._wizardPagePickFirmwareUpdate.Description = "Select the firmware version to use for this update";
			this._wizardPagePickFirmwareUpdate.Heading = "Firmware Updates";
			this._wizardPagePickFirmwareUpdate.Location = new System.Drawing.Point(21, 71);
			this._wizardPagePickFirmwareUpdate.Name = "_wizardPagePickFirmwareUpdate";
			this._wizardPagePickFirmwareUpdate.Size = new System.Drawing.Size(456, 230);
			this._wizardPagePickFirmwareUpdate.TabIndex = 3;
			// 
			// label6
			// 
			this.label6.Location = new System.Drawing.Point(40, 80);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(384, 48);
			this.label6.TabIndex = 4;
			this.label6.Text = "The “Check for update” button will buffer the latest firmware releases on your PC" +
				" and enable you to update the firmware in your controllers.";
			// 
			// dataGridFirmwareUpdates
			// 
			this.dataGridFirmwareUpdates.AllowDrop = true;
			this.dataGridFirmwareUpdates.BackgroundColor = System.Drawing.SystemColors.Control;
			this.dataGridFirmwareUpdates.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.dataGridFirmwareUpdates.CaptionText = "Firmware Updates";
			this.dataGridFirmwareUpdates.DataMember = "";
			this.dataGridFirmwareUpdates.FlatMode = true;
			this.dataGridFirmwareUpdates.HeaderForeColor = System.Drawing.SystemColors.ControlText;
			this.dataGridFirmwareUpdates.Location = new System.Drawing.Point(24, 0);
			this.dataGridFirmwareUpdates.Name = "dataGridFirmwareUpdates";
			this.dataGridFirmwareUpdates.Size = new System.Drawing.Size(408, 168);
			this.dataGridFirmwareUpdates.TabIndex = 3;
			this.dataGridFirmwareUpdates.Visible = false;
			this.dataGridFirmwareUpdates.MouseDown += new System.Windows.Forms.MouseEventHandler(this.dataGridFirmwareUpdates_MouseDown);
			this.dataGridFirmwareUpdates.DragDrop += new System.Windows.Forms.DragEventHandler(this.dataGridFirmwareUpdates_DragDrop);
			this.dataGridFirmwareUpdates.DragEnter += new System.Windows.Forms.DragEventHandler(this.dataGridFirmwareUpdates_DragEnter);
			// 
			// buttonConfigure
			// 
			this.buttonConfigure.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.buttonConfigure.Location = new System.Drawing.Point(247, 176);
			this.buttonConfigure.Name = "buttonConfigure";
			this.buttonConfigure.TabIndex = 2;
			this.buttonConfigure.Text = "&Configure";
			this.buttonConfigure.Click += new System.EventHandler(this.buttonConfigure_Click);
			// 
			// buttonCheckForFirmwareUpdates
			// 
			this.buttonCheckForFirmwareUpdates.Location = new System.Drawing.Point(135, 176);
			this.buttonCheckForFirmwareUpdates.Name = "buttonCheckForFirmwareUpdates";
			this.buttonCheckForFirmwareUpdates.Size = new System.Drawing.Size(104, 23);
			this.buttonCheckForFirmwareUpdates.TabIndex = 1;
			this.buttonCheckForFirmwareUpdates.Text = "Check for &updates";
			this.buttonCheckForFirmwareUpdates.Click += new System.EventHandler(this.buttonCheckForFirmwareUpdates_Click);
			// 
			// _wizardPageEnterControllerInformation
			// 
			this._wizardPageEnterControllerInformation.Controls.Add(this.label7);
			this._wizardPageEnterControllerInformation.Controls.Add(this._comboBoxNodeAddress);
			this._wizardPageEnterControllerInformation.Controls.Add(this.label5);
			this._wizardPageEnterControllerInformation.Controls.Add(this._labelPhoneNumber);
			this._wizardPageEnterControllerInformation.Controls.Add(this._textBoxPassword);
			this._wizardPageEnterControllerInformation.Controls.Add(this.label3);
			this._wizardPageEnterControllerInformation.Controls.Add(this.label2);
			this._wizardPageEnterControllerInformation.Controls.Add(this.groupBox1);
			this._wizardPageEnterControllerInformation.Controls.Add(this.groupBox2);
			this._wizardPageEnterControllerInformation.Description = "Enter all connection information for the node to update";
			this._wizardPageEnterControllerInformation.Heading = "Controller Information";
			this._wizardPageEnterControllerInformation.Location = new System.Drawing.Point(21, 71);
			this._wizardPageEnterControllerInformation.Name = "_wizardPageEnterControllerInformation";
			this._wizardPageEnterControllerInformation.Size = new System.Drawing.Size(456, 230);
			this._wizardPageEnterControllerInformation.TabIndex = 1;
			// 
			// label7
			// 
			this.label7.BackColor = System.Drawing.SystemColors.ActiveCaption;
			this.label7.ForeColor = System.Drawing.SystemColors.ActiveCaptionText;
			this.label7.Location = new System.Drawing.Point(24, 200);
			this.label7.Name = "label7";
			this.label7.Size = new System.Drawing.Size(424, 32);
			this.label7.TabIndex = 10;
			this.label7.Text = "NOTE: The target controller will be down during the entire firmware update proces" +
				"s.  After the firmware update completes the controller must be reprogrammed.";
			// 
			// _comboBoxNodeAddress
			// 
			this._comboBoxNodeAddress.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this._comboBoxNodeAddress.Items.AddRange(new object[] {
																	  "1 (Master)",
																	  "2",
																	  "3",
																	  "4",
																	  "5",
																	  "6",
																	  "7",
																	  "8"});
			this._comboBoxNodeAddress.Location = new System.Drawing.Point(144, 160);
			this._comboBoxNodeAddress.Name = "_comboBoxNodeAddress";
			this._comboBoxNodeAddress.Size = new System.Drawing.Size(184, 21);
			this._comboBoxNodeAddress.TabIndex = 7;
			// 
			// label5
			// 
			this.label5.Location = new System.Drawing.Point(40, 160);
			this.label5.Name = "label5";
			this.label5.TabIndex = 6;
			this.label5.Text = "Network Address";
			this.label5.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// _labelPhoneNumber
			// 
			this._labelPhoneNumber.Location = new System.Drawing.Point(40, 96);
			this._labelPhoneNumber.Name = "_labelPhoneNumber";
			this._labelPhoneNumber.TabIndex = 4;
			this._labelPhoneNumber.Text = "Phone Number";
			this._labelPhoneNumber.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// _textBoxPassword
			// 
			this._textBoxPassword.Location = new System.Drawing.Point(144, 48);
			this._textBoxPassword.Name = "_textBoxPassword";
			this._textBoxPassword.PasswordChar = '*';
			this._textBoxPassword.Size = new System.Drawing.Size(184, 20);
			this._textBoxPassword.TabIndex = 3;
			this._textBoxPassword.Text = "";
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(40, 48);
			this.label3.Name = "label3";
			this.label3.TabIndex = 2;
			this.label3.Text = "Password";
			this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(40, 72);
			this.label2.Name = "label2";
			this.label2.TabIndex = 0;
			this.label2.Text = "Connection Type";
			this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.label1);
			this.groupBox1.Controls.Add(this._comboBoxConnectionType);
			this.groupBox1.Controls.Add(this._textBoxPhoneNumber);
			this.groupBox1.Location = new System.Drawing.Point(24, 0);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(408, 128);
			this.groupBox1.TabIndex = 8;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Network contact information";
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(16, 24);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(384, 23);
			this.label1.TabIndex = 0;
			this.label1.Text = "Enter connect information for the network which the node to update belongs";
			// 
			// _comboBoxConnectionType
			// 
			this._comboBoxConnectionType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this._comboBoxConnectionType.Location = new System.Drawing.Point(120, 72);
			this._comboBoxConnectionType.Name = "_comboBoxConnectionType";
			this._comboBoxConnectionType.Size = new System.Drawing.Size(184, 21);
			this._comboBoxConnectionType.TabIndex = 1;
			this._comboBoxConnectionType.SelectedIndexChanged += new System.EventHandler(this._comboBoxConnectionType_SelectedIndexChanged);
			// 
			// _textBoxPhoneNumber
			// 
			this._textBoxPhoneNumber.Location = new System.Drawing.Point(120, 96);
			this._textBoxPhoneNumber.Name = "_textBoxPhoneNumber";
			this._textBoxPhoneNumber.Size = new System.Drawing.Size(184, 20);
			this._textBoxPhoneNumber.TabIndex = 5;
			this._textBoxPhoneNumber.Text = "";
			// 
			// groupBox2
			// 
			this.groupBox2.Location = new System.Drawing.Point(24, 136);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(408, 56);
			this.groupBox2.TabIndex = 9;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "Target controller";
			// 
			// _wizardPageConnecting
			// 
			this._wizardPageConnecting.Controls.Add(this.label4);
			this._wizardPageConnecting.Controls.Add(this._listBoxConnectionStatus);
			this._wizardPageConnecting.Description = "Updating firmware in the specified node";
			this._wizardPageConnecting.Heading = "Updating";
			this._wizardPageConnecting.Location = new System.Drawing.Point(21, 71);
			this._wizardPageConnecting.Name = "_wizardPageConnecting";
			this._wizardPageConnecting.Size = new System.Drawing.Size(456, 230);
			this._wizardPageConnecting.TabIndex = 2;
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(24, 8);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(208, 16);
			this.label4.TabIndex = 2;
			this.label4.Text = "Progress:";
			this.label4.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// _listBoxConnectionStatus
			// 
			this._listBoxConnectionStatus.HorizontalScrollbar = true;
			this._listBoxConnectionStatus.Location = new System.Drawing.Point(24, 24);
			this._listBoxConnectionStatus.Name = "_listBoxConnectionStatus";
			this._listBoxConnectionStatus.Size = new System.Drawing.Size(408, 160);
			this._listBoxConnectionStatus.TabIndex = 1;
			// 
			// contextMenuFirmwareUpdates
			// 
			this.contextMenuFirmwareUpdates.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																										this.menuItemFirmwareUpdateDelete});
			// 
			// menuItemFirmwareUpdateDelete
			// 
			this.menuItemFirmwareUpdateDelete.Index = 0;
			this.menuItemFirmwareUpdateDelete.Text = "&Delete";
			this.menuItemFirmwareUpdateDelete.Click += new System.EventHandler(this.menuItemFirmwareUpdateDelete_Click);
			// 
			// FormMain
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(497, 360);
			this.Controls.Add(this._wizardControl);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.Name = "FormMain";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "AccessBase firmware update";
			this._wizardControl.ResumeLayout(false);
			this._wizardPagePickFirmwareUpdate.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.dataGridFirmwareUpdates)).EndInit();
			this._wizardPageEnterControllerInformation.ResumeLayout(false);
			this.groupBox1.ResumeLayout(false);
			this._wizardPageConnecting.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main( string [] strArguments )
		{
			// STAThread is required here because the grid's file drag-and-drop uses OLE, which
			// needs a single-threaded apartment.
			Application.Run(new FormMain( strArguments ));
		}

		public void MyCallback( IntPtr hDevice, uint dwMsg, uint dwCallbackInstance, uint dwParam1, uint dwParam2, uint dwParam3 )
		{
		}

		/// <summary>
		/// Replaces _dsPreferences with a fresh copy of the Preferences table; on failure the error
		/// is shown and the previous dataset is kept.
		/// </summary>
		private void LoadPreferences()
		{
			// load preferences with settings from the database
			try
			{
				// get data from Preferences table in database
				OleDbDataAdapter da = new OleDbDataAdapter( "SELECT * FROM Preferences", _oleDbConnection );
				_dsPreferences = new System.Data.DataSet();
				da.Fill( _dsPreferences, "Preferences" );
			}
			catch ( Exception ex )
			{
				MessageBox.Show( ex.Message );
			}
		}

		/// <summary>
		/// Fills the connection combo box with modems first, then COM ports, so modem entries come
		/// before port entries.
		/// </summary>
		private void FillConnectionList()
		{
			// add connection options to combox box.  includes modems, COM ports
			// search for and add modems
			int nModemCount = GetModemCount();

			for ( int i = 0 ; i < nModemCount ; i++ )
			{
				string strModemName = Marshal.PtrToStringAnsi( GetModemName( i ) );

				// An empty name means there is no usable modem at that index; the modem's index i
				// is stored with its entry.
				if ( strModemName.Length > 0 )
				{
					// found a modem
					_comboBoxConnectionType.Items.Add( new LineModem( strModemName, i ) );
				}
			}

			// search for and add com ports
			for (int iNumber = 1 ; iNumber <= 32 ; iNumber++)
			{
				
				// Each port number from 1 to 32 is probed by name, "COM1" to "COM32", and only
				// ports reported available are listed.
				SerialPort serialPort = new SerialPort( default(WithEvents), iNumber );
                // Check to see if com port is valid
                if ( serialPort.Available( "COM" + iNumber ) )

				{	// Does port exists?
					_comboBoxConnectionType.Items.Add( new LineComPort( iNumber ) );
				}
			}
		}

		private void _wizardControl_Load(object sender, System.EventArgs e)
		{
			// The Cancel button exists only once the wizard has loaded, so the confirmation
			// handler is attached here rather than in the constructor.
			_wizardControl.CancelButton.Click += new EventHandler( WizardCancel_Click );
		}

		private void WizardCancel_Click( object sender, EventArgs e )
		{
			if ( MessageBox.Show( this, "Firmware update is not complete, are you sure you want to cancel?", "End firmware update", MessageBoxButtons.YesNo, MessageBoxIcon.Question ) == DialogResult.Yes )
			{
				// The worker is stopped before the application exits, so no job keeps running
				// after the user confirms.
				_workerThread.StopThread();
				Application.Exit();
			}
		}

		/// <summary>
		/// Dispatch is by exact runtime type name, so only a LineModem enables the phone number
		/// fields; every other line type disables them.
		/// </summary>
		private void _comboBoxConnectionType_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			// pull selected line object from combo box
			SelectedLine selectedLine = (SelectedLine)_comboBoxConnectionType.Items[_comboBoxConnectionType.SelectedIndex];

			// figure out what type of line it is
			if ( selectedLine.GetType().Name.Equals( "LineModem" ) )
			{
				// show text boxes for modem
				_labelPhoneNumber.Enabled = true;
				_textBoxPhoneNumber.Enabled = true;
			}
			else
			{
				// hide text boxes for modem
				_labelPhoneNumber.Enabled = false;
				_textBoxPhoneNumber.Enabled = false;
			}
		}

		/// <summary>
		/// Sets e.Valid to false first, so any early return keeps the wizard on the current page;
		/// only a page that passes every check reaches the end and is allowed to advance.
		/// </summary>
		private void _wizardControl_ValidatePage( object sender, WizardControl.WizardPageValidateEventArgs e )
		{
			// allow next button to enable/disable dependent on page and data validation
			e.Valid = false;
			if ( _wizardControl.CurrentPage == _wizardPagePickFirmwareUpdate )
			{
				// has the user selected a firmware update?
				BindingManagerBase bm = this.BindingContext[ this.dataGridFirmwareUpdates.DataSource, this.dataGridFirmwareUpdates.DataMember ];
				// CurrentRowIndex is -1 when the grid has no current row, for example an empty
				// catalogue, and that is copied into the binding position tested below.
				bm.Position = this.dataGridFirmwareUpdates.CurrentRowIndex;

				if ( bm.Position == -1 )
				{
					string strMessagePickFirmwareUpdate = "Please select a firmware update.  Click the Check for Update button to get the latest firmware updates.";
					MessageBox.Show( this, strMessagePickFirmwareUpdate, "Check for firmware updates", MessageBoxButtons.OK, MessageBoxIcon.Error );
					return;
				}

			}
			else if ( _wizardControl.CurrentPage == _wizardPageEnterControllerInformation )
			{
				// pull selected line object from combo box
				SelectedLine selectedLine = (SelectedLine)_comboBoxConnectionType.Items[_comboBoxConnectionType.SelectedIndex];

				// figure out what type of line it is
				if ( selectedLine.GetType().Name.Equals( "LineModem" ) && _textBoxPhoneNumber.Text.Length == 0 )
				{
					string strMessagePhoneNumber = "To connect by modem a phone number is required.";
					MessageBox.Show( this, strMessagePhoneNumber, "Missing phone number", MessageBoxButtons.OK, MessageBoxIcon.Error );
					return;
				}
				if ( _textBoxPassword.Text.Length == 0 )
				{
					string strMessagePassword = "A password is required to connect to a network.";
					MessageBox.Show( this, strMessagePassword, "Missing password", MessageBoxButtons.OK, MessageBoxIcon.Error );
					return;
				}
			}
			// Detaches the shared status label from the page being left; AfterPageDisplayed adds
			// it to the next page.
			_wizardControl.CurrentPage.Controls.Remove( _labelStatus );
			e.Valid = true;
		}

		/// <summary>
		/// On the updating page both Back and Next are disabled; Next is enabled again only when
		/// the worker reports a successful string result.
		/// </summary>
		private void _wizardControl_AfterPageDisplayed(object sender, WizardControl.WizardPageEventArgs e)
		{
			// set back button enable status based on which page was displayed
			if ( _wizardControl.CurrentPage != _wizardPageConnecting )
			{
				_wizardControl.BackButton.Enabled = true;
			}
			else
			{
				_wizardControl.BackButton.Enabled = false;
				_wizardControl.NextButton.Enabled = false;
			}
			_labelStatus.Text = "";
			_wizardControl.CurrentPage.Controls.Add( _labelStatus );
		}

		/// <summary>
		/// Fills the caller's update with the newest catalogue row whose Target, Configuration and
		/// ProductLine match the controller, and returns true. It returns false when no row matches
		/// or the query fails. It opens and closes its own connection instead of using
		/// _oleDbConnection.
		/// </summary>
		private bool On_WorkerThreadMatchFirmwareUpdate( ref SelectedFirmwareUpdate selectedFirmwareUpdate )
		{
			// look in database for firmware update
			try
			{
				// get data from database
				OleDbConnection conn = GetDatabaseConnection();
				conn.Open();
				// OleDb binds '?' placeholders by position, so the three Add calls below must stay
				// in the same order as Target, Configuration and ProductLine in the query.
				string strQuery = "SELECT * FROM FirmwareUpdates WHERE Target = ? AND Configuration = ? AND ProductLine = ? ORDER BY Date DESC";
				OleDbDataAdapter da = new OleDbDataAdapter( strQuery, conn );
				// A null field becomes an empty string, which matches only rows that store an
				// empty value.
				da.SelectCommand.Parameters.Add( new OleDbParameter( "Target", selectedFirmwareUpdate.ControllerStatus.ControllerType ?? "" ) );
				da.SelectCommand.Parameters.Add( new OleDbParameter( "Configuration", selectedFirmwareUpdate.ControllerStatus.Configuration ?? "" ) );
				da.SelectCommand.Parameters.Add( new OleDbParameter( "ProductLine", ProductLine ?? "" ) );
				System.Data.DataSet ds = new System.Data.DataSet();
				da.Fill( ds, "FirmwareUpdates" );
				conn.Close();
				if ( ds.Tables["FirmwareUpdates"].Rows.Count > 0 )
				{
					// Row 0 is the newest match because of ORDER BY Date DESC.
					selectedFirmwareUpdate.FileName = ds.Tables["FirmwareUpdates"].Rows[0]["LocalFileUri"].ToString();
					selectedFirmwareUpdate.Version = ds.Tables["FirmwareUpdates"].Rows[0]["Version"].ToString();
					selectedFirmwareUpdate.Date = System.DateTime.Parse( ds.Tables["FirmwareUpdates"].Rows[0]["Date"].ToString() );
				}
				else
				{
					// matching firmware update not found
					return false;
				}
			}
			catch ( Exception ex )
			{
				MessageBox.Show( "The database query failed due to the following error:\n" + ex.ToString(), "Error quering the eventlog database", MessageBoxButtons.OK, MessageBoxIcon.Error );
				return false;
			}

			return true;
		}

		/// <summary>
		/// Handles every result the worker reports; which branch runs is chosen by the result's
		/// exact type name.
		/// </summary>
		private void On_WorkerThreadStatus( object sender, System.EventArgs threadResult )
		{
			ThreadResultString threadResultString;
			ThreadResultFirmwareUpdate threadResultFirmwareUpdate;
			ThreadResultProgress threadResultProgress;
			// Results come on the worker thread; the controls are changed on the form's own thread.
			if ( this.InvokeRequired )
			{
				this.Invoke( new DelegateWorkerResultEventHandler( On_WorkerThreadStatus ), new object[] { sender, threadResult } );
				return;
			}
			if ( threadResult.GetType().Name.Equals( "ThreadResultString" ) )
			{
				threadResultString = (ThreadResultString)threadResult;
				if ( _wizardControl.CurrentPage == _wizardPageConnecting )
				{
					// was it a success that all the data was sent?
					if ( threadResultString.Result == ThreadResult.ResultStatus.Success )
					{
						// allow user to move to finish page
						_wizardControl.NextButton.Enabled = true;
					}
					// do the appropriate action on the list box
					switch ( threadResultString.LineAction )
					{
						// AddNewLine starts a new progress line. ReplaceLatestLine overwrites the
						// last line and AddToLatestLine appends to it, and both need at least one
						// line already in the list. The label line after the switch needs one too.
						case ThreadResultString.Action.AddNewLine:
							_listBoxConnectionStatus.Items.Add( threadResultString.Status );
							break;
						case ThreadResultString.Action.ReplaceLatestLine:
							_listBoxConnectionStatus.Items[_listBoxConnectionStatus.Items.Count - 1] = threadResultString.Status;
							break;
						case ThreadResultString.Action.AddToLatestLine:
							_listBoxConnectionStatus.Items[_listBoxConnectionStatus.Items.Count-1] = _listBoxConnectionStatus.Items[_listBoxConnectionStatus.Items.Count-1] + threadResultString.Status;
							break;
					}
					// update status line with last line in the list box
					_labelStatus.Text = _listBoxConnectionStatus.Items[_listBoxConnectionStatus.Items.Count - 1].ToString();
				}
				else
				{
					// update status line
					_labelStatus.Text = threadResultString.Status;
				}
			}
			else if ( threadResult.GetType().Name.Equals( "ThreadResultFirmwareUpdate" ) )
			{
				// Invoke above is synchronous, so this branch finishes before the worker
				// continues. The worker can therefore read IsNew, or rely on the insert, once the
				// event returns.
				threadResultFirmwareUpdate = (ThreadResultFirmwareUpdate)threadResult;
				// A downloaded update is written to the catalogue. An update not yet downloaded is
				// only checked against it, and IsNew is set when no row has the same Date and
				// RemoteFileUri.
				if ( threadResultFirmwareUpdate.IsDownloaded )
				{
					// The insert changes the dataset bound to the grid; this already runs on the
					// form's own thread (see above).
					AddNewFirmwareUpdateToDatabase( threadResultFirmwareUpdate );
				}
				else
				{
					// is this a new firmware update?
					threadResultFirmwareUpdate.IsNew = !FirmwareUpdateExists( threadResultFirmwareUpdate );
				}
			}
			else if ( threadResult.GetType().Name.Equals( "ThreadResultProgress" ) )
			{
				threadResultProgress = (ThreadResultProgress)threadResult;
				_labelStatus.Text = threadResultProgress.ProgressString;
			}
		}

		/// <summary>
		/// Runs only for the updating page. It copies the wizard's inputs into the selected line
		/// object and gives the worker a job to connect to the controller.
		/// </summary>
		private void _wizardControl_BeforePageDisplayed(object sender, WizardControl.WizardPageDisplayedEventArgs e)
		{
			// display data will vary based on the next page
			if ( _wizardControl.CurrentPage == _wizardPagePickFirmwareUpdate )
			{
				return;
			}
			else if ( _wizardControl.CurrentPage == _wizardPageConnecting )
			{
				// valid all the input from the wizard
				// pull selected line object from combo box
				SelectedLine selectedLine = (SelectedLine)_comboBoxConnectionType.Items[_comboBoxConnectionType.SelectedIndex];

				// figure out what type of line it is
				if ( selectedLine.GetType().Name.Equals( "LineModem" ) )
				{
					// Only a modem line carries a phone number; serial lines ignore that box.
					LineModem lineModem = (LineModem)selectedLine;
					lineModem.PhoneNumber = _textBoxPhoneNumber.Text;
				}

				// clear previous information
				_listBoxConnectionStatus.Items.Clear();

				// setup info to access controller
				selectedLine.Password = _textBoxPassword.Text;
				selectedLine.Net = _nNet;
				// The combo index is 0-based and node numbers are 1-based: index 0, "1 (Master)",
				// becomes node 1.
				selectedLine.Node = _comboBoxNodeAddress.SelectedIndex + 1;

				// get result about selected firmware update
				BindingManagerBase bm = this.BindingContext[ this.dataGridFirmwareUpdates.DataSource, this.dataGridFirmwareUpdates.DataMember ];
				bm.Position = this.dataGridFirmwareUpdates.CurrentRowIndex;
				System.Data.DataRowView drv = bm.Current as System.Data.DataRowView;
				System.Data.DataRow row = drv.Row;

				// perform job
				_workerThread.SetThreadJob( new ThreadJobConnectToController( _workerThread, selectedLine ) );
			}
		}

		/// <summary>
		/// Starts a download check against the URI in the first Preferences row; preferences must
		/// have loaded with at least one row.
		/// </summary>
		private void buttonCheckForFirmwareUpdates_Click(object sender, System.EventArgs e)
		{
			// check for and download newest firmware update
			_workerThread.SetThreadJob( new ThreadJobCheckForNewFirmware( _workerThread, _dsPreferences.Tables["Preferences"].Rows[0]["URIFirmwareUpdate"].ToString() ) );
		}

		/// <summary>
		/// Builds a new, unopened connection to Data.mdb in the executable's folder through the Jet
		/// 4.0 provider; callers open and close it. It returns null only when construction throws,
		/// after showing the message.
		/// </summary>
		public static OleDbConnection GetDatabaseConnection()
		{
			string strConnectionString = "Jet OLEDB:Global Partial Bulk Ops=2;Jet OLEDB:Database Locking Mode=1;Data Source=\"" + System.IO.Path.GetDirectoryName( Application.ExecutablePath ) + "\\Data.mdb\";Mode=Share Deny None;Jet OLEDB:Engine Type=5;Provider=\"Microsoft.Jet.OLEDB.4.0\"";

			try
			{
				return new OleDbConnection( strConnectionString );
			}
			catch ( Exception ex )
			{
				MessageBox.Show( ex.Message );
			}
			return null;
		}

		/// <summary>
		/// Adds one catalogue row built from the result, stamped with ProductLine, and writes it to
		/// the database through the shared adapter and open connection. Because the row goes into
		/// the bound table, it also appears in the grid.
		/// </summary>
		public void AddNewFirmwareUpdateToDatabase( ThreadResultFirmwareUpdate result )
		{
			try
			{
				// The insert command is rebuilt on every call, since DeleteFirmwareUpdate also
				// reuses this adapter.
				_da.InsertCommand = new OleDbCommand();
				_da.InsertCommand.Connection = _oleDbConnection;
				// Date is bracketed because it is a reserved word in Jet SQL. OleDb binds the @
				// names by position, so the parameter order below must match the column list.
				_da.InsertCommand.CommandText = "INSERT INTO FirmwareUpdates([Date], Version, Target, Configuration, FileSize, Compressed, LocalFileUri, RemoteFileUri, ProductLine) VALUES(@Date, @Version, @Target, @Configuration, @FileSize, @Compressed, @LocalFileUri, @RemoteFileUri, @ProductLine)";
				// Each parameter names its source column, so its value is read from the row at
				// Update time and not from here.
				_da.InsertCommand.Parameters.Add( new OleDbParameter( "Date", OleDbType.DBTimeStamp, 0, "Date" ) );
				_da.InsertCommand.Parameters.Add( new OleDbParameter( "Version", OleDbType.Char, 0, "Version" ) );
				_da.InsertCommand.Parameters.Add( new OleDbParameter( "Target", OleDbType.Char, 0, "Target" ) );
				_da.InsertCommand.Parameters.Add( new OleDbParameter( "Configuration", OleDbType.Char, 0, "Configuration" ) );
				_da.InsertCommand.Parameters.Add( new OleDbParameter( "FileSize", OleDbType.BigInt, 0, "FileSize" ) );
				_da.InsertCommand.Parameters.Add( new OleDbParameter( "Compressed", OleDbType.Boolean, 0, "Compressed" ) );
				_da.InsertCommand.Parameters.Add( new OleDbParameter( "LocalFileUri", OleDbType.Char, 0, "LocalFileUri" ) );
				_da.InsertCommand.Parameters.Add( new OleDbParameter( "RemoteFileUri", OleDbType.Char, 0, "RemoteFileUri" ) );
				_da.InsertCommand.Parameters.Add( new OleDbParameter( "ProductLine", OleDbType.Char, 0, "ProductLine" ) );

				DataRow dr = _dsFirmwareUpdates.Tables["FirmwareUpdates"].NewRow();
				dr["Date"] = result.Date;
				dr["Target"] = result.Target;
				dr["Version"] = result.Version;
				dr["Configuration"] = result.Configuration;
				dr["Compressed"] = result.Compressed;
				dr["LocalFileUri"] = result.LocalFileUri;
				dr["RemoteFileUri"] = result.RemoteFileUri;
				dr["FileSize"] = result.FileSize;
				dr["ProductLine"] = ProductLine;

				// The row is now in the Added state; the Update below sends it through
				// InsertCommand.
				_dsFirmwareUpdates.Tables["FirmwareUpdates"].Rows.Add( dr );

				_da.Update(  _dsFirmwareUpdates, "FirmwareUpdates" );
				// Mono's DataGrid shows the first row added to an empty list only once its list is refreshed.
				((CurrencyManager)this.dataGridFirmwareUpdates.BindingContext[ this.dataGridFirmwareUpdates.DataSource ]).Refresh();
			}
			catch ( Exception ex )
			{
				MessageBox.Show( "The database query failed due to the following error:\n" + ex.ToString(), "Error quering the eventlog database", MessageBoxButtons.OK, MessageBoxIcon.Error );
			}
		}

		/// <summary>
		/// Checks only the in-memory table: a row matches when both its Date, parsed back from
		/// text, and its RemoteFileUri equal the result's.
		/// </summary>
		public bool FirmwareUpdateExists( ThreadResultFirmwareUpdate result )
		{
			for ( int i = 0 ; i < _dsFirmwareUpdates.Tables["FirmwareUpdates"].Rows.Count ; i++ )
			{
				if ( result.Date.Equals( System.DateTime.Parse( _dsFirmwareUpdates.Tables["FirmwareUpdates"].Rows[i]["Date"].ToString() ) ) && result.RemoteFileUri == _dsFirmwareUpdates.Tables["FirmwareUpdates"].Rows[i]["RemoteFileUri"].ToString() )
				{
					// found a match
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Opens the shared connection, loads the whole catalogue newest first, and binds the grid
		/// to a sorted view of it. On failure the grid stays hidden, as the designer left it.
		/// </summary>
		public void FillFirmwareUpdateDataGrid()
		{
			try
			{
				// get data from database
				_oleDbConnection = GetDatabaseConnection();
				// Left open for the form's lifetime; later inserts, deletes and the preferences
				// query depend on it.
				_oleDbConnection.Open();
				_da = new OleDbDataAdapter( "SELECT * FROM FirmwareUpdates ORDER BY Date DESC", _oleDbConnection );
				_dsFirmwareUpdates = new System.Data.DataSet();
				_da.Fill( _dsFirmwareUpdates, "FirmwareUpdates" );

				System.Data.DataView dv = new System.Data.DataView( this._dsFirmwareUpdates.Tables["FirmwareUpdates"] );
				// The view is read-only for row adds and deletes. New rows come only from
				// AddNewFirmwareUpdateToDatabase and deletion only from the context menu.
				dv.AllowNew = false;
				dv.AllowDelete = false;
				// The view keeps this order as rows are added, so new imports take their Date
				// position and are not put at the end.
				dv.Sort = "Date DESC";

				// set the datagrids column style
				CreateDataGridStyles( this.dataGridFirmwareUpdates );

				// bind data
				dataGridFirmwareUpdates.SetDataBinding( dv, null );
				// The grid starts hidden in the designer and is shown only once data is bound.
				dataGridFirmwareUpdates.Visible = true;
				dataGridFirmwareUpdates.BringToFront();
			}
			catch ( Exception ex )
			{
				MessageBox.Show( "The database query failed due to the following error:\n" + ex.ToString(), "Error quering the eventlog database", MessageBoxButtons.OK, MessageBoxIcon.Error );
			}
		}

		/// <summary>
		/// The style's MappingName must equal the bound table's name, "FirmwareUpdates", or the
		/// grid ignores the style and shows every column.
		/// </summary>
		private void CreateDataGridStyles( DataGrid dg )
		{
			// set datagrid to proper style, only do once
			if ( bStylesAddedToGrid )
			{
				return;
			}

			bStylesAddedToGrid = true;

			DataGridTableStyle dgts = new DataGridTableStyle();
			dgts.MappingName = "FirmwareUpdates";

			DataGridTextBoxColumn textCol;
			textCol = new DataGridTextBoxColumn();
			textCol.HeaderText = "Date";
			textCol.MappingName = "Date";
			textCol.Alignment = HorizontalAlignment.Center;
			textCol.Format = TimeFormat;
			textCol.Width = 120;
			textCol.ReadOnly = true;


			DataGridTextBoxColumn textCol2;
			textCol2 = new DataGridTextBoxColumn();
			textCol2.HeaderText = "Target";
			textCol2.MappingName = "Target";
			textCol2.Width = 100;

			DataGridTextBoxColumn textCol3;
			textCol3 = new DataGridTextBoxColumn();
			textCol3.HeaderText = "Configuration";
			textCol3.MappingName = "Configuration";
			textCol3.Alignment = HorizontalAlignment.Center;
			textCol3.Width = 80;

			DataGridTextBoxColumn textCol4;
			textCol4 = new DataGridTextBoxColumn();
			textCol4.HeaderText = "Version";
			textCol4.MappingName = "Version";
			textCol4.Alignment = HorizontalAlignment.Center;
			textCol4.Width = 50;

			// This order makes grid column 0 the Date and column 1 the Target, which the delete
			// confirmation reads by index.
			dgts.GridColumnStyles.AddRange( new DataGridColumnStyle[] {textCol, textCol2, textCol3, textCol4 } );
			dgts.ReadOnly = true;
			dg.TableStyles.Add( dgts );
		}

		private void buttonConfigure_Click(object sender, System.EventArgs e)
		{
			FormConfigure configureDlg = new FormConfigure();
			// Preferences are reloaded only when the dialog closes with OK, so a changed update
			// URI takes effect for the next check.
			if ( configureDlg.ShowDialog( this ) == DialogResult.OK )
			{
				// reload preferences
				LoadPreferences();
			}
		}

		/// <summary>
		/// Imports each dropped file. It skips files that fail validation, cannot be copied or
		/// carry another product line, and adds the rest to the catalogue. Each failure shows a
		/// message and moves on to the next file.
		/// </summary>
		private void dataGridFirmwareUpdates_DragDrop(object sender, System.Windows.Forms.DragEventArgs e)
		{
			// pull file from drag and drop
			// file is dropped file onto the firmware update table, it is copied to the update directory,
			//  firmware info is pulled from the file and results are placed in the firmware updates table
			if ( e.Data.GetDataPresent( DataFormats.FileDrop ) )
			{
				// pull file(s) from data
				string [] strFiles = ( string [] )e.Data.GetData(DataFormats.FileDrop);
				try
				{
					foreach ( string strSourceFile in strFiles )
					{
						if ( File.Exists( strSourceFile ) )
						{
							if ( !FileUpdateInfo.ValidateFile( strSourceFile ) )
							{
								MessageBox.Show( this, "The file " + strSourceFile + " does not contain a valid firmware update.", "Invalid File");
								continue;
							}
							// copy file to firmware update directory
							string strDestFile = System.IO.Path.GetDirectoryName( Application.ExecutablePath ) + "\\Firmware " + File.GetLastWriteTime( strSourceFile ).ToString( "MM-dd-yyyy HH-mm-ss" ) + ".bin";
							// The copy is named "Firmware " plus the source's last-write time as
							// MM-dd-yyyy HH-mm-ss plus ".bin". File.Copy does not overwrite, so a
							// second file with the same name lands in the catch below.
							try
							{
								File.Copy( strSourceFile, strDestFile );
							}
							catch ( Exception )
							{
								MessageBox.Show( this, "Error copying file or this update has already been imported.", "Import Error" );
								continue;
							}

							// create a template for the result string
							ThreadResultFirmwareUpdate result = new ThreadResultFirmwareUpdate();

							// pull firmware information out of the file
							FileUpdateInfo fileUpdateInfo = new FileUpdateInfo( strDestFile );

							// The product line is read from the copied file and must equal
							// ProductLine exactly.
							if (!fileUpdateInfo.ProductLine.Equals(ProductLine))
							{
								MessageBox.Show( this, "The firmware update is for an non-supported product line.", "Invalid Product Line" );
								continue;
							}
							// Formatting with TimeFormat and parsing back drops fractions of a
							// second, so the stored Date is whole seconds.
							result.Date = System.DateTime.Parse( File.GetLastWriteTime( strSourceFile ).ToString( TimeFormat, System.Globalization.CultureInfo.InvariantCulture ), System.Globalization.CultureInfo.InvariantCulture );
							result.Target = fileUpdateInfo.Target;
							result.Version = fileUpdateInfo.Version;
							result.Configuration = fileUpdateInfo.Configuration;
							// Stored as the text "False"; an imported file has no remote source,
							// so RemoteFileUri is empty.
							result.Compressed = false.ToString();
							result.LocalFileUri = strDestFile;
							result.RemoteFileUri = "";
							// The length is cast to int, so it is exact only for files under 2 GB.
							result.FileSize = (int)new FileInfo( strDestFile ).Length;

							// add the file to the database
							AddNewFirmwareUpdateToDatabase( result );
						}
					}
				} 
				catch ( Exception ex )
				{
					MessageBox.Show( ex.Message );
				}
			}
		}

		/// <summary>
		/// Only file drops get the Copy effect; anything else gets None and is refused.
		/// </summary>
		private void dataGridFirmwareUpdates_DragEnter(object sender, System.Windows.Forms.DragEventArgs e)
		{
			// allow files to be dragged this way
			if ( e.Data.GetDataPresent( DataFormats.FileDrop ) )
			{
				e.Effect = DragDropEffects.Copy;
			}
			else
			{
				e.Effect = DragDropEffects.None;
			}
		}

		/// <summary>
		/// The context menu opens only for a right-click that lands on a row. The screen point is
		/// saved because the menu handler runs after the mouse has moved.
		/// </summary>
		private void dataGridFirmwareUpdates_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			// handle right clicking
			if (e.Button == MouseButtons.Right)
			{
				// save the point for later use
				_rightMouseDownPoint = Control.MousePosition;

				// did the user point at a row?
				DataGrid.HitTestInfo hitTestInfo = dataGridFirmwareUpdates.HitTest( dataGridFirmwareUpdates.PointToClient( _rightMouseDownPoint ) );
				if ( hitTestInfo.Row != -1 )
				{
					contextMenuFirmwareUpdates.Show( this.dataGridFirmwareUpdates, new Point( e.X, e.Y ) );
				}
			}
		}

		private void menuItemFirmwareUpdateDelete_Click(object sender, System.EventArgs e)
		{
			// delete a firmware update from database and from disk
			Point ptClientRightMouseDown = dataGridFirmwareUpdates.PointToClient( _rightMouseDownPoint );
			// Hit-tests the saved point again, so the row deleted is the one under the original
			// right-click.
			DataGrid.HitTestInfo hitTestInfo = dataGridFirmwareUpdates.HitTest( ptClientRightMouseDown );
			int nIndexToDelete = hitTestInfo.Row;
			if ( nIndexToDelete == -1 )
			{
				return;
			}
			// Reads columns 1 and 0, Target and Date, from the grid, for example "delete the
			// <Target> firmware update from <Date>".
			string strMessageDelete = "Are you sure you want to delete the " + dataGridFirmwareUpdates[nIndexToDelete, 1].ToString() + " firmware update from " + dataGridFirmwareUpdates[nIndexToDelete, 0].ToString() + "?";
			// The default button is No, so pressing Enter does not delete.
			if ( MessageBox.Show( this, strMessageDelete, "Confirm Deletion", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2 ) == DialogResult.Yes )
			{
				DeleteFirmwareUpdate( nIndexToDelete );
			}
		}

		/// <summary>
		/// Removes the firmware file from disk first, then marks the row deleted and sends that to
		/// the database. If the file cannot be deleted, the method returns and the row stays.
		/// </summary>
		private void DeleteFirmwareUpdate( int nIndexToDelete )
		{
			try
			{
				// the grid shows the sorted view, so resolve the row through it
				DataRow rowToDelete = ((System.Data.DataView)dataGridFirmwareUpdates.DataSource)[nIndexToDelete].Row;
				// Replaces the shared adapter's select command and parameters before the delete is
				// set up.
				_da.SelectCommand.CommandText = "SELECT * FROM FirmwareUpdates WHERE Date = ?";
				_da.SelectCommand.Parameters.Clear();
				_da.SelectCommand.Parameters.Add( new OleDbParameter( "Date", rowToDelete["Date"] ) );
				_da.DeleteCommand = new OleDbCommand();
				_da.DeleteCommand.CommandText = "DELETE FROM FirmwareUpdates WHERE Date = @Date";
				_da.DeleteCommand.Parameters.Add( new OleDbParameter( "Date", OleDbType.DBTimeStamp, 0, "Date" ) );
				// The delete runs on the same open connection as the fill and inserts.
				_da.DeleteCommand.Connection = _oleDbConnection;
				try
				{
					if ( File.Exists( rowToDelete["LocalFileUri"].ToString() ) )
					{
						File.Delete( rowToDelete["LocalFileUri"].ToString() );
					}
				}
				catch ( Exception ex )
				{
					MessageBox.Show( ex.Message );
					return;
				}
				// Delete only marks the row; the Update below sends it through DeleteCommand and
				// removes it from the table and the view.
				rowToDelete.Delete();
				_da.Update( _dsFirmwareUpdates, "FirmwareUpdates" );
			}
			catch ( Exception ex )
			{
				MessageBox.Show( ex.Message );
			}
		}

		/// <summary>
		/// The wizard is set not to close the form itself, so finishing closes it here.
		/// </summary>
		private void _wizardControl_Finished(object sender, System.EventArgs e)
		{
			this.Close();
		}

		private void _wizardControl_Cancelled(object sender, System.EventArgs e)
		{
		}
	}
}
