using System;
using System.Drawing;
using System.Windows.Forms;

namespace CanOpenTester
{
    /// <summary>
    /// shows one mapped object: its name and its value, read-only for an RX object, editable for a TX object
    /// </summary>
    public class ValueInfo : UserControl
    {
        public class ValueChangedEventArgs : EventArgs
        {
            public string Name;
            public string Value;
        }

        public event EventHandler<ValueChangedEventArgs> ValueChanged;

        private Label lblName = new Label();
        private TextBox tbValue = new TextBox();

        public ValueInfo(string name, string value, bool readOnly)
        {
            lblName.Text = name;
            lblName.SetBounds(0, 3, 180, 20);
            tbValue.Text = value;
            tbValue.ReadOnly = readOnly;
            tbValue.SetBounds(185, 0, 120, 20);
            tbValue.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) CommitValue(); };
            tbValue.Leave += (s, e) => CommitValue();
            Size = new Size(310, 24);
            Controls.Add(lblName);
            Controls.Add(tbValue);
        }

        public string VIName
        {
            get { return lblName.Text; }
        }

        /// <summary>
        /// shows a new value; called from the bus's receive thread as well
        /// </summary>
        public void RefreshValue(string value)
        {
            if (InvokeRequired)
                BeginInvoke(new Action<string>(RefreshValue), value);
            else
                tbValue.Text = value;
        }

        private void CommitValue()
        {
            if (!tbValue.ReadOnly && ValueChanged != null)
                ValueChanged(this, new ValueChangedEventArgs { Name = VIName, Value = tbValue.Text });
        }
    }
}
