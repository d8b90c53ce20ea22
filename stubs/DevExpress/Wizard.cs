// Stands in for DevExpress XtraWizard (the WinForms wizard control and its pages) under Mono: a control that shows one page at a time with Back, Next, Cancel and Finish buttons.
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace DevExpress.XtraWizard
{
    public enum WizardStyle
    {
        Wizard97,
        WizardAero
    }

    public enum Direction
    {
        Forward,
        Backward
    }

    /// <summary>
    /// A page of the wizard; its Text is the title the wizard shows above it, and AllowNext,
    /// AllowBack and AllowCancel enable the wizard's buttons while it is shown.
    /// </summary>
    public class BaseWizardPage : Panel
    {
        private bool allowNext = true;
        private bool allowBack = true;
        private bool allowCancel = true;

        public bool AllowNext
        {
            get { return this.allowNext; }
            set { this.allowNext = value; this.UpdateWizard(); }
        }

        public bool AllowBack
        {
            get { return this.allowBack; }
            set { this.allowBack = value; this.UpdateWizard(); }
        }

        public bool AllowCancel
        {
            get { return this.allowCancel; }
            set { this.allowCancel = value; this.UpdateWizard(); }
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            if (this.Parent != null)
            {
                this.Parent.Invalidate();
            }
        }

        private void UpdateWizard()
        {
            WizardControl wizard = this.Parent as WizardControl;
            if (wizard != null && wizard.SelectedPage == this)
            {
                wizard.UpdateButtons();
            }
        }
    }

    /// <summary>
    /// The first page.
    /// </summary>
    public class WelcomeWizardPage : BaseWizardPage
    {
    }

    /// <summary>
    /// An inner page, with a description under its title.
    /// </summary>
    public class WizardPage : BaseWizardPage
    {
        private string descriptionText;

        public string DescriptionText
        {
            get { return this.descriptionText; }
            set
            {
                this.descriptionText = value;
                if (this.Parent != null)
                {
                    this.Parent.Invalidate();
                }
            }
        }
    }

    /// <summary>
    /// The last page.
    /// </summary>
    public class CompletionWizardPage : BaseWizardPage
    {
    }

    /// <summary>
    /// The pages of a wizard in the order Next goes through them.
    /// </summary>
    public class WizardPageCollection : Collection<BaseWizardPage>
    {
        private readonly WizardControl wizard;

        internal WizardPageCollection(WizardControl wizard)
        {
            this.wizard = wizard;
        }

        public void AddRange(BaseWizardPage[] pages)
        {
            foreach (BaseWizardPage page in pages)
            {
                this.Add(page);
            }
        }

        protected override void InsertItem(int index, BaseWizardPage item)
        {
            base.InsertItem(index, item);
            this.wizard.OnPageAdded(item);
        }
    }

    /// <summary>
    /// A command button of the wizard.
    /// </summary>
    public class WizardButton : Button
    {
    }

    /// <summary>
    /// The wizard as laid out: its buttons.
    /// </summary>
    public class WizardViewInfo
    {
        public WizardViewInfo(WizardControl wizard)
        {
            this.Wizard = wizard;
        }

        public WizardControl Wizard { get; private set; }
    }

    public class WizardPageChangedEventArgs : EventArgs
    {
        public WizardPageChangedEventArgs(BaseWizardPage prevPage, BaseWizardPage page, Direction direction)
        {
            this.PrevPage = prevPage;
            this.Page = page;
            this.Direction = direction;
        }

        public BaseWizardPage PrevPage { get; private set; }

        public BaseWizardPage Page { get; protected set; }

        public Direction Direction { get; private set; }
    }

    /// <summary>
    /// The page about to be shown: a handler may cancel the change or name another page.
    /// </summary>
    public class WizardPageChangingEventArgs : WizardPageChangedEventArgs
    {
        public WizardPageChangingEventArgs(BaseWizardPage prevPage, BaseWizardPage page, Direction direction) : base(prevPage, page, direction)
        {
        }

        public new BaseWizardPage Page
        {
            get { return base.Page; }
            set { base.Page = value; }
        }

        public bool Cancel { get; set; }
    }

    /// <summary>
    /// The page shown and the wizard's buttons, which a handler may enable, hide or relabel.
    /// </summary>
    public class CustomizeCommandButtonsEventArgs : EventArgs
    {
        public CustomizeCommandButtonsEventArgs(WizardViewInfo viewInfo, BaseWizardPage page)
        {
            this.ViewInfo = viewInfo;
            this.Page = page;
        }

        public WizardViewInfo ViewInfo { get; private set; }

        public BaseWizardPage Page { get; private set; }

        public WizardButton PrevButton
        {
            get { return this.ViewInfo.Wizard.PrevButton; }
        }

        public WizardButton NextButton
        {
            get { return this.ViewInfo.Wizard.NextButton; }
        }

        public WizardButton CancelButton
        {
            get { return this.ViewInfo.Wizard.CancelButton; }
        }
    }

    public delegate void WizardPageChangedEventHandler(object sender, WizardPageChangedEventArgs e);

    public delegate void WizardPageChangingEventHandler(object sender, WizardPageChangingEventArgs e);

    public delegate void WizardCustomizeCommandButtonsEventHandler(object sender, CustomizeCommandButtonsEventArgs e);

    /// <summary>
    /// Shows one of its pages at a time under the page's title, with Back, Next, Cancel and
    /// Finish buttons (its first four controls). Changing the page raises SelectedPageChanging,
    /// which may cancel it or name another page, then SelectedPageChanged; Cancel and Finish
    /// close the form unless their handler cancels.
    /// </summary>
    public class WizardControl : Control, ISupportInitialize
    {
        private const int HeaderHeight = 90;
        private const int FooterHeight = 70;
        private readonly WizardPageCollection pages;
        private readonly WizardButton prevButton;
        private readonly WizardButton nextButton;
        private readonly WizardButton cancelButton;
        private readonly WizardButton finishButton;
        private BaseWizardPage selectedPage;
        private bool updatingButtons;

        public WizardControl()
        {
            this.pages = new WizardPageCollection(this);
            this.prevButton = this.AddButton("< Back", delegate { this.Go(-1, Direction.Backward); });
            this.nextButton = this.AddButton("Next >", delegate { this.Go(1, Direction.Forward); });
            this.cancelButton = this.AddButton("Cancel", delegate { this.Close(this.CancelClick); });
            this.finishButton = this.AddButton("Finish", delegate { this.Close(this.FinishClick); });
            this.Controls.AddRange(new Control[] { this.prevButton, this.nextButton, this.cancelButton, this.finishButton });
        }

        public event WizardPageChangingEventHandler SelectedPageChanging;

        public event WizardPageChangedEventHandler SelectedPageChanged;

        public event CancelEventHandler CancelClick;

        public event CancelEventHandler FinishClick;

        public event WizardCustomizeCommandButtonsEventHandler CustomizeCommandButtons;

        public WizardPageCollection Pages
        {
            get { return this.pages; }
        }

        /// <summary>
        /// Stored only: the layout and painting below are the same for both styles, whereas
        /// DevExpress draws Wizard97 and WizardAero wizards differently.
        /// </summary>
        public WizardStyle WizardStyle { get; set; }

        public BaseWizardPage SelectedPage
        {
            get { return this.selectedPage; }
            set
            {
                Direction direction = this.pages.IndexOf(value) < this.pages.IndexOf(this.selectedPage) ? Direction.Backward : Direction.Forward;
                this.SelectPage(value, direction);
            }
        }

        internal WizardButton PrevButton
        {
            get { return this.prevButton; }
        }

        internal WizardButton NextButton
        {
            get { return this.nextButton; }
        }

        internal WizardButton CancelButton
        {
            get { return this.cancelButton; }
        }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        internal void OnPageAdded(BaseWizardPage page)
        {
            if (page.Parent != this)
            {
                this.Controls.Add(page);
            }
            if (this.selectedPage == null)
            {
                this.selectedPage = page;
            }
            page.Visible = page == this.selectedPage;
            this.PerformLayout();
            this.UpdateButtons();
        }

        /// <summary>
        /// Enables the buttons from the shown page's Allow settings and its place in the order,
        /// then lets CustomizeCommandButtons change them.
        /// </summary>
        internal void UpdateButtons()
        {
            if (this.updatingButtons || this.selectedPage == null)
            {
                return;
            }
            this.updatingButtons = true;
            try
            {
                int index = this.pages.IndexOf(this.selectedPage);
                bool last = index == this.pages.Count - 1;
                this.prevButton.Enabled = this.selectedPage.AllowBack && index > 0;
                this.nextButton.Visible = !last;
                this.nextButton.Enabled = this.selectedPage.AllowNext && !last;
                this.finishButton.Visible = last;
                this.finishButton.Enabled = this.selectedPage.AllowNext;
                this.cancelButton.Enabled = this.selectedPage.AllowCancel;
                if (this.CustomizeCommandButtons != null)
                {
                    this.CustomizeCommandButtons(this, new CustomizeCommandButtonsEventArgs(new WizardViewInfo(this), this.selectedPage));
                }
            }
            finally
            {
                this.updatingButtons = false;
            }
        }

        private WizardButton AddButton(string text, EventHandler click)
        {
            WizardButton button = new WizardButton();
            button.Text = text;
            button.Size = new Size(75, 23);
            button.Click += click;
            return button;
        }

        private void Go(int step, Direction direction)
        {
            int index = this.pages.IndexOf(this.selectedPage) + step;
            if (index >= 0 && index < this.pages.Count)
            {
                this.SelectPage(this.pages[index], direction);
            }
        }

        private void SelectPage(BaseWizardPage page, Direction direction)
        {
            if (page == null || page == this.selectedPage)
            {
                return;
            }
            BaseWizardPage prevPage = this.selectedPage;
            WizardPageChangingEventArgs changing = new WizardPageChangingEventArgs(prevPage, page, direction);
            if (this.SelectedPageChanging != null)
            {
                this.SelectedPageChanging(this, changing);
            }
            if (changing.Cancel || changing.Page == null || changing.Page == prevPage)
            {
                return;
            }
            this.selectedPage = changing.Page;
            foreach (BaseWizardPage each in this.pages)
            {
                each.Visible = each == this.selectedPage;
            }
            this.PerformLayout();
            this.Invalidate();
            if (this.SelectedPageChanged != null)
            {
                this.SelectedPageChanged(this, new WizardPageChangedEventArgs(prevPage, this.selectedPage, direction));
            }
            this.UpdateButtons();
        }

        private void Close(CancelEventHandler handler)
        {
            CancelEventArgs e = new CancelEventArgs();
            if (handler != null)
            {
                handler(this, e);
            }
            Form form = this.FindForm();
            if (!e.Cancel && form != null)
            {
                form.Close();
            }
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            int top = this.Height - FooterHeight + (FooterHeight - 23) / 2;
            int right = this.Width - 30;
            this.cancelButton.Location = new Point(right - 75, top);
            this.finishButton.Location = new Point(right - 160, top);
            this.nextButton.Location = new Point(right - 160, top);
            this.prevButton.Location = new Point(right - 245, top);
            if (this.selectedPage != null)
            {
                this.selectedPage.SetBounds(30, HeaderHeight, Math.Max(0, this.Width - 60), Math.Max(0, this.Height - HeaderHeight - FooterHeight));
            }
        }

        /// <summary>
        /// Draws the shown page's title and description.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (this.selectedPage == null)
            {
                return;
            }
            using (Font titleFont = new Font(this.Font.FontFamily, 12F, FontStyle.Bold))
            {
                e.Graphics.DrawString(this.selectedPage.Text, titleFont, Brushes.Black, new RectangleF(30, 20, this.Width - 60, 28));
            }
            WizardPage page = this.selectedPage as WizardPage;
            if (page != null && !string.IsNullOrEmpty(page.DescriptionText))
            {
                e.Graphics.DrawString(page.DescriptionText, this.Font, Brushes.Black, new RectangleF(30, 50, this.Width - 60, HeaderHeight - 50));
            }
        }
    }
}
