// Stand-in for the outside wizard control library (namespace WizardControl) that FormMain is
// built on and that no package registry serves. A small working Windows Forms wizard with only
// the members FormMain uses: a welcome page, the pages added to Controls in order, a finish page,
// a banner with the current page's Heading and Description, and Back, Next and Cancel buttons.
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace WizardControl
{
	public class WizardPage : Panel
	{
		private string _strHeading = "";
		private string _strDescription = "";

		public string Heading { get { return _strHeading; } set { _strHeading = value; } }
		public string Description { get { return _strDescription; } set { _strDescription = value; } }
	}

	public class WizardPageEventArgs : EventArgs
	{
	}

	public class WizardPageDisplayedEventArgs : EventArgs
	{
	}

	public class WizardPageValidateEventArgs : EventArgs
	{
		private bool _bValid = true;

		public bool Valid { get { return _bValid; } set { _bValid = value; } }
	}

	public class Wizard : UserControl
	{
		public delegate void FinishedEventHandler(object sender, EventArgs e);
		public delegate void CancelledEventHandler(object sender, EventArgs e);
		public delegate void BeforePageDisplayedEventHandler(object sender, WizardPageDisplayedEventArgs e);
		public delegate void AfterPageDisplayedEventHandler(object sender, WizardPageEventArgs e);
		public delegate void ValidatePageEventHandler(object sender, WizardPageValidateEventArgs e);

		public event FinishedEventHandler Finished;
		public event CancelledEventHandler Cancelled;
		public event BeforePageDisplayedEventHandler BeforePageDisplayed;
		public event AfterPageDisplayedEventHandler AfterPageDisplayed;
		public event ValidatePageEventHandler ValidatePage;

		private ArrayList _pages = new ArrayList();
		private int _nCurrentPage = -1;
		private bool _bCloseForm = true;
		private WizardPage _welcomePage = new WizardPage();
		private WizardPage _finishPage = new WizardPage();
		private PictureBox _pictureBanner = new PictureBox();
		private PictureBox _pictureWelcome = new PictureBox();
		private Label _labelHeading = new Label();
		private Label _labelDescription = new Label();
		private Label _labelTitle = new Label();
		private Label _labelWelcomeText = new Label();
		private Button _buttonBack = new Button();
		private Button _buttonNext = new Button();
		private Button _buttonCancel = new Button();

		public Wizard()
		{
			Size = new Size(497, 360);

			Panel banner = new Panel();
			banner.BackColor = Color.White;
			banner.Location = new Point(0, 0);
			banner.Size = new Size(497, 64);
			_labelHeading.Font = new Font(Font, FontStyle.Bold);
			_labelHeading.Location = new Point(16, 10);
			_labelHeading.Size = new Size(400, 18);
			_labelDescription.Location = new Point(32, 30);
			_labelDescription.Size = new Size(384, 30);
			_pictureBanner.Location = new Point(430, 8);
			_pictureBanner.Size = new Size(48, 48);
			_pictureBanner.SizeMode = PictureBoxSizeMode.StretchImage;
			banner.Controls.AddRange(new Control[] { _labelHeading, _labelDescription, _pictureBanner });
			Controls.Add(banner);

			_pictureWelcome.Location = new Point(0, 0);
			_pictureWelcome.Size = new Size(120, 230);
			_pictureWelcome.SizeMode = PictureBoxSizeMode.StretchImage;
			_labelTitle.Font = new Font(Font.FontFamily, 12, FontStyle.Bold);
			_labelTitle.Location = new Point(136, 8);
			_labelTitle.Size = new Size(310, 48);
			_labelWelcomeText.Location = new Point(136, 64);
			_labelWelcomeText.Size = new Size(310, 120);
			_welcomePage.Controls.AddRange(new Control[] { _pictureWelcome, _labelTitle, _labelWelcomeText });
			_finishPage.Heading = "Finished";
			_finishPage.Description = "Click Finish to close the wizard";

			_buttonBack.Text = "< &Back";
			_buttonBack.Location = new Point(250, 325);
			_buttonBack.Click += new EventHandler(OnBackClick);
			_buttonNext.Text = "&Next >";
			_buttonNext.Location = new Point(330, 325);
			_buttonNext.Click += new EventHandler(OnNextClick);
			_buttonCancel.Text = "Cancel";
			_buttonCancel.Location = new Point(410, 325);
			_buttonCancel.Click += new EventHandler(OnCancelClick);
			Controls.AddRange(new Control[] { _buttonBack, _buttonNext, _buttonCancel, _welcomePage, _finishPage });
		}

		public Image BannerBitmap { get { return _pictureBanner.Image; } set { _pictureBanner.Image = value; } }
		public Image WelcomeBitmap { get { return _pictureWelcome.Image; } set { _pictureWelcome.Image = value; } }
		public string WelcomeText { get { return _labelWelcomeText.Text; } set { _labelWelcomeText.Text = value; } }
		public string Title { get { return _labelTitle.Text; } set { _labelTitle.Text = value; _welcomePage.Heading = value; } }
		public bool CloseForm { get { return _bCloseForm; } set { _bCloseForm = value; } }
		public WizardPage CurrentPage { get { return _nCurrentPage < 0 ? null : (WizardPage)_pages[_nCurrentPage]; } }
		public Button BackButton { get { return _buttonBack; } }
		public Button NextButton { get { return _buttonNext; } }
		public Button CancelButton { get { return _buttonCancel; } }

		protected override void OnControlAdded(ControlEventArgs e)
		{
			// The welcome page comes first and the finish page last; the caller's pages go between.
			base.OnControlAdded(e);
			WizardPage page = e.Control as WizardPage;
			if (page == null)
				return;
			if (page == _finishPage)
				_pages.Add(page);
			else if (page == _welcomePage)
				_pages.Insert(0, page);
			else
				_pages.Insert(_pages.Count - 1, page);
			page.Location = new Point(21, 71);
			page.Size = new Size(456, 230);
			page.Visible = false;
		}

		protected override void OnLoad(EventArgs e)
		{
			ShowPage(0);
			base.OnLoad(e);
		}

		private void ShowPage(int nPage)
		{
			if (CurrentPage != null)
				CurrentPage.Visible = false;
			_nCurrentPage = nPage;
			if (BeforePageDisplayed != null)
				BeforePageDisplayed(this, new WizardPageDisplayedEventArgs());
			_labelHeading.Text = CurrentPage.Heading;
			_labelDescription.Text = CurrentPage.Description;
			CurrentPage.Visible = true;
			CurrentPage.BringToFront();
			_buttonNext.Text = CurrentPage == _finishPage ? "&Finish" : "&Next >";
			_buttonNext.Enabled = true;
			_buttonBack.Enabled = nPage > 0;
			if (AfterPageDisplayed != null)
				AfterPageDisplayed(this, new WizardPageEventArgs());
		}

		private void OnNextClick(object sender, EventArgs e)
		{
			if (CurrentPage == _finishPage)
			{
				if (Finished != null)
					Finished(this, EventArgs.Empty);
				if (_bCloseForm && ParentForm != null)
					ParentForm.Close();
				return;
			}
			WizardPageValidateEventArgs validate = new WizardPageValidateEventArgs();
			if (ValidatePage != null)
				ValidatePage(this, validate);
			if (validate.Valid)
				ShowPage(_nCurrentPage + 1);
		}

		private void OnBackClick(object sender, EventArgs e)
		{
			if (_nCurrentPage > 0)
				ShowPage(_nCurrentPage - 1);
		}

		private void OnCancelClick(object sender, EventArgs e)
		{
			if (Cancelled != null)
				Cancelled(this, EventArgs.Empty);
			if (_bCloseForm && ParentForm != null)
				ParentForm.Close();
		}
	}
}
