using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using CanOpen;
using Xunit;

namespace CanOpenTester.Tests
{
    /// <summary>
    /// the CANopen Master window, clicked through as a user would, with the stand-in slave (node 5) on the bus
    /// </summary>
    public class TesterFormTests : IDisposable
    {
        readonly CANopenMaster form;

        public TesterFormTests()
        {
            // Relative file names, such as the EDS names typed below, resolve in the folder of the
            // shipped EDS files.
            Directory.SetCurrentDirectory(Bus.Dir);
            Environment.SetEnvironmentVariable("PCAN_STANDIN_SLAVE", "TestSlave.eds:5");
            form = new CANopenMaster();
            form.Show();
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("PCAN_STANDIN_SLAVE", null);
            Master.Driver.IsInitialized = false; // the stand-in slave leaves the bus with it
            form.Dispose();
        }

        CanOpenDev Master
        {
            // testMaster is a private field of the form, read by reflection on each access.
            get { return (CanOpenDev)typeof(CANopenMaster).GetField("testMaster", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form); }
        }

        T Get<T>(string name) where T : Control
        {
            // Searches all nested controls; Single throws if the name is missing or repeated.
            return (T)form.Controls.Find(name, true).Single();
        }

        string Status
        {
            get { return Get<StatusStrip>("mainStatusStrip").Items[0].Text; }
        }

        void Click(string tab, string button)
        {
            // The tab is selected first so the button is on screen when clicked.
            Get<TabControl>("tabControlMain").SelectedTab = Get<TabPage>(tab);
            Get<Button>(button).PerformClick();
        }

        static bool WaitFor(Func<bool> condition, int milliseconds = 2000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds)
                    return false;
                // Unlike Bus.WaitFor, runs the window's pending messages between checks, timer
                // ticks included.
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return true;
        }

        void StartMaster()
        {
            Click("tabPageControl", "btnStartMaster");
            // The status strip reads Operational once the master runs.
            Assert.True(WaitFor(() => Status == "Operational"));
        }

        [Fact]
        public void StartMasterStartsTheSlaveAfterItsBootUp()
        {
            bool slaveBooted = false, slaveOperational = false;
            // |= keeps each flag set once node 5 has booted or reached operational, whatever
            // events follow.
            Master.PostSlaveBootup_Callback += (s, e) => slaveBooted |= e.NodeID == 5;
            Master.PostSlaveStateChanged_Callback += (s, e) => slaveOperational |= e.NodeID == 5 && e.newNodeState == NodeState.Operational;

            StartMaster();

            Assert.True(WaitFor(() => slaveOperational));
            Assert.True(slaveBooted);
            Assert.False(Get<Button>("btnStartMaster").Enabled);
            Assert.True(Get<Button>("btnStopMaster").Enabled);
        }

        [Fact]
        public void StartMasterWithAMissingEdsFileLeavesTheFormAsItWas()
        {
            // No such file exists in the working folder.
            Get<TextBox>("tbMasterEDSFile").Text = "Missing.eds";
            Click("tabPageControl", "btnStartMaster");

            Assert.True(Get<Button>("btnStartMaster").Enabled);
            Assert.False(Get<Button>("btnReadSDO").Enabled);
            Assert.Equal("Not Connected", Status);
            Assert.Empty(Get<FlowLayoutPanel>("flowPanelRX").Controls);
        }

        [Fact]
        public void ExitClosesTheWindow()
        {
            // The first item of the main menu, and the first entry of its drop-down, is taken as
            // Exit.
            var file = (ToolStripMenuItem)((MenuStrip)form.MainMenuStrip).Items[0];
            file.DropDownItems[0].PerformClick();
            Assert.False(form.Visible);
        }

        static Button FindOpen(Control parent)
        {
            // Depth first: a direct child Button whose text, with & mnemonics removed, is Open,
            // else the first found in a child's subtree.
            return parent.Controls.OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") == "Open") ??
                   parent.Controls.Cast<Control>().Select(FindOpen).FirstOrDefault(b => b != null);
        }

        [Theory]
        [InlineData("btnLoadSlaveEDSFile", "tbSlaveEDSFile")]
        [InlineData("btnLoadMasterEDSFile", "tbMasterEDSFile")]
        public void LoadEdsPutsTheChosenFileInItsBox(string button, string box)
        {
            // A copy of the slave file under a new temporary name, so the expected path is unique.
            string chosen = Bus.Eds("TestSlave.eds");
            var timer = new System.Windows.Forms.Timer { Interval = 300 };
            // The timer ticks on the window's thread while the dialog's message loop runs; the
            // first tick that finds a visible form other than this one takes it as the dialog and
            // stops itself.
            timer.Tick += (s, e) =>
            {
                // the open file dialog: the chosen file typed into its file name box, then Open
                var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form && f.Visible);
                if (dialog == null)
                    return;
                timer.Stop();
                // The control that has focus is taken as the file name box.
                dialog.ActiveControl.Text = chosen;
                FindOpen(dialog).PerformClick();
            };
            timer.Start();
            // the dialog opens where the chosen file is, not in the folder Mono remembers, which may be gone
            ((OpenFileDialog)typeof(CANopenMaster).GetField("openEDSFileDialog", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form)).InitialDirectory = Path.GetDirectoryName(chosen);
            Click("tabPageControl", button);

            Assert.Equal(chosen, Get<TextBox>(box).Text);
        }

        string Sdo(string tab, string button, string results, int index, string dataType)
        {
            // Control names follow the tab: nudSDORead or nudSDOWrite, then Index.
            string prefix = tab == "tabPageSDORead" ? "nudSDORead" : "nudSDOWrite";
            Get<NumericUpDown>(prefix + "Index").Value = index;
            Get<ComboBox>(tab == "tabPageSDORead" ? "cbSDOReadDataType" : "cbSDOWriteDataType").SelectedItem = dataType;
            var box = Get<TextBox>(results);
            // Results pile up in the box, so the new one is the text added after the click,
            // trimmed; an answer leaving the text unchanged would time out the wait.
            string before = box.Text;
            Click(tab, button);
            Assert.True(WaitFor(() => box.Text != before));
            return box.Text.Substring(before.Length).Trim();
        }

        string Read(int index, string dataType)
        {
            return Sdo("tabPageSDORead", "btnReadSDO", "tbResultsSDORead", index, dataType);
        }

        string Write(int index, string dataType, string value)
        {
            Get<TextBox>("tbSDOWriteValue").Text = value;
            return Sdo("tabPageSDOWrite", "btnWriteSDO", "tbResultsSDOWrite", index, dataType);
        }

        [Fact]
        public void SdoReadAndWriteTabsReachTheSlave()
        {
            StartMaster();

            // 401 is 0x191, the slave's device type, in decimal.
            Assert.Equal("SDO Read:401", Read(0x1000, "UInt32"));
            Assert.Equal("SDO Read:CANopen Test Slave", Read(0x1008, "String"));
            Assert.Equal("SDO Write:SDO Wrtie: Send data OK", Write(0x2000, "UInt16", "1234"));
            Assert.Equal("SDO Read:1234", Read(0x2000, "UInt16"));
            Assert.Equal("SDO Write:SDO Wrtie: Send data OK", Write(0x2002, "String", "Hello CANopen"));
            Assert.Equal("SDO Read:Hello CANopen", Read(0x2002, "String"));
            // 06020000: no such object; 06010002: write to a read-only object.
            Assert.Contains("AbortCode :06020000", Read(0x3000, "UInt32"));
            Assert.Contains("AbortCode: 06010002", Write(0x1000, "UInt32", "1"));
        }

        string[] Listed(string panel)
        {
            // VIName of each ValueInfo in the panel, in control order.
            return Get<FlowLayoutPanel>(panel).Controls.OfType<ValueInfo>().Select(v => v.VIName).ToArray();
        }

        TextBox ValueBox(string panel, string name)
        {
            // The single TextBox inside the ValueInfo of that name.
            return Get<FlowLayoutPanel>(panel).Controls.OfType<ValueInfo>().Single(v => v.VIName == name).Controls.OfType<TextBox>().Single();
        }

        [Fact]
        public void RxTabShowsTheSlavesTransmitPdoValues()
        {
            StartMaster();
            // The RX panel lists only the slave's TPDO value, starting at 0.
            Assert.Equal(new[] { "Slave Actual Value" }, Listed("flowPanelRX"));
            Assert.Equal("0", ValueBox("flowPanelRX", "Slave Actual Value").Text);

            // The write goes to the slave's 0x2000, and its TPDO carries the value back into the
            // RX box within 500 ms.
            Write(0x2000, "UInt16", "4711");
            Assert.True(WaitFor(() => ValueBox("flowPanelRX", "Slave Actual Value").Text == "4711", 500));
            Assert.Equal((ushort)0, Master.ObjectDictionary[0x2000].SubEntry[0].Value); // the master's own object is left alone
        }

        [Fact]
        public void TxTabEditsReachTheSlave()
        {
            StartMaster();
            Assert.Equal(new[] { "Master Output" }, Listed("flowPanelTX"));
            var box = ValueBox("flowPanelTX", "Master Output");

            Get<TabControl>("tabControlMain").SelectedTab = Get<TabPage>("tabPageTX");
            // Focus, new text, then moving ActiveControl away mimics a user leaving the box.
            box.Focus();
            box.Text = "321";
            form.ActiveControl = Get<TabControl>("tabControlMain"); // leaving the box commits the edit
            // The edit lands in the master's 0x2000 and reaches the slave's 0x2001; the read
            // repeats until it does.
            Assert.Equal((ushort)321, Master.ObjectDictionary[0x2000].SubEntry[0].Value);
            Assert.True(WaitFor(() => Read(0x2001, "UInt16") == "SDO Read:321"));

            box.Focus();
            // Text that is not a number leaves the master's value and the slave's copy at 321.
            box.Text = "abc";
            form.ActiveControl = Get<TabControl>("tabControlMain");
            Assert.Equal((ushort)321, Master.ObjectDictionary[0x2000].SubEntry[0].Value);
            Assert.Equal("SDO Read:321", Read(0x2001, "UInt16"));
        }

        [Fact]
        public void RestartShowsTheSameListsAndValuesStillArrive()
        {
            StartMaster();
            // Stopping clears the RX panel and sets the status to Not Started.
            Click("tabPageControl", "btnStopMaster");
            Assert.Equal("Not Started", Status);
            Assert.Empty(Listed("flowPanelRX"));
            StartMaster();

            // After the restart each panel lists its value once, not once per start.
            Assert.Equal(new[] { "Slave Actual Value" }, Listed("flowPanelRX"));
            Assert.Equal(new[] { "Master Output" }, Listed("flowPanelTX"));
            Assert.Equal("SDO Read:CANopen Test Slave", Read(0x1008, "String")); // each frame handled once
            // Values still flow from the slave into the RX box after the restart.
            Write(0x2000, "UInt16", "99");
            Assert.True(WaitFor(() => ValueBox("flowPanelRX", "Slave Actual Value").Text == "99", 500));
        }
    }
}
