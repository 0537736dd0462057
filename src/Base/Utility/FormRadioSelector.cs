using System;
using System.Linq;
using System.Windows.Forms;

namespace Base.Utility
{
    /// <summary>
    /// A modal dialog with one radio button per value of an enum type or per string, the first
    /// checked, and OK and Cancel.
    /// </summary>
    public class FormRadioSelector : Form
    {
        readonly FlowLayoutPanel _panel = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true };

        public FormRadioSelector(Type enumType, string caption) : this(Enum.GetValues(enumType).Cast<object>().ToArray(), caption)
        {
        }

        public FormRadioSelector(string[] items, string caption) : this(items.Cast<object>().ToArray(), caption)
        {
        }

        FormRadioSelector(object[] values, string caption)
        {
            Text = caption;
            Width = 480;
            Height = 360;
            StartPosition = FormStartPosition.CenterScreen;
            foreach (var value in values)
                _panel.Controls.Add(new RadioButton { Text = value.ToString(), Tag = value, AutoSize = true, Checked = _panel.Controls.Count == 0 });

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 36 };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            AcceptButton = ok;
            CancelButton = cancel;
            Controls.Add(_panel);
            Controls.Add(buttons);
        }

        RadioButton FindRadioButton(object value)
        {
            return _panel.Controls.OfType<RadioButton>().FirstOrDefault(rb => rb.Tag.Equals(value));
        }

        public void RemoveRadioButton(object value)
        {
            var rb = FindRadioButton(value);
            if (rb != null)
                _panel.Controls.Remove(rb);
        }

        public void SelectRadioButton(object value)
        {
            var rb = FindRadioButton(value);
            if (rb != null)
                rb.Checked = true;
        }

        /// <summary>
        /// Shows the dialog and returns the value of the checked button, or null when it is
        /// cancelled or nothing is checked.
        /// </summary>
        public object DoModalGetResult()
        {
            if (ShowDialog() != DialogResult.OK)
                return null;
            var rb = _panel.Controls.OfType<RadioButton>().FirstOrDefault(r => r.Checked);
            return rb == null ? null : rb.Tag;
        }
    }
}
