/*
 * Drives FormMain the way a user does: it builds the form with command-line style arguments,
 * clicks buttons, reads and sets private fields by reflection, and answers modal dialogs from a
 * Windows Forms timer. Updates run against python3 helpers: controller.py emulates a controller on
 * a terminal link whose path goes into COM3 or MODEM, and http.server serves release files. The
 * constructor clears the executable folder and copies Data.sql there, so the first Open builds a
 * fresh database. Dispose disposes the forms, kills the helpers and removes the files.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Linear.AccessBase.FirmwareUpdate.Tests
{
	/// <summary>
	/// The jobs, driven through FormMain as a user drives it. The program keeps Data.mdb and its
	/// firmware files beside the executable, which in a test is the test host; each test starts
	/// there with a fresh database made from Data.sql and removes what it made.
	/// </summary>
	public class WizardTests : IDisposable
	{
		/// <summary>
		/// The program keeps its files beside Application.ExecutablePath, which here is the test
		/// host; Data.sql is copied in from the folder of the assembly holding FormMain.
		/// </summary>
		static readonly string ProgramFolder = Path.GetDirectoryName(Application.ExecutablePath);
		static readonly string TestFolder = Path.GetDirectoryName(typeof(FormMain).Assembly.Location);
		readonly string _temp = Path.Combine(Path.GetTempPath(), "fwtest-" + Guid.NewGuid().ToString("N").Substring(0, 8));
		readonly List<Process> _processes = new List<Process>();
		readonly List<Form> _forms = new List<Form>();

		public WizardTests()
		{
			Directory.CreateDirectory(_temp);
			RemoveProgramFiles();
			File.Copy(Path.Combine(TestFolder, "Data.sql"), Path.Combine(ProgramFolder, "Data.sql"), true);
			// Environment variables are process-wide. COM3 points at an existing file so that port
			// counts as available, and MODEM is cleared so an earlier test's value does not carry
			// over.
			Environment.SetEnvironmentVariable("COM3", "/dev/null");
			Environment.SetEnvironmentVariable("MODEM", null);
		}

		public void Dispose()
		{
			foreach (Form form in _forms)
				form.Dispose();
			foreach (Process process in _processes)
				if (!process.HasExited)
					process.Kill();
			RemoveProgramFiles();
			Directory.Delete(_temp, true);
		}

		static void RemoveProgramFiles()
		{
			foreach (string file in Directory.GetFiles(ProgramFolder, "Firmware *.bin").Concat(Directory.GetFiles(ProgramFolder, "Data.*")))
				File.Delete(file);
		}

		#region Helpers

		static T Field<T>(object owner, string name)
		{
			// Finds an instance field of any visibility by its exact name; a missing name gives a
			// null FieldInfo and so a NullReferenceException.
			return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(owner);
		}

		static void WaitFor(Func<bool> done, int seconds = 20)
		{
			DateTime end = DateTime.Now.AddSeconds(seconds);
			while (!done() && DateTime.Now < end)
			{
				// Pumping messages lets timer ticks, BeginInvoke calls and worker results reach
				// the form while the test waits. After the timeout the final Assert fails the
				// test.
				Application.DoEvents();
				Thread.Sleep(20);
			}
			Assert.True(done());
		}

		/// <summary>
		/// Runs action while a timer answers the dialogs it opens: each message box gets answer and
		/// its caption is returned; FormConfigure gets the next location and OK, or Cancel for null.
		/// </summary>
		static List<string> WithDialogs(Action action, DialogResult answer, params string[] locations)
		{
			List<string> captions = new List<string>();
			Queue<string> queue = new Queue<string>(locations);
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
			timer.Tick += delegate
			{
				Form[] open = Application.OpenForms.Cast<Form>().ToArray();
				// A box whose DialogResult is already set has been answered but may still be
				// visible, so skipping it records each caption once.
				Form box = open.FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && f.Visible && f.DialogResult == DialogResult.None);
				Form configure = open.FirstOrDefault(f => f is FormConfigure && f.Visible);
				if (box != null)
				{
					captions.Add(box.Text);
					box.DialogResult = answer;
				}
				else if (configure != null && queue.Count > 0 && open.All(f => f.GetType().Name != "MessageBoxForm" || !f.Visible))
				{
					string location = queue.Dequeue();
					if (location != null)
						Field<TextBox>(configure, "_textBoxURIFirmwareUpdate").Text = location;
					// The click is posted, so it runs after this tick returns rather than inside
					// it. A null location clicks Cancel, whose DialogResult closes the dialog
					// without saving.
					configure.BeginInvoke((MethodInvoker)Field<Button>(configure, location == null ? "buttonCancel" : "buttonOK").PerformClick);
				}
			};
			timer.Start();
			try
			{
				// Runs on this thread, and any modal dialog the action opens blocks it until a
				// tick answers that dialog.
				action();
			}
			finally
			{
				timer.Stop();
			}
			return captions;
		}

		FormMain Start(params string[] arguments)
		{
			FormMain form = new FormMain(arguments);
			_forms.Add(form);
			form.Show();
			Application.DoEvents();
			return form;
		}

		static List<string> Statuses(FormMain form)
		{
			List<string> statuses = new List<string>();
			// The handler may run off the test's thread, so it and every reader lock the list.
			Field<WorkerThread>(form, "_workerThread")._SetResultEvent += (sender, result) =>
			{
				if (result is ThreadResultString)
					lock (statuses) statuses.Add(((ThreadResultString)result).Status);
			};
			return statuses;
		}

		static bool Has(List<string> statuses, string status)
		{
			lock (statuses) return statuses.Contains(status);
		}

		static string[] Lines(ListBox list)
		{
			return list.Items.Cast<string>().ToArray();
		}

		/// <summary>
		/// The five header strings a firmware file carries at 0x10000. Its length is also the
		/// offset where the controller writes its own strings after them.
		/// </summary>
		const string Header = "AE-1000\0" + "3.45\0" + "12\0" + "AccessBase\0" + "A\0";

		static string Page(FormMain form)
		{
			return form._wizardControl.CurrentPage.Heading;
		}

		static DataGrid Grid(FormMain form)
		{
			return Field<DataGrid>(form, "dataGridFirmwareUpdates");
		}

		static int Rows(FormMain form)
		{
			// Counts rows in the grid's DataView, not painted rows; VisibleRowCount is checked
			// separately.
			return ((DataView)Grid(form).DataSource).Count;
		}

		/// <summary>
		/// 68 KiB and a part block: four blocks that don't compress, one that does, blocks of 0xFF, at
		/// 0x10000 the five header strings with room after them, and 64 bytes of 0x22 at the end.
		/// </summary>
		string MakeFirmware(string name, string productLine = "AccessBase", DateTime? written = null)
		{
			byte[] data = new byte[0x11040];
			// 0x11040 bytes. The first 0x4000 use a spread pattern, 0x5000 to 0x5FFF is 0x11, the
			// tail from 0x11000 is 64 bytes of 0x22, and the rest is 0xFF.
			for (int i = 0; i < data.Length; i++)
				data[i] = i < 0x4000 ? (byte)(i * 7 % 251) : i >= 0x5000 && i < 0x6000 ? (byte)0x11 : i >= 0x11000 ? (byte)0x22 : (byte)0xFF;
			// Zeros after the header end each string and leave room that the controller later
			// fills.
			Array.Clear(data, 0x10000, 0x100);
			Encoding.ASCII.GetBytes(Header.Replace("AccessBase", productLine)).CopyTo(data, 0x10000);
			string path = Path.Combine(_temp, name);
			File.WriteAllBytes(path, data);
			// The copied file's name comes from this time, for example "Firmware 12-01-2026
			// 10-00-00.bin" for the default.
			File.SetLastWriteTime(path, written ?? new DateTime(2026, 12, 1, 10, 0, 0));
			return path;
		}

		static List<string> Drop(FormMain form, string file)
		{
			DragEventArgs e = new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { file }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy);
			// Raises the grid's protected OnDragDrop directly with a FileDrop data object, so no
			// real drag is needed.
			MethodInfo onDragDrop = typeof(Control).GetMethod("OnDragDrop", BindingFlags.NonPublic | BindingFlags.Instance);
			return WithDialogs(() => onDragDrop.Invoke(Grid(form), new object[] { e }), DialogResult.OK);
		}

		static List<string> Next(FormMain form)
		{
			return WithDialogs(form._wizardControl.NextButton.PerformClick, DialogResult.OK);
		}

		static List<string> Configure(FormMain form, params string[] locations)
		{
			return WithDialogs(Field<Button>(form, "buttonConfigure").PerformClick, DialogResult.OK, locations);
		}

		/// <summary>Clicks "Check for updates" and returns the job's lines once it is done.</summary>
		static List<string> CheckForUpdates(FormMain form)
		{
			List<string> statuses = Statuses(form);
			WorkerThread worker = Field<WorkerThread>(form, "_workerThread");
			Field<Button>(form, "buttonCheckForFirmwareUpdates").PerformClick();
			// The texts must match the program's own, spelling included. The second wait makes
			// sure the worker is back to idle, so the next check does not start while the job is
			// still finishing.
			WaitFor(() => { lock (statuses) return statuses.Any(s => s == "No new updates avaible." || s == "New updates downloaded." || s.StartsWith("Error: ")); });
			WaitFor(() => Field<ThreadJob>(worker, "_currentJob") is ThreadJobIdle);
			return statuses;
		}

		string StartController(string status, string password = "secret")
		{
			string stubs = TestFolder;
			// Climbs from the test folder until it finds stubs/controller.py.
			while (!File.Exists(Path.Combine(stubs, "stubs/controller.py")))
				stubs = Path.GetDirectoryName(stubs);
			string link = Path.Combine(_temp, "tty");
			// The emulator gets the link path, the password, the status bytes (for example "0x02
			// 0x34") and flash.bin, where it writes what it receives. The link exists only once
			// the emulator has started, hence the wait.
			_processes.Add(Process.Start(new ProcessStartInfo("python3", "\"" + stubs + "/stubs/controller.py\" " + link + " " + password +
				" 1 1 " + status + " A " + Path.Combine(_temp, "flash.bin")) { UseShellExecute = false, RedirectStandardOutput = true }));
			WaitFor(() => File.Exists(link));
			return link;
		}

		/// <summary>
		/// Lists the firmware, walks to the updating page and waits for the job's last line; the
		/// status line changes only on the form's thread.
		/// </summary>
		FormMain Update(params string[] arguments)
		{
			FormMain form = Start(arguments);
			// Welcome page, then the firmware page with one dropped file, then the controller
			// page. The last Next starts the job and must raise no dialog.
			Next(form);
			Drop(form, MakeFirmware("update.bin"));
			Next(form);
			List<int> threads = new List<int>();
			// Records the thread of each status label change; the assert below requires every
			// change to come from the test's own UI thread.
			Field<Label>(form, "_labelStatus").TextChanged += delegate { lock (threads) threads.Add(Thread.CurrentThread.ManagedThreadId); };
			Assert.Empty(Next(form));
			Assert.Equal("Updating", Page(form));
			ListBox status = Field<ListBox>(form, "_listBoxConnectionStatus");
			// Flashing 0x12000 bytes through the emulator takes a while, hence sixty seconds.
			WaitFor(() => Lines(status).Any(s => s.StartsWith("Firmware update")), 60);
			lock (threads) Assert.All(threads, thread => Assert.Equal(Thread.CurrentThread.ManagedThreadId, thread));
			return form;
		}

		void AssertFlashIsTheFirmware(FormMain form)
		{
			Assert.Contains("Firmware update complete.", Lines(Field<ListBox>(form, "_listBoxConnectionStatus")));
			// The last part block goes as a whole block, filled up with 0xFF.
			byte[] expected = Enumerable.Repeat((byte)0xFF, 0x12000).ToArray();
			File.ReadAllBytes(Path.Combine(_temp, "update.bin")).CopyTo(expected, 0);
			// These strings are what the flash is expected to hold right after the header once the
			// update is done.
			Encoding.ASCII.GetBytes("1\0Updated Controller 1\0AE-1000\0secret\0").CopyTo(expected, 0x10000 + Header.Length);
			WaitFor(() => File.Exists(Path.Combine(_temp, "flash.bin")));
			Assert.Equal(expected, File.ReadAllBytes(Path.Combine(_temp, "flash.bin")));
			Assert.True(form._wizardControl.NextButton.Enabled);
		}

		/// <summary>Serves the test folder over http with python3 and the arguments given; returns its address.</summary>
		string Serve(string script)
		{
			// Port 0 lets the system pick a free port, which is released so python3 can bind it. A
			// fixed one-second sleep then gives the server time to listen.
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			int port = ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();
			_processes.Add(Process.Start(new ProcessStartInfo("python3", script + " " + port + " --bind 127.0.0.1") { WorkingDirectory = _temp, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }));
			Thread.Sleep(1000);
			return "http://localhost:" + port;
		}

		#endregion

		[Fact]
		public void StartFillsTheControllerPageFromTheArguments()
		{
			// With MODEM set, the modem entry is offered among the connection types.
			Environment.SetEnvironmentVariable("MODEM", "/dev/null");
			FormMain form = Start("Password=secret", "NodeID=3", "NetID=2", "Connection=3");
			Assert.Equal("secret", Field<TextBox>(form, "_textBoxPassword").Text);
			// NodeID=3 selects index 2, so the node list starts at 1.
			Assert.Equal(2, Field<ComboBox>(form, "_comboBoxNodeAddress").SelectedIndex);
			Assert.Equal(2, Field<int>(form, "_nNet"));
			Assert.Equal("COM3", Field<ComboBox>(form, "_comboBoxConnectionType").SelectedItem.ToString());

			// Connection is given twice and the later value, -1, wins, selecting the modem entry.
			form = Start("Connection=3", "Connection=-1", "PhoneNumber=5551234");
			Assert.IsType<LineModem>(Field<ComboBox>(form, "_comboBoxConnectionType").SelectedItem);
			Assert.Equal("5551234", Field<TextBox>(form, "_textBoxPhoneNumber").Text);
		}

		[Fact]
		public void ConfigureStoresTheLocationThatTheNextCheckReads()
		{
			FormMain form = Start();
			Next(form);
			Assert.Equal(new[] { "Missing location" }, Configure(form, "", _temp));
			Assert.Equal("Checking " + _temp + " for firmware updates...", CheckForUpdates(form)[0]);

			// Cancel leaves the stored location as it was, so the next check still reads _temp.
			Assert.Empty(Configure(form, new string[] { null }));
			Assert.Equal("Checking " + _temp + " for firmware updates...", CheckForUpdates(form)[0]);
		}

		[Fact]
		public void CheckForUpdatesDownloadsNewReleasesFromAFolderOrHttp()
		{
			MakeFirmware("release.bin");
			MakeFirmware("other.bin", "OtherLine", new DateTime(2026, 12, 2, 10, 0, 0));
			// Two releases: the one for OtherLine is skipped, so only the AccessBase release
			// becomes a row.
			File.WriteAllText(Path.Combine(_temp, "LinearFirmwareUpdates.xml"), "<FirmwareReleases>" +
				"<Release ProductLine=\"OtherLine\"><Compressed>False</Compressed><Format>Binary</Format><FileUri>other.bin</FileUri></Release>" +
				"<Release ProductLine=\"AccessBase\"><Compressed>False</Compressed><Format>Binary</Format><FileUri>release.bin</FileUri></Release>" +
				"</FirmwareReleases>");
			FormMain form = Start();
			Next(form);
			Configure(form, _temp + "/");
			Assert.Contains("New updates downloaded.", CheckForUpdates(form));
			Assert.Equal(1, Rows(form));
			Assert.Equal(1, Grid(form).VisibleRowCount);
			// Grid columns 1 to 3 hold target, configuration and version.
			Assert.Equal(new object[] { "AE-1000", "A", "3.45" }, new[] { Grid(form)[0, 1], Grid(form)[0, 2], Grid(form)[0, 3] });
			Assert.Single(Directory.GetFiles(ProgramFolder, "Firmware *.bin"));
			Assert.Contains("No new updates avaible.", CheckForUpdates(form));
			// A new FormMain reads the same row back from the database.
			Assert.Equal(1, Rows(Start()));

			// http.server serves _temp, its working directory. The unchanged file is not new,
			// while the same file with a later write time is downloaded again.
			Configure(form, Serve("-m http.server"));
			Assert.Contains("No new updates avaible.", CheckForUpdates(form));
			File.SetLastWriteTime(Path.Combine(_temp, "release.bin"), new DateTime(2026, 12, 3, 10, 0, 0));
			Assert.Contains("New updates downloaded.", CheckForUpdates(form));
			Assert.Equal(2, Rows(form));

			// A transfer that ends short of the length the server gave is an error, not a wait.
			File.WriteAllText(Path.Combine(_temp, "short.py"), "import http.server, sys\n" +
				"class Short(http.server.SimpleHTTPRequestHandler):\n" +
				"    def send_header(self, name, value):\n" +
				"        super().send_header(name, str(int(value) + 1000) if name == 'Content-Length' and self.path.endswith('.bin') else value)\n" +
				"http.server.test(Short, port=int(sys.argv[1]), bind='127.0.0.1')\n");
			Configure(form, Serve("short.py"));
			File.SetLastWriteTime(Path.Combine(_temp, "release.bin"), new DateTime(2026, 12, 4, 10, 0, 0));
			Assert.StartsWith("Error: ", CheckForUpdates(form).Last());
			Assert.Equal(2, Rows(form));
			// Neither the row nor the copied file from the failed transfer is kept.
			Assert.Equal(2, Directory.GetFiles(ProgramFolder, "Firmware *.bin").Length);

			Configure(form, Path.Combine(_temp, "missing"));
			Assert.StartsWith("Error: ", CheckForUpdates(form)[1]);
		}

		[Fact]
		public void DroppedFirmwareIsCheckedCopiedAndListed()
		{
			FormMain form = Start();
			Next(form);
			Assert.Empty(Drop(form, MakeFirmware("good.bin")));
			Assert.True(Grid(form).Visible);
			Assert.Equal(1, Rows(form));
			Assert.Equal("AE-1000", Grid(form)[0, 1]);
			Assert.True(File.Exists(Path.Combine(ProgramFolder, "Firmware 12-01-2026 10-00-00.bin")));

			// The size is right but the header is not valid, which gives "Invalid File".
			File.WriteAllText(Path.Combine(_temp, "bad.bin"), new string('x', 0x10040));
			Assert.Equal(new[] { "Invalid File" }, Drop(form, Path.Combine(_temp, "bad.bin")));
			Assert.Equal(new[] { "Invalid Product Line" }, Drop(form, MakeFirmware("other.bin", "OtherLine", new DateTime(2026, 12, 2, 10, 0, 0))));
			// Dropping the same file again is refused and adds no row.
			Assert.Equal(new[] { "Import Error" }, Drop(form, Path.Combine(_temp, "good.bin")));
			Assert.Equal(1, Rows(Start()));

			CultureInfo culture = Thread.CurrentThread.CurrentCulture;
			Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");    // day first, '.' between
			try
			{
				Assert.Empty(Drop(form, MakeFirmware("late.bin", written: new DateTime(2026, 12, 3, 10, 0, 0))));
			}
			finally
			{
				Thread.CurrentThread.CurrentCulture = culture;
			}
			// Under a day-first culture the date is still stored correctly, and the view lists the
			// newer row first.
			Assert.Equal(new DateTime(2026, 12, 3, 10, 0, 0), ((DataView)Grid(form).DataSource)[0]["Date"]);
		}

		[Fact]
		public void DeleteRemovesTheRowAndTheFile()
		{
			FormMain form = Start();
			Next(form);
			Drop(form, MakeFirmware("good.bin"));
			System.Drawing.Rectangle cell = Grid(form).GetCellBounds(0, 1);
			// Stores a screen point inside cell (0, 1), as a right-click would, so Delete acts on
			// row 0.
			typeof(FormMain).GetField("_rightMouseDownPoint", BindingFlags.NonPublic | BindingFlags.Instance)
				.SetValue(form, Grid(form).PointToScreen(new System.Drawing.Point(cell.X + 2, cell.Y + 2)));
			MenuItem delete = Field<MenuItem>(form, "menuItemFirmwareUpdateDelete");
			// No keeps the row. Yes removes the row, the copied file and the database record.
			Assert.Equal(new[] { "Confirm Deletion" }, WithDialogs(delete.PerformClick, DialogResult.No));
			Assert.Equal(1, Rows(form));
			Assert.Equal(new[] { "Confirm Deletion" }, WithDialogs(delete.PerformClick, DialogResult.Yes));
			Assert.Equal(0, Rows(form));
			Assert.Empty(Directory.GetFiles(ProgramFolder, "Firmware *.bin"));
			Assert.Equal(0, Rows(Start()));
		}

		[Fact]
		public void NextChecksEachPage()
		{
			Environment.SetEnvironmentVariable("MODEM", "/dev/null");
			FormMain form = Start();
			Assert.Empty(Next(form));
			// With no firmware listed, the firmware page raises this box and stays put.
			Assert.Equal(new[] { "Check for firmware updates" }, Next(form));
			Assert.Equal("Firmware Updates", Page(form));
			Drop(form, MakeFirmware("good.bin"));
			Assert.Empty(Next(form));
			Assert.Equal("Controller Information", Page(form));

			ComboBox connection = Field<ComboBox>(form, "_comboBoxConnectionType");
			TextBox phone = Field<TextBox>(form, "_textBoxPhoneNumber");
			Assert.True(phone.Enabled);
			// With MODEM set, the first connection entry needs a phone number; index 1 disables
			// the phone box and moves the check on to the password.
			Assert.Equal(new[] { "Missing phone number" }, Next(form));
			connection.SelectedIndex = 1;
			Assert.False(phone.Enabled);
			Assert.Equal(new[] { "Missing password" }, Next(form));
			Assert.Equal("Controller Information", Page(form));

			form._wizardControl.BackButton.PerformClick();
			Assert.Equal("Firmware Updates", Page(form));
			// Cancel asks first: No keeps the form, and Yes closes and disposes it.
			Assert.Equal(new[] { "End firmware update" }, WithDialogs(form._wizardControl.CancelButton.PerformClick, DialogResult.No));
			Assert.False(form.IsDisposed);
			Assert.Equal(new[] { "End firmware update" }, WithDialogs(form._wizardControl.CancelButton.PerformClick, DialogResult.Yes));
			Assert.True(form.IsDisposed);
		}

		[Fact]
		public void UpdateOverAComPortWritesTheFirmwareAndFinishes()
		{
			Environment.SetEnvironmentVariable("COM3", StartController("0x02 0x34"));
			FormMain form = Update("Password=secret", "NodeID=1", "NetID=1", "Connection=3");
			AssertFlashIsTheFirmware(form);
			// After the update, Next shows the finish page, and Next there closes the form.
			Next(form);
			Assert.Equal("Finished", Page(form));
			Next(form);
			Assert.True(form.IsDisposed);
		}

		[Fact]
		public void UpdateOverTheModemWritesTheFirmware()
		{
			Environment.SetEnvironmentVariable("MODEM", StartController("0x02 0x34"));
			FormMain form = Update("Password=secret", "NodeID=1", "NetID=1", "Connection=-1", "PhoneNumber=5551234");
			Assert.Contains("Dialing 5551234...", Lines(Field<ListBox>(form, "_listBoxConnectionStatus")));
			AssertFlashIsTheFirmware(form);
		}

		[Fact]
		public void UpdateFailsOnAWrongPasswordOrNoMatchingFirmware()
		{
			Environment.SetEnvironmentVariable("COM3", StartController("0x12 0x34"));
			ListBox status = Field<ListBox>(Update("Password=wrong", "Connection=3"), "_listBoxConnectionStatus");
			// The first two status lines are connection progress; a wrong password ends the job
			// right after them.
			Assert.Equal(new[] { "Login error.", "Firmware update failed." }, Lines(status).Skip(2));

			status = Field<ListBox>(Update("Password=secret", "Connection=3"), "_listBoxConnectionStatus");
			Assert.Contains("Getting controller configuration...Found AM3 version 2.34 configuration A.", Lines(status));
			// The same emulator answers again. The controller is found, but the dropped file
			// targets AE-1000, so nothing matches.
			Assert.Equal(new[] { "Error: No Firmware update matching selected controller.", "Firmware update failed." }, Lines(status).Skip(4));
		}
	}
}
