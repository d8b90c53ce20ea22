// Stands in for DevExpress XtraEditors (WinForms editors, labels, buttons, panels, progress bars, message box) under Mono: each control is the WinForms control it looks like, its Properties set on that control.
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using DevExpress.LookAndFeel;
using DevExpress.Utils;
using DevExpress.Utils.Drawing;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;

namespace DevExpress.XtraEditors.Controls
{
    public enum BorderStyles
    {
        Default,
        NoBorder
    }

    public enum CheckStyles
    {
        Standard,
        Radio
    }

    /// <summary>
    /// One choice of a radio group: its value and the text shown.
    /// </summary>
    public class RadioGroupItem
    {
        public RadioGroupItem()
        {
        }

        public RadioGroupItem(object value, string description)
        {
            this.Value = value;
            this.Description = description;
        }

        public object Value { get; set; }

        public string Description { get; set; }
    }

    /// <summary>
    /// The choices of a radio group; the group shows a radio button for each.
    /// </summary>
    public class RadioGroupItemCollection : Collection<RadioGroupItem>
    {
        internal event EventHandler Changed;

        public void AddRange(RadioGroupItem[] items)
        {
            foreach (RadioGroupItem item in items)
            {
                this.Items.Add(item);
            }
            this.OnChanged();
        }

        protected override void InsertItem(int index, RadioGroupItem item)
        {
            base.InsertItem(index, item);
            this.OnChanged();
        }

        protected override void RemoveItem(int index)
        {
            base.RemoveItem(index);
            this.OnChanged();
        }

        protected override void SetItem(int index, RadioGroupItem item)
        {
            base.SetItem(index, item);
            this.OnChanged();
        }

        protected override void ClearItems()
        {
            base.ClearItems();
            this.OnChanged();
        }

        private void OnChanged()
        {
            if (this.Changed != null)
            {
                this.Changed(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// Lets a handler replace the text shown for an editor's value.
    /// </summary>
    public class CustomDisplayTextEventArgs : EventArgs
    {
        public CustomDisplayTextEventArgs(object value, string displayText)
        {
            this.Value = value;
            this.DisplayText = displayText;
        }

        public object Value { get; private set; }

        public string DisplayText { get; set; }
    }
}

namespace DevExpress.XtraEditors.Repository
{
    /// <summary>
    /// The settings of an editor (its Properties), set on the WinForms control that shows it.
    /// </summary>
    public class RepositoryItem : ISupportInitialize
    {
        private readonly Control owner;
        private BorderStyles borderStyle;
        private readonly UserLookAndFeel lookAndFeel = new UserLookAndFeel();

        public RepositoryItem(Control owner)
        {
            this.owner = owner;
        }

        protected Control Owner
        {
            get { return this.owner; }
        }

        public BorderStyles BorderStyle
        {
            get { return this.borderStyle; }
            set
            {
                this.borderStyle = value;
                System.Windows.Forms.BorderStyle style = value == BorderStyles.NoBorder ? System.Windows.Forms.BorderStyle.None : System.Windows.Forms.BorderStyle.Fixed3D;
                if (this.owner is TextBoxBase)
                {
                    ((TextBoxBase)this.owner).BorderStyle = style;
                }
                else if (this.owner is PictureBox)
                {
                    ((PictureBox)this.owner).BorderStyle = style;
                }
                else if (this.owner is Panel)
                {
                    ((Panel)this.owner).BorderStyle = style;
                }
            }
        }

        /// <summary>
        /// The look-and-feel object is never read by this stub, so a skin or style set on it does
        /// not change how the control is drawn; in DevExpress it sets the editor's paint style.
        /// </summary>
        public UserLookAndFeel LookAndFeel
        {
            get { return this.lookAndFeel; }
        }

        /// <summary>
        /// ReadOnly is only stored in this stub and never reaches the WinForms control, so the user
        /// can still type into the editor; in DevExpress setting it stops the user from changing
        /// the value.
        /// </summary>
        public bool ReadOnly { get; set; }

        /// <summary>
        /// BeginInit and EndInit do nothing in this stub; in DevExpress they mark when the editor's
        /// initialization starts and ends.
        /// </summary>
        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }
    }

    /// <summary>
    /// Settings of a text editor.
    /// </summary>
    public class RepositoryItemTextEdit : RepositoryItem
    {
        private readonly AppearanceObject appearance;

        public RepositoryItemTextEdit(TextBox owner) : base(owner)
        {
            this.appearance = new AppearanceObject(owner);
        }

        private TextBox TextBox
        {
            get { return (TextBox)this.Owner; }
        }

        public char PasswordChar
        {
            get { return this.TextBox.PasswordChar; }
            set { this.TextBox.PasswordChar = value; }
        }

        public int MaxLength
        {
            get { return this.TextBox.MaxLength; }
            set { this.TextBox.MaxLength = value; }
        }

        public CharacterCasing CharacterCasing
        {
            get { return this.TextBox.CharacterCasing; }
            set { this.TextBox.CharacterCasing = value; }
        }

        /// <summary>
        /// The text shown while the editor is empty.
        /// </summary>
        public string NullText { get; set; }

        public AppearanceObject Appearance
        {
            get { return this.appearance; }
        }
    }

    /// <summary>
    /// Settings of a multi-line text editor.
    /// </summary>
    public class RepositoryItemMemoEdit : RepositoryItemTextEdit
    {
        public RepositoryItemMemoEdit(TextBox owner) : base(owner)
        {
        }

        public ScrollBars ScrollBars
        {
            get { return ((TextBox)this.Owner).ScrollBars; }
            set { ((TextBox)this.Owner).ScrollBars = value; }
        }
    }

    /// <summary>
    /// Settings of a check box: its caption and, for the radio style, the group of check boxes of
    /// which one only is checked.
    /// </summary>
    public class RepositoryItemCheckEdit : RepositoryItem
    {
        private CheckStyles checkStyle;

        public RepositoryItemCheckEdit(CheckBox owner) : base(owner)
        {
            this.RadioGroupIndex = -1;
        }

        public string Caption
        {
            get { return this.Owner.Text; }
            set { this.Owner.Text = value; }
        }

        public CheckStyles CheckStyle
        {
            get { return this.checkStyle; }
            set
            {
                this.checkStyle = value;
                ((CheckBox)this.Owner).AutoCheck = value != CheckStyles.Radio;
            }
        }

        public int RadioGroupIndex { get; set; }
    }

    /// <summary>
    /// Settings of a radio group: its choices.
    /// </summary>
    public class RepositoryItemRadioGroup : RepositoryItem
    {
        private readonly RadioGroupItemCollection items = new RadioGroupItemCollection();

        public RepositoryItemRadioGroup(Panel owner) : base(owner)
        {
        }

        public RadioGroupItemCollection Items
        {
            get { return this.items; }
        }
    }

    /// <summary>
    /// Settings of a picture editor.
    /// </summary>
    public class RepositoryItemPictureEdit : RepositoryItem
    {
        public RepositoryItemPictureEdit(PictureBox owner) : base(owner)
        {
        }
    }

    /// <summary>
    /// Settings of a progress bar.
    /// </summary>
    public class RepositoryItemProgressBar : RepositoryItem
    {
        public RepositoryItemProgressBar(ProgressBar owner) : base(owner)
        {
        }

        public int Maximum
        {
            get { return ((ProgressBar)this.Owner).Maximum; }
            set { ((ProgressBar)this.Owner).Maximum = value; }
        }
    }

    /// <summary>
    /// Settings of a marquee progress bar: whether it runs, and how fast.
    /// </summary>
    public class RepositoryItemMarqueeProgressBar : RepositoryItem
    {
        public RepositoryItemMarqueeProgressBar(ProgressBar owner) : base(owner)
        {
        }

        public bool Stopped
        {
            get { return ((ProgressBar)this.Owner).Style != ProgressBarStyle.Marquee; }
            set { ((ProgressBar)this.Owner).Style = value ? ProgressBarStyle.Blocks : ProgressBarStyle.Marquee; }
        }

        public int MarqueeAnimationSpeed
        {
            get { return ((ProgressBar)this.Owner).MarqueeAnimationSpeed; }
            set { ((ProgressBar)this.Owner).MarqueeAnimationSpeed = value; }
        }

        /// <summary>
        /// ProgressAnimationMode is only stored here and has no effect on the ProgressBar; in
        /// DevExpress it chooses how the marquee block moves.
        /// </summary>
        public ProgressAnimationMode ProgressAnimationMode { get; set; }
    }
}

namespace DevExpress.XtraEditors
{
    public enum LabelAutoSizeMode
    {
        Default,
        None,
        Horizontal,
        Vertical
    }

    /// <summary>
    /// A label; by default it sizes to its text, in Vertical mode it keeps its width and grows
    /// downwards as its text wraps.
    /// </summary>
    public class LabelControl : Label
    {
        private readonly AppearanceObject appearance;
        private LabelAutoSizeMode autoSizeMode;
        private BorderStyles borderStyle;

        public LabelControl()
        {
            this.appearance = new AppearanceObject(this);
            this.AutoSize = true;
        }

        public AppearanceObject Appearance
        {
            get { return this.appearance; }
        }

        public LabelAutoSizeMode AutoSizeMode
        {
            get { return this.autoSizeMode; }
            set
            {
                this.autoSizeMode = value;
                this.AutoSize = value == LabelAutoSizeMode.Default || value == LabelAutoSizeMode.Horizontal;
                this.FitHeight();
            }
        }

        public new BorderStyles BorderStyle
        {
            get { return this.borderStyle; }
            set
            {
                this.borderStyle = value;
                base.BorderStyle = value == BorderStyles.NoBorder ? System.Windows.Forms.BorderStyle.None : System.Windows.Forms.BorderStyle.FixedSingle;
            }
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            this.FitHeight();
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            this.FitHeight();
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            this.FitHeight();
        }

        private void FitHeight()
        {
            if (this.autoSizeMode == LabelAutoSizeMode.Vertical && this.Width > 0)
            {
                int height = this.GetPreferredSize(new Size(this.Width, 0)).Height;
                if (height != this.Height)
                {
                    this.Height = height;
                }
            }
        }
    }

    /// <summary>
    /// A push button.
    /// </summary>
    public class SimpleButton : Button
    {
        private readonly AppearanceObject appearance;

        public SimpleButton()
        {
            this.appearance = new AppearanceObject(this);
        }

        public AppearanceObject Appearance
        {
            get { return this.appearance; }
        }
    }

    /// <summary>
    /// A single-line text editor; its value is its text.
    /// </summary>
    public class TextEdit : TextBox
    {
        private readonly RepositoryItemTextEdit properties;

        public TextEdit()
        {
            this.properties = this.CreateProperties();
        }

        public event EventHandler EditValueChanged;

        public RepositoryItemTextEdit Properties
        {
            get { return this.properties; }
        }

        /// <summary>
        /// The setter stores the value as text through Convert.ToString, so a null comes back as an
        /// empty string and a number comes back as a string; in DevExpress the editor keeps and
        /// returns the object it was given.
        /// </summary>
        public object EditValue
        {
            get { return this.Text; }
            set { this.Text = Convert.ToString(value); }
        }

        /// <summary>
        /// Whether Enter moves the focus to the next control.
        /// </summary>
        public bool EnterMoveNextControl { get; set; }

        protected virtual RepositoryItemTextEdit CreateProperties()
        {
            return new RepositoryItemTextEdit(this);
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            if (this.EditValueChanged != null)
            {
                this.EditValueChanged(this, EventArgs.Empty);
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (this.EnterMoveNextControl && e.KeyCode == Keys.Enter && !e.Handled && this.Parent != null)
            {
                this.Parent.SelectNextControl(this, true, true, true, true);
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// A multi-line text editor.
    /// </summary>
    public class MemoEdit : TextEdit
    {
        public MemoEdit()
        {
            this.Multiline = true;
            this.ScrollBars = ScrollBars.Vertical;
        }

        public new RepositoryItemMemoEdit Properties
        {
            get { return (RepositoryItemMemoEdit)base.Properties; }
        }

        protected override RepositoryItemTextEdit CreateProperties()
        {
            return new RepositoryItemMemoEdit(this);
        }
    }

    /// <summary>
    /// A check box; its value is whether it is checked. In the radio style, checking it unchecks
    /// the check boxes of its parent that share its RadioGroupIndex, and clicking it never
    /// unchecks it.
    /// </summary>
    public class CheckEdit : CheckBox
    {
        private readonly RepositoryItemCheckEdit properties;

        public CheckEdit()
        {
            this.properties = new RepositoryItemCheckEdit(this);
        }

        public RepositoryItemCheckEdit Properties
        {
            get { return this.properties; }
        }

        public object EditValue
        {
            get { return this.Checked; }
            set { this.Checked = value != null && Convert.ToBoolean(value); }
        }

        protected override void OnClick(EventArgs e)
        {
            if (this.properties.CheckStyle == CheckStyles.Radio)
            {
                this.Checked = true;
            }
            base.OnClick(e);
        }

        protected override void OnCheckedChanged(EventArgs e)
        {
            if (this.Checked && this.properties.CheckStyle == CheckStyles.Radio && this.properties.RadioGroupIndex >= 0 && this.Parent != null)
            {
                foreach (Control control in this.Parent.Controls)
                {
                    CheckEdit other = control as CheckEdit;
                    if (other != null && other != this && other.Properties.RadioGroupIndex == this.properties.RadioGroupIndex)
                    {
                        other.Checked = false;
                    }
                }
            }
            base.OnCheckedChanged(e);
        }
    }

    /// <summary>
    /// A group of radio buttons, one per item; SelectedIndex is the checked one (-1 for none) and
    /// EditValue that item's value.
    /// </summary>
    public class RadioGroup : Panel
    {
        private readonly RepositoryItemRadioGroup properties;
        private int selectedIndex = -1;

        public RadioGroup()
        {
            this.properties = new RepositoryItemRadioGroup(this);
            this.properties.Items.Changed += delegate { this.CreateButtons(); };
        }

        public event EventHandler SelectedIndexChanged;

        public RepositoryItemRadioGroup Properties
        {
            get { return this.properties; }
        }

        public int SelectedIndex
        {
            get { return this.selectedIndex; }
            set
            {
                if (value < -1 || value >= this.properties.Items.Count)
                {
                    value = -1;
                }
                if (value == this.selectedIndex)
                {
                    return;
                }
                this.selectedIndex = value;
                for (int i = 0; i < this.Controls.Count; i++)
                {
                    ((RadioButton)this.Controls[i]).Checked = i == value;
                }
                if (this.SelectedIndexChanged != null)
                {
                    this.SelectedIndexChanged(this, EventArgs.Empty);
                }
            }
        }

        public object EditValue
        {
            get { return this.selectedIndex >= 0 ? this.properties.Items[this.selectedIndex].Value : null; }
            set
            {
                int index = -1;
                for (int i = 0; i < this.properties.Items.Count && index < 0; i++)
                {
                    if (object.Equals(this.properties.Items[i].Value, value))
                    {
                        index = i;
                    }
                }
                this.SelectedIndex = index;
            }
        }

        private void CreateButtons()
        {
            this.Controls.Clear();
            for (int i = 0; i < this.properties.Items.Count; i++)
            {
                RadioButton button = new RadioButton();
                button.Text = this.properties.Items[i].Description;
                button.Checked = i == this.selectedIndex;
                button.CheckedChanged += this.OnButtonCheckedChanged;
                this.Controls.Add(button);
            }
            if (this.selectedIndex >= this.properties.Items.Count)
            {
                this.SelectedIndex = -1;
            }
            this.PerformLayout();
        }

        private void OnButtonCheckedChanged(object sender, EventArgs e)
        {
            RadioButton button = (RadioButton)sender;
            if (button.Checked)
            {
                this.SelectedIndex = this.Controls.IndexOf(button);
            }
        }

        /// <summary>
        /// Spreads the buttons evenly down the group.
        /// </summary>
        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            int count = this.Controls.Count;
            if (count == 0)
            {
                return;
            }
            Rectangle area = this.DisplayRectangle;
            int rowHeight = area.Height / count;
            for (int i = 0; i < count; i++)
            {
                this.Controls[i].SetBounds(area.Left + 4, area.Top + i * rowHeight, Math.Max(0, area.Width - 8), Math.Max(rowHeight, 17));
            }
        }
    }

    /// <summary>
    /// A picture; its value is the image (an Image, or the bytes of one).
    /// </summary>
    public class PictureEdit : PictureBox
    {
        private readonly RepositoryItemPictureEdit properties;

        public PictureEdit()
        {
            this.properties = new RepositoryItemPictureEdit(this);
        }

        public RepositoryItemPictureEdit Properties
        {
            get { return this.properties; }
        }

        public object EditValue
        {
            get { return this.Image; }
            set
            {
                byte[] bytes = value as byte[];
                this.Image = bytes != null ? Image.FromStream(new MemoryStream(bytes)) : value as Image;
            }
        }
    }

    /// <summary>
    /// A panel with a border.
    /// </summary>
    public class PanelControl : Panel, ISupportInitialize
    {
        public PanelControl()
        {
            this.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
        }

        /// <summary>
        /// As in RepositoryItem, BeginInit and EndInit are empty in this stub, while DevExpress
        /// uses them to mark the start and end of the panel's initialization.
        /// </summary>
        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }
    }

    /// <summary>
    /// A progress bar; its value is the position.
    /// </summary>
    public class ProgressBarControl : ProgressBar
    {
        private readonly RepositoryItemProgressBar properties;

        public ProgressBarControl()
        {
            this.properties = new RepositoryItemProgressBar(this);
        }

        public RepositoryItemProgressBar Properties
        {
            get { return this.properties; }
        }

        public object EditValue
        {
            get { return this.Value; }
            set { this.Value = Math.Max(this.Minimum, Math.Min(this.Maximum, Convert.ToInt32(value))); }
        }
    }

    /// <summary>
    /// A progress bar that shows work going on, until it is stopped.
    /// </summary>
    public class MarqueeProgressBarControl : ProgressBar
    {
        private readonly RepositoryItemMarqueeProgressBar properties;

        public MarqueeProgressBarControl()
        {
            this.properties = new RepositoryItemMarqueeProgressBar(this);
            this.Style = ProgressBarStyle.Marquee;
        }

        public RepositoryItemMarqueeProgressBar Properties
        {
            get { return this.properties; }
        }

        public object EditValue
        {
            get { return this.Value; }
            set { this.Value = Math.Max(this.Minimum, Math.Min(this.Maximum, Convert.ToInt32(value))); }
        }
    }

    /// <summary>
    /// The message box of the editors: the WinForms message box.
    /// </summary>
    public static class XtraMessageBox
    {
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return MessageBox.Show(text, caption, buttons, icon);
        }
    }
}
