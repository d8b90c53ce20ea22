// Stands in for DevExpress Utils and LookAndFeel (appearance settings of the WinForms controls) under Mono: plain property bags, applied to the WinForms control that owns them.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DevExpress.Utils
{
    public enum WordWrap
    {
        Default,
        Wrap
    }

    public enum Trimming
    {
        Default,
        None,
        Word
    }

    /// <summary>
    /// How text is wrapped and trimmed.
    /// </summary>
    public class TextOptions
    {
        public WordWrap WordWrap { get; set; }

        public Trimming Trimming { get; set; }
    }

    /// <summary>
    /// Which of the appearance's settings are used.
    /// </summary>
    public class AppearanceOptions
    {
        public bool UseTextOptions { get; set; }

        public bool UseBackColor { get; set; }

        public bool UseForeColor { get; set; }
    }

    /// <summary>
    /// Font, colour and text options of a control; a font or colour set here is set on the control
    /// that owns the appearance.
    /// </summary>
    public class AppearanceObject
    {
        private readonly Control owner;
        private Font font;
        private Color foreColor;
        private readonly TextOptions textOptions = new TextOptions();
        private readonly AppearanceOptions options = new AppearanceOptions();

        public AppearanceObject()
        {
        }

        public AppearanceObject(Control owner)
        {
            this.owner = owner;
        }

        public Font Font
        {
            get { return this.font; }
            set
            {
                this.font = value;
                if (this.owner != null && value != null)
                {
                    this.owner.Font = value;
                }
            }
        }

        public Color ForeColor
        {
            get { return this.foreColor; }
            set
            {
                this.foreColor = value;
                if (this.owner != null && !value.IsEmpty)
                {
                    this.owner.ForeColor = value;
                }
            }
        }

        public TextOptions TextOptions
        {
            get { return this.textOptions; }
        }

        public AppearanceOptions Options
        {
            get { return this.options; }
        }
    }
}

namespace DevExpress.Utils.Drawing
{
    public enum ProgressAnimationMode
    {
        Default,
        Cycle
    }
}

namespace DevExpress.LookAndFeel
{
    /// <summary>
    /// The skin a control asks for (WinForms draws its own look).
    /// </summary>
    public class UserLookAndFeel
    {
        public UserLookAndFeel()
        {
            this.UseDefaultLookAndFeel = true;
        }

        public string SkinName { get; set; }

        public bool UseDefaultLookAndFeel { get; set; }
    }
}
