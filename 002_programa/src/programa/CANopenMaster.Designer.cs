namespace CanOpenTester
{
    partial class CANopenMaster
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CANopenMaster));
            this.mainMenuStrip = new System.Windows.Forms.MenuStrip();
            this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.tabControlMain = new System.Windows.Forms.TabControl();
            this.tabPageControl = new System.Windows.Forms.TabPage();
            this.btnLoadMasterEDSFile = new System.Windows.Forms.Button();
            this.lblMasterEDSFile = new System.Windows.Forms.Label();
            this.tbMasterEDSFile = new System.Windows.Forms.TextBox();
            this.nudSlaveNodeID = new System.Windows.Forms.NumericUpDown();
            this.lblSlaveNodeID = new System.Windows.Forms.Label();
            this.nudMasterNodeID = new System.Windows.Forms.NumericUpDown();
            this.lblMasterNodeID = new System.Windows.Forms.Label();
            this.btnStopMaster = new System.Windows.Forms.Button();
            this.btnLoadSlaveEDSFile = new System.Windows.Forms.Button();
            this.lblSlaveEDSFile = new System.Windows.Forms.Label();
            this.tbSlaveEDSFile = new System.Windows.Forms.TextBox();
            this.btnStartMaster = new System.Windows.Forms.Button();
            this.tabPageRX = new System.Windows.Forms.TabPage();
            this.flowPanelRX = new System.Windows.Forms.FlowLayoutPanel();
            this.tabPageTX = new System.Windows.Forms.TabPage();
            this.flowPanelTX = new System.Windows.Forms.FlowLayoutPanel();
            this.tabPageSDORead = new System.Windows.Forms.TabPage();
            this.lblSDOReadDataType = new System.Windows.Forms.Label();
            this.cbSDOReadDataType = new System.Windows.Forms.ComboBox();
            this.tbResultsSDORead = new System.Windows.Forms.TextBox();
            this.nudSDOReadSubindex = new System.Windows.Forms.NumericUpDown();
            this.lblSDOReadSubindex = new System.Windows.Forms.Label();
            this.nudSDOReadIndex = new System.Windows.Forms.NumericUpDown();
            this.lblSDOReadIndex = new System.Windows.Forms.Label();
            this.nudSDOReadSlaveID = new System.Windows.Forms.NumericUpDown();
            this.lblSDOReadSlaveID = new System.Windows.Forms.Label();
            this.btnReadSDO = new System.Windows.Forms.Button();
            this.tabPageSDOWrite = new System.Windows.Forms.TabPage();
            this.lblSDOWriteValue = new System.Windows.Forms.Label();
            this.tbSDOWriteValue = new System.Windows.Forms.TextBox();
            this.lblSDOWriteDataType = new System.Windows.Forms.Label();
            this.cbSDOWriteDataType = new System.Windows.Forms.ComboBox();
            this.tbResultsSDOWrite = new System.Windows.Forms.TextBox();
            this.nudSDOWriteSubindex = new System.Windows.Forms.NumericUpDown();
            this.lblSDOWriteSubindex = new System.Windows.Forms.Label();
            this.nudSDOWriteIndex = new System.Windows.Forms.NumericUpDown();
            this.lblSDOWriteIndex = new System.Windows.Forms.Label();
            this.nudSDOWriteSlaveID = new System.Windows.Forms.NumericUpDown();
            this.lblSDOWriteSlaveID = new System.Windows.Forms.Label();
            this.btnWriteSDO = new System.Windows.Forms.Button();
            this.openEDSFileDialog = new System.Windows.Forms.OpenFileDialog();
            this.mainStatusStrip = new System.Windows.Forms.StatusStrip();
            this.statusLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.mainMenuStrip.SuspendLayout();
            this.tabControlMain.SuspendLayout();
            this.tabPageControl.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nudSlaveNodeID)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudMasterNodeID)).BeginInit();
            this.tabPageRX.SuspendLayout();
            this.tabPageTX.SuspendLayout();
            this.tabPageSDORead.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nudSDOReadSubindex)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudSDOReadIndex)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudSDOReadSlaveID)).BeginInit();
            this.tabPageSDOWrite.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nudSDOWriteSubindex)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudSDOWriteIndex)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudSDOWriteSlaveID)).BeginInit();
            this.mainStatusStrip.SuspendLayout();
            this.SuspendLayout();
            // 
            // mainMenuStrip
            // 
            this.mainMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem});
            this.mainMenuStrip.Location = new System.Drawing.Point(0, 0);
            this.mainMenuStrip.Name = "mainMenuStrip";
            this.mainMenuStrip.Size = new System.Drawing.Size(622, 24);
            this.mainMenuStrip.TabIndex = 0;
            this.mainMenuStrip.Text = "menuStrip1";
            // 
            // fileToolStripMenuItem
            // 
            this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.exitToolStripMenuItem});
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.Size = new System.Drawing.Size(35, 20);
            this.fileToolStripMenuItem.Text = "&File";
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Size = new System.Drawing.Size(103, 22);
            this.exitToolStripMenuItem.Text = "&Exit";
            this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
            // 
            // tabControlMain
            // 
            this.tabControlMain.Controls.Add(this.tabPageControl);
            this.tabControlMain.Controls.Add(this.tabPageRX);
            this.tabControlMain.Controls.Add(this.tabPageTX);
            this.tabControlMain.Controls.Add(this.tabPageSDORead);
            this.tabControlMain.Controls.Add(this.tabPageSDOWrite);
            this.tabControlMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControlMain.Location = new System.Drawing.Point(0, 24);
            this.tabControlMain.Name = "tabControlMain";
            this.tabControlMain.SelectedIndex = 0;
            this.tabControlMain.Size = new System.Drawing.Size(622, 300);
            this.tabControlMain.TabIndex = 1;
            // 
            // tabPageControl
            // 
            this.tabPageControl.Controls.Add(this.btnLoadMasterEDSFile);
            this.tabPageControl.Controls.Add(this.lblMasterEDSFile);
            this.tabPageControl.Controls.Add(this.tbMasterEDSFile);
            this.tabPageControl.Controls.Add(this.nudSlaveNodeID);
            this.tabPageControl.Controls.Add(this.lblSlaveNodeID);
            this.tabPageControl.Controls.Add(this.nudMasterNodeID);
            this.tabPageControl.Controls.Add(this.lblMasterNodeID);
            this.tabPageControl.Controls.Add(this.btnStopMaster);
            this.tabPageControl.Controls.Add(this.btnLoadSlaveEDSFile);
            this.tabPageControl.Controls.Add(this.lblSlaveEDSFile);
            this.tabPageControl.Controls.Add(this.tbSlaveEDSFile);
            this.tabPageControl.Controls.Add(this.btnStartMaster);
            this.tabPageControl.Location = new System.Drawing.Point(4, 22);
            this.tabPageControl.Name = "tabPageControl";
            this.tabPageControl.Padding = new System.Windows.Forms.Padding(3);
            this.tabPageControl.Size = new System.Drawing.Size(614, 274);
            this.tabPageControl.TabIndex = 0;
            this.tabPageControl.Text = "Control";
            this.tabPageControl.UseVisualStyleBackColor = true;
            // 
            // btnLoadMasterEDSFile
            // 
            this.btnLoadMasterEDSFile.Location = new System.Drawing.Point(326, 68);
            this.btnLoadMasterEDSFile.Name = "btnLoadMasterEDSFile";
            this.btnLoadMasterEDSFile.Size = new System.Drawing.Size(75, 23);
            this.btnLoadMasterEDSFile.TabIndex = 11;
            this.btnLoadMasterEDSFile.Text = "Load EDS";
            this.btnLoadMasterEDSFile.UseVisualStyleBackColor = true;
            this.btnLoadMasterEDSFile.Click += new System.EventHandler(this.btnLoadMasterEDSFile_Click);
            // 
            // lblMasterEDSFile
            // 
            this.lblMasterEDSFile.AutoSize = true;
            this.lblMasterEDSFile.Location = new System.Drawing.Point(17, 54);
            this.lblMasterEDSFile.Name = "lblMasterEDSFile";
            this.lblMasterEDSFile.Size = new System.Drawing.Size(86, 13);
            this.lblMasterEDSFile.TabIndex = 10;
            this.lblMasterEDSFile.Text = "Master EDS File:";
            // 
            // tbMasterEDSFile
            // 
            this.tbMasterEDSFile.Location = new System.Drawing.Point(20, 70);
            this.tbMasterEDSFile.Name = "tbMasterEDSFile";
            this.tbMasterEDSFile.Size = new System.Drawing.Size(300, 20);
            this.tbMasterEDSFile.TabIndex = 9;
            this.tbMasterEDSFile.Text = "TestMaster.eds";
            // 
            // nudSlaveNodeID
            // 
            this.nudSlaveNodeID.Location = new System.Drawing.Point(431, 26);
            this.nudSlaveNodeID.Maximum = new decimal(new int[] {
            127,
            0,
            0,
            0});
            this.nudSlaveNodeID.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.nudSlaveNodeID.Name = "nudSlaveNodeID";
            this.nudSlaveNodeID.Size = new System.Drawing.Size(75, 20);
            this.nudSlaveNodeID.TabIndex = 8;
            this.nudSlaveNodeID.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.nudSlaveNodeID.Value = new decimal(new int[] {
            5,
            0,
            0,
            0});
            // 
            // lblSlaveNodeID
            // 
            this.lblSlaveNodeID.AutoSize = true;
            this.lblSlaveNodeID.Location = new System.Drawing.Point(428, 10);
            this.lblSlaveNodeID.Name = "lblSlaveNodeID";
            this.lblSlaveNodeID.Size = new System.Drawing.Size(80, 13);
            this.lblSlaveNodeID.TabIndex = 7;
            this.lblSlaveNodeID.Text = "Slave Node ID:";
            // 
            // nudMasterNodeID
            // 
            this.nudMasterNodeID.Location = new System.Drawing.Point(431, 70);
            this.nudMasterNodeID.Maximum = new decimal(new int[] {
            127,
            0,
            0,
            0});
            this.nudMasterNodeID.Name = "nudMasterNodeID";
            this.nudMasterNodeID.Size = new System.Drawing.Size(75, 20);
            this.nudMasterNodeID.TabIndex = 6;
            this.nudMasterNodeID.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // lblMasterNodeID
            // 
            this.lblMasterNodeID.AutoSize = true;
            this.lblMasterNodeID.Location = new System.Drawing.Point(428, 54);
            this.lblMasterNodeID.Name = "lblMasterNodeID";
            this.lblMasterNodeID.Size = new System.Drawing.Size(85, 13);
            this.lblMasterNodeID.TabIndex = 5;
            this.lblMasterNodeID.Text = "Master Node ID:";
            // 
            // btnStopMaster
            // 
            this.btnStopMaster.Enabled = false;
            this.btnStopMaster.Location = new System.Drawing.Point(101, 106);
            this.btnStopMaster.Name = "btnStopMaster";
            this.btnStopMaster.Size = new System.Drawing.Size(75, 23);
            this.btnStopMaster.TabIndex = 4;
            this.btnStopMaster.Text = "Stop Master";
            this.btnStopMaster.UseVisualStyleBackColor = true;
            this.btnStopMaster.Click += new System.EventHandler(this.btnStopMaster_Click);
            // 
            // btnLoadSlaveEDSFile
            // 
            this.btnLoadSlaveEDSFile.Location = new System.Drawing.Point(326, 23);
            this.btnLoadSlaveEDSFile.Name = "btnLoadSlaveEDSFile";
            this.btnLoadSlaveEDSFile.Size = new System.Drawing.Size(75, 23);
            this.btnLoadSlaveEDSFile.TabIndex = 3;
            this.btnLoadSlaveEDSFile.Text = "Load EDS";
            this.btnLoadSlaveEDSFile.UseVisualStyleBackColor = true;
            this.btnLoadSlaveEDSFile.Click += new System.EventHandler(this.btnLoadSlaveEDSFile_Click);
            // 
            // lblSlaveEDSFile
            // 
            this.lblSlaveEDSFile.AutoSize = true;
            this.lblSlaveEDSFile.Location = new System.Drawing.Point(17, 9);
            this.lblSlaveEDSFile.Name = "lblSlaveEDSFile";
            this.lblSlaveEDSFile.Size = new System.Drawing.Size(81, 13);
            this.lblSlaveEDSFile.TabIndex = 2;
            this.lblSlaveEDSFile.Text = "Slave EDS File:";
            // 
            // tbSlaveEDSFile
            // 
            this.tbSlaveEDSFile.Location = new System.Drawing.Point(20, 25);
            this.tbSlaveEDSFile.Name = "tbSlaveEDSFile";
            this.tbSlaveEDSFile.Size = new System.Drawing.Size(300, 20);
            this.tbSlaveEDSFile.TabIndex = 1;
            this.tbSlaveEDSFile.Text = "TestSlave.eds";
            // 
            // btnStartMaster
            // 
            this.btnStartMaster.Location = new System.Drawing.Point(20, 106);
            this.btnStartMaster.Name = "btnStartMaster";
            this.btnStartMaster.Size = new System.Drawing.Size(75, 23);
            this.btnStartMaster.TabIndex = 0;
            this.btnStartMaster.Text = "Start Master";
            this.btnStartMaster.UseVisualStyleBackColor = true;
            this.btnStartMaster.Click += new System.EventHandler(this.btnStartMaster_Click);
            // 
            // tabPageRX
            // 
            this.tabPageRX.Controls.Add(this.flowPanelRX);
            this.tabPageRX.Location = new System.Drawing.Point(4, 22);
            this.tabPageRX.Name = "tabPageRX";
            this.tabPageRX.Padding = new System.Windows.Forms.Padding(3);
            this.tabPageRX.Size = new System.Drawing.Size(614, 274);
            this.tabPageRX.TabIndex = 1;
            this.tabPageRX.Text = "RX Mapped Objects";
            this.tabPageRX.UseVisualStyleBackColor = true;
            // 
            // flowPanelRX
            // 
            this.flowPanelRX.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flowPanelRX.Location = new System.Drawing.Point(3, 3);
            this.flowPanelRX.Name = "flowPanelRX";
            this.flowPanelRX.Size = new System.Drawing.Size(608, 268);
            this.flowPanelRX.TabIndex = 0;
            // 
            // tabPageTX
            // 
            this.tabPageTX.Controls.Add(this.flowPanelTX);
            this.tabPageTX.Location = new System.Drawing.Point(4, 22);
            this.tabPageTX.Name = "tabPageTX";
            this.tabPageTX.Padding = new System.Windows.Forms.Padding(3);
            this.tabPageTX.Size = new System.Drawing.Size(614, 274);
            this.tabPageTX.TabIndex = 2;
            this.tabPageTX.Text = "TX Mapped Objects";
            this.tabPageTX.UseVisualStyleBackColor = true;
            // 
            // flowPanelTX
            // 
            this.flowPanelTX.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flowPanelTX.Location = new System.Drawing.Point(3, 3);
            this.flowPanelTX.Name = "flowPanelTX";
            this.flowPanelTX.Size = new System.Drawing.Size(608, 268);
            this.flowPanelTX.TabIndex = 1;
            // 
            // tabPageSDORead
            // 
            this.tabPageSDORead.Controls.Add(this.lblSDOReadDataType);
            this.tabPageSDORead.Controls.Add(this.cbSDOReadDataType);
            this.tabPageSDORead.Controls.Add(this.tbResultsSDORead);
            this.tabPageSDORead.Controls.Add(this.nudSDOReadSubindex);
            this.tabPageSDORead.Controls.Add(this.lblSDOReadSubindex);
            this.tabPageSDORead.Controls.Add(this.nudSDOReadIndex);
            this.tabPageSDORead.Controls.Add(this.lblSDOReadIndex);
            this.tabPageSDORead.Controls.Add(this.nudSDOReadSlaveID);
            this.tabPageSDORead.Controls.Add(this.lblSDOReadSlaveID);
            this.tabPageSDORead.Controls.Add(this.btnReadSDO);
            this.tabPageSDORead.Location = new System.Drawing.Point(4, 22);
            this.tabPageSDORead.Name = "tabPageSDORead";
            this.tabPageSDORead.Padding = new System.Windows.Forms.Padding(3);
            this.tabPageSDORead.Size = new System.Drawing.Size(614, 274);
            this.tabPageSDORead.TabIndex = 3;
            this.tabPageSDORead.Text = "SDO Read";
            this.tabPageSDORead.UseVisualStyleBackColor = true;
            // 
            // lblSDOReadDataType
            // 
            this.lblSDOReadDataType.AutoSize = true;
            this.lblSDOReadDataType.Location = new System.Drawing.Point(286, 3);
            this.lblSDOReadDataType.Name = "lblSDOReadDataType";
            this.lblSDOReadDataType.Size = new System.Drawing.Size(60, 13);
            this.lblSDOReadDataType.TabIndex = 17;
            this.lblSDOReadDataType.Text = "Data Type:";
            // 
            // cbSDOReadDataType
            // 
            this.cbSDOReadDataType.DisplayMember = "Int32";
            this.cbSDOReadDataType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbSDOReadDataType.FormattingEnabled = true;
            this.cbSDOReadDataType.Items.AddRange(new object[] {
            "Boolean",
            "SByte",
            "Byte",
            "Int16",
            "UInt16",
            "Int32",
            "UInt32",
            "Int64",
            "UInt64",
            "Real",
            "Double",
            "String",
            "HexArray"});
            this.cbSDOReadDataType.Location = new System.Drawing.Point(289, 18);
            this.cbSDOReadDataType.Name = "cbSDOReadDataType";
            this.cbSDOReadDataType.Size = new System.Drawing.Size(75, 21);
            this.cbSDOReadDataType.TabIndex = 16;
            // 
            // tbResultsSDORead
            // 
            this.tbResultsSDORead.Location = new System.Drawing.Point(7, 52);
            this.tbResultsSDORead.Multiline = true;
            this.tbResultsSDORead.Name = "tbResultsSDORead";
            this.tbResultsSDORead.Size = new System.Drawing.Size(600, 216);
            this.tbResultsSDORead.TabIndex = 15;
            // 
            // nudSDOReadSubindex
            // 
            this.nudSDOReadSubindex.Hexadecimal = true;
            this.nudSDOReadSubindex.Location = new System.Drawing.Point(192, 19);
            this.nudSDOReadSubindex.Maximum = new decimal(new int[] {
            255,
            0,
            0,
            0});
            this.nudSDOReadSubindex.Name = "nudSDOReadSubindex";
            this.nudSDOReadSubindex.Size = new System.Drawing.Size(75, 20);
            this.nudSDOReadSubindex.TabIndex = 14;
            this.nudSDOReadSubindex.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // lblSDOReadSubindex
            // 
            this.lblSDOReadSubindex.AutoSize = true;
            this.lblSDOReadSubindex.Location = new System.Drawing.Point(189, 3);
            this.lblSDOReadSubindex.Name = "lblSDOReadSubindex";
            this.lblSDOReadSubindex.Size = new System.Drawing.Size(80, 13);
            this.lblSDOReadSubindex.TabIndex = 13;
            this.lblSDOReadSubindex.Text = "Subindex [hex]:";
            // 
            // nudSDOReadIndex
            // 
            this.nudSDOReadIndex.Hexadecimal = true;
            this.nudSDOReadIndex.Location = new System.Drawing.Point(96, 19);
            this.nudSDOReadIndex.Maximum = new decimal(new int[] {
            65535,
            0,
            0,
            0});
            this.nudSDOReadIndex.Name = "nudSDOReadIndex";
            this.nudSDOReadIndex.Size = new System.Drawing.Size(75, 20);
            this.nudSDOReadIndex.TabIndex = 12;
            this.nudSDOReadIndex.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.nudSDOReadIndex.Value = new decimal(new int[] {
            4096,
            0,
            0,
            0});
            // 
            // lblSDOReadIndex
            // 
            this.lblSDOReadIndex.AutoSize = true;
            this.lblSDOReadIndex.Location = new System.Drawing.Point(93, 3);
            this.lblSDOReadIndex.Name = "lblSDOReadIndex";
            this.lblSDOReadIndex.Size = new System.Drawing.Size(62, 13);
            this.lblSDOReadIndex.TabIndex = 11;
            this.lblSDOReadIndex.Text = "Index [hex]:";
            // 
            // nudSDOReadSlaveID
            // 
            this.nudSDOReadSlaveID.Location = new System.Drawing.Point(6, 19);
            this.nudSDOReadSlaveID.Maximum = new decimal(new int[] {
            127,
            0,
            0,
            0});
            this.nudSDOReadSlaveID.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.nudSDOReadSlaveID.Name = "nudSDOReadSlaveID";
            this.nudSDOReadSlaveID.Size = new System.Drawing.Size(75, 20);
            this.nudSDOReadSlaveID.TabIndex = 10;
            this.nudSDOReadSlaveID.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.nudSDOReadSlaveID.Value = new decimal(new int[] {
            5,
            0,
            0,
            0});
            // 
            // lblSDOReadSlaveID
            // 
            this.lblSDOReadSlaveID.AutoSize = true;
            this.lblSDOReadSlaveID.Location = new System.Drawing.Point(3, 3);
            this.lblSDOReadSlaveID.Name = "lblSDOReadSlaveID";
            this.lblSDOReadSlaveID.Size = new System.Drawing.Size(80, 13);
            this.lblSDOReadSlaveID.TabIndex = 9;
            this.lblSDOReadSlaveID.Text = "Slave Node ID:";
            // 
            // btnReadSDO
            // 
            this.btnReadSDO.Enabled = false;
            this.btnReadSDO.Location = new System.Drawing.Point(407, 16);
            this.btnReadSDO.Name = "btnReadSDO";
            this.btnReadSDO.Size = new System.Drawing.Size(75, 23);
            this.btnReadSDO.TabIndex = 0;
            this.btnReadSDO.Text = "Read SDO";
            this.btnReadSDO.UseVisualStyleBackColor = true;
            this.btnReadSDO.Click += new System.EventHandler(this.btnReadSDO_Click);
            // 
            // tabPageSDOWrite
            // 
            this.tabPageSDOWrite.Controls.Add(this.lblSDOWriteValue);
            this.tabPageSDOWrite.Controls.Add(this.tbSDOWriteValue);
            this.tabPageSDOWrite.Controls.Add(this.lblSDOWriteDataType);
            this.tabPageSDOWrite.Controls.Add(this.cbSDOWriteDataType);
            this.tabPageSDOWrite.Controls.Add(this.tbResultsSDOWrite);
            this.tabPageSDOWrite.Controls.Add(this.nudSDOWriteSubindex);
            this.tabPageSDOWrite.Controls.Add(this.lblSDOWriteSubindex);
            this.tabPageSDOWrite.Controls.Add(this.nudSDOWriteIndex);
            this.tabPageSDOWrite.Controls.Add(this.lblSDOWriteIndex);
            this.tabPageSDOWrite.Controls.Add(this.nudSDOWriteSlaveID);
            this.tabPageSDOWrite.Controls.Add(this.lblSDOWriteSlaveID);
            this.tabPageSDOWrite.Controls.Add(this.btnWriteSDO);
            this.tabPageSDOWrite.Location = new System.Drawing.Point(4, 22);
            this.tabPageSDOWrite.Name = "tabPageSDOWrite";
            this.tabPageSDOWrite.Padding = new System.Windows.Forms.Padding(3);
            this.tabPageSDOWrite.Size = new System.Drawing.Size(614, 274);
            this.tabPageSDOWrite.TabIndex = 4;
            this.tabPageSDOWrite.Text = "SDO Write";
            this.tabPageSDOWrite.UseVisualStyleBackColor = true;
            // 
            // lblSDOWriteValue
            // 
            this.lblSDOWriteValue.AutoSize = true;
            this.lblSDOWriteValue.Location = new System.Drawing.Point(384, 5);
            this.lblSDOWriteValue.Name = "lblSDOWriteValue";
            this.lblSDOWriteValue.Size = new System.Drawing.Size(37, 13);
            this.lblSDOWriteValue.TabIndex = 29;
            this.lblSDOWriteValue.Text = "Value:";
            // 
            // tbSDOWriteValue
            // 
            this.tbSDOWriteValue.Location = new System.Drawing.Point(387, 20);
            this.tbSDOWriteValue.Name = "tbSDOWriteValue";
            this.tbSDOWriteValue.Size = new System.Drawing.Size(100, 20);
            this.tbSDOWriteValue.TabIndex = 28;
            // 
            // lblSDOWriteDataType
            // 
            this.lblSDOWriteDataType.AutoSize = true;
            this.lblSDOWriteDataType.Location = new System.Drawing.Point(288, 5);
            this.lblSDOWriteDataType.Name = "lblSDOWriteDataType";
            this.lblSDOWriteDataType.Size = new System.Drawing.Size(60, 13);
            this.lblSDOWriteDataType.TabIndex = 27;
            this.lblSDOWriteDataType.Text = "Data Type:";
            // 
            // cbSDOWriteDataType
            // 
            this.cbSDOWriteDataType.DisplayMember = "Int32";
            this.cbSDOWriteDataType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbSDOWriteDataType.FormattingEnabled = true;
            this.cbSDOWriteDataType.Items.AddRange(new object[] {
            "Boolean",
            "SByte",
            "Byte",
            "Int16",
            "UInt16",
            "Int32",
            "UInt32",
            "Int64",
            "UInt64",
            "Real",
            "Double",
            "String",
            "HexArray"});
            this.cbSDOWriteDataType.Location = new System.Drawing.Point(291, 20);
            this.cbSDOWriteDataType.Name = "cbSDOWriteDataType";
            this.cbSDOWriteDataType.Size = new System.Drawing.Size(75, 21);
            this.cbSDOWriteDataType.TabIndex = 26;
            // 
            // tbResultsSDOWrite
            // 
            this.tbResultsSDOWrite.Location = new System.Drawing.Point(9, 54);
            this.tbResultsSDOWrite.Multiline = true;
            this.tbResultsSDOWrite.Name = "tbResultsSDOWrite";
            this.tbResultsSDOWrite.Size = new System.Drawing.Size(600, 216);
            this.tbResultsSDOWrite.TabIndex = 25;
            // 
            // nudSDOWriteSubindex
            // 
            this.nudSDOWriteSubindex.Hexadecimal = true;
            this.nudSDOWriteSubindex.Location = new System.Drawing.Point(194, 21);
            this.nudSDOWriteSubindex.Maximum = new decimal(new int[] {
            255,
            0,
            0,
            0});
            this.nudSDOWriteSubindex.Name = "nudSDOWriteSubindex";
            this.nudSDOWriteSubindex.Size = new System.Drawing.Size(75, 20);
            this.nudSDOWriteSubindex.TabIndex = 24;
            this.nudSDOWriteSubindex.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // lblSDOWriteSubindex
            // 
            this.lblSDOWriteSubindex.AutoSize = true;
            this.lblSDOWriteSubindex.Location = new System.Drawing.Point(191, 5);
            this.lblSDOWriteSubindex.Name = "lblSDOWriteSubindex";
            this.lblSDOWriteSubindex.Size = new System.Drawing.Size(80, 13);
            this.lblSDOWriteSubindex.TabIndex = 23;
            this.lblSDOWriteSubindex.Text = "Subindex [hex]:";
            // 
            // nudSDOWriteIndex
            // 
            this.nudSDOWriteIndex.Hexadecimal = true;
            this.nudSDOWriteIndex.Location = new System.Drawing.Point(98, 21);
            this.nudSDOWriteIndex.Maximum = new decimal(new int[] {
            65535,
            0,
            0,
            0});
            this.nudSDOWriteIndex.Name = "nudSDOWriteIndex";
            this.nudSDOWriteIndex.Size = new System.Drawing.Size(75, 20);
            this.nudSDOWriteIndex.TabIndex = 22;
            this.nudSDOWriteIndex.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.nudSDOWriteIndex.Value = new decimal(new int[] {
            4096,
            0,
            0,
            0});
            // 
            // lblSDOWriteIndex
            // 
            this.lblSDOWriteIndex.AutoSize = true;
            this.lblSDOWriteIndex.Location = new System.Drawing.Point(95, 5);
            this.lblSDOWriteIndex.Name = "lblSDOWriteIndex";
            this.lblSDOWriteIndex.Size = new System.Drawing.Size(62, 13);
            this.lblSDOWriteIndex.TabIndex = 21;
            this.lblSDOWriteIndex.Text = "Index [hex]:";
            // 
            // nudSDOWriteSlaveID
            // 
            this.nudSDOWriteSlaveID.Location = new System.Drawing.Point(8, 21);
            this.nudSDOWriteSlaveID.Maximum = new decimal(new int[] {
            127,
            0,
            0,
            0});
            this.nudSDOWriteSlaveID.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.nudSDOWriteSlaveID.Name = "nudSDOWriteSlaveID";
            this.nudSDOWriteSlaveID.Size = new System.Drawing.Size(75, 20);
            this.nudSDOWriteSlaveID.TabIndex = 20;
            this.nudSDOWriteSlaveID.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.nudSDOWriteSlaveID.Value = new decimal(new int[] {
            5,
            0,
            0,
            0});
            // 
            // lblSDOWriteSlaveID
            // 
            this.lblSDOWriteSlaveID.AutoSize = true;
            this.lblSDOWriteSlaveID.Location = new System.Drawing.Point(5, 5);
            this.lblSDOWriteSlaveID.Name = "lblSDOWriteSlaveID";
            this.lblSDOWriteSlaveID.Size = new System.Drawing.Size(80, 13);
            this.lblSDOWriteSlaveID.TabIndex = 19;
            this.lblSDOWriteSlaveID.Text = "Slave Node ID:";
            // 
            // btnWriteSDO
            // 
            this.btnWriteSDO.Enabled = false;
            this.btnWriteSDO.Location = new System.Drawing.Point(531, 18);
            this.btnWriteSDO.Name = "btnWriteSDO";
            this.btnWriteSDO.Size = new System.Drawing.Size(75, 23);
            this.btnWriteSDO.TabIndex = 18;
            this.btnWriteSDO.Text = "Write SDO";
            this.btnWriteSDO.UseVisualStyleBackColor = true;
            this.btnWriteSDO.Click += new System.EventHandler(this.btnWriteSDO_Click);
            // 
            // openEDSFileDialog
            // 
            this.openEDSFileDialog.Filter = "EDS Files|*.eds|All files|*.*";
            // 
            // mainStatusStrip
            // 
            this.mainStatusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.statusLabel});
            this.mainStatusStrip.Location = new System.Drawing.Point(0, 324);
            this.mainStatusStrip.Name = "mainStatusStrip";
            this.mainStatusStrip.Size = new System.Drawing.Size(622, 22);
            this.mainStatusStrip.TabIndex = 0;
            this.mainStatusStrip.Text = "statusStrip1";
            // 
            // statusLabel
            // 
            this.statusLabel.Name = "statusLabel";
            this.statusLabel.Size = new System.Drawing.Size(79, 17);
            this.statusLabel.Text = "Not Connected";
            // 
            // CANopenMaster
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(622, 346);
            this.Controls.Add(this.tabControlMain);
            this.Controls.Add(this.mainMenuStrip);
            this.Controls.Add(this.mainStatusStrip);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MainMenuStrip = this.mainMenuStrip;
            this.Name = "CANopenMaster";
            this.Text = "CANopen Master";
            this.mainMenuStrip.ResumeLayout(false);
            this.mainMenuStrip.PerformLayout();
            this.tabControlMain.ResumeLayout(false);
            this.tabPageControl.ResumeLayout(false);
            this.tabPageControl.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nudSlaveNodeID)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudMasterNodeID)).EndInit();
            this.tabPageRX.ResumeLayout(false);
            this.tabPageTX.ResumeLayout(false);
            this.tabPageSDORead.ResumeLayout(false);
            this.tabPageSDORead.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nudSDOReadSubindex)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudSDOReadIndex)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudSDOReadSlaveID)).EndInit();
            this.tabPageSDOWrite.ResumeLayout(false);
            this.tabPageSDOWrite.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nudSDOWriteSubindex)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudSDOWriteIndex)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudSDOWriteSlaveID)).EndInit();
            this.mainStatusStrip.ResumeLayout(false);
            this.mainStatusStrip.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.MenuStrip mainMenuStrip;
        private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
        private System.Windows.Forms.TabControl tabControlMain;
        private System.Windows.Forms.TabPage tabPageControl;
        private System.Windows.Forms.TabPage tabPageRX;
        private System.Windows.Forms.TabPage tabPageTX;
        private System.Windows.Forms.Button btnStartMaster;
        private System.Windows.Forms.Button btnLoadSlaveEDSFile;
        private System.Windows.Forms.Label lblSlaveEDSFile;
        private System.Windows.Forms.TextBox tbSlaveEDSFile;
        private System.Windows.Forms.OpenFileDialog openEDSFileDialog;
        private System.Windows.Forms.Button btnStopMaster;
        private System.Windows.Forms.Label lblMasterNodeID;
        private System.Windows.Forms.NumericUpDown nudMasterNodeID;
        private System.Windows.Forms.FlowLayoutPanel flowPanelRX;
        private System.Windows.Forms.FlowLayoutPanel flowPanelTX;
        private System.Windows.Forms.StatusStrip mainStatusStrip;
        private System.Windows.Forms.ToolStripStatusLabel statusLabel;
        private System.Windows.Forms.NumericUpDown nudSlaveNodeID;
        private System.Windows.Forms.Label lblSlaveNodeID;
        private System.Windows.Forms.Button btnLoadMasterEDSFile;
        private System.Windows.Forms.Label lblMasterEDSFile;
        private System.Windows.Forms.TextBox tbMasterEDSFile;
        private System.Windows.Forms.TabPage tabPageSDORead;
        private System.Windows.Forms.Button btnReadSDO;
        private System.Windows.Forms.NumericUpDown nudSDOReadSubindex;
        private System.Windows.Forms.Label lblSDOReadSubindex;
        private System.Windows.Forms.NumericUpDown nudSDOReadIndex;
        private System.Windows.Forms.Label lblSDOReadIndex;
        private System.Windows.Forms.NumericUpDown nudSDOReadSlaveID;
        private System.Windows.Forms.Label lblSDOReadSlaveID;
        private System.Windows.Forms.TextBox tbResultsSDORead;
        private System.Windows.Forms.Label lblSDOReadDataType;
        private System.Windows.Forms.ComboBox cbSDOReadDataType;
        private System.Windows.Forms.TabPage tabPageSDOWrite;
        private System.Windows.Forms.Label lblSDOWriteDataType;
        private System.Windows.Forms.ComboBox cbSDOWriteDataType;
        private System.Windows.Forms.TextBox tbResultsSDOWrite;
        private System.Windows.Forms.NumericUpDown nudSDOWriteSubindex;
        private System.Windows.Forms.Label lblSDOWriteSubindex;
        private System.Windows.Forms.NumericUpDown nudSDOWriteIndex;
        private System.Windows.Forms.Label lblSDOWriteIndex;
        private System.Windows.Forms.NumericUpDown nudSDOWriteSlaveID;
        private System.Windows.Forms.Label lblSDOWriteSlaveID;
        private System.Windows.Forms.Button btnWriteSDO;
        private System.Windows.Forms.Label lblSDOWriteValue;
        private System.Windows.Forms.TextBox tbSDOWriteValue;
    }
}
