using System;
using System.Linq;
using System.Diagnostics;
using System.Text;
using System.IO;
using System.Windows.Forms;
using System.Globalization;
using CanOpen;

namespace CanOpenTester
{
    public partial class CANopenMaster : Form
    {
        CanDriver canDriver = null;       
        CanOpenDev testMaster = new CanOpenDev(new PCANDriver.PCANDriver());


        public CANopenMaster()
        {
            InitializeComponent();
            cbSDOReadDataType.SelectedIndex = 6;
            cbSDOWriteDataType.SelectedIndex = 6;
            canDriver = testMaster.Driver;
            // Status Label callback methods
            testMaster.Initialisation_Callback += (a, b) => { statusLabel.Text = "Initialisation"; };
            testMaster.PreOperational_Callback += (a, b) => { statusLabel.Text = "Pre Operational"; };
            testMaster.Operational_Callback += (a, b) => { statusLabel.Text = "Operational"; };
            testMaster.Stopped_Callback += (a, b) => { statusLabel.Text = "Stopped"; };
            testMaster.PostSlaveBootup_Callback += (a, b) => { testMaster.MasterSendNMTstateChange(testMaster, b.NodeID, 1); };
        }
      
        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
		{
			Close();
		}

        private void btnLoadSlaveEDSFile_Click(object sender, EventArgs e)
        {
            if (openEDSFileDialog.ShowDialog() == DialogResult.OK) tbSlaveEDSFile.Text = openEDSFileDialog.FileName;
        }

        private void btnStartMaster_Click(object sender, EventArgs e)
        {
            var Dev = new CanOpenDev(canDriver);
            if (File.Exists(tbSlaveEDSFile.Text) && File.Exists(tbMasterEDSFile.Text))
            {                  
                if (testMaster.Init(tbMasterEDSFile.Text, Convert.ToByte(nudMasterNodeID.Value), false))
                {
                    testMaster.LoadSlavePDOToMaster(tbSlaveEDSFile.Text, Convert.ToByte(nudSlaveNodeID.Value), testMaster);

                    btnStartMaster.Enabled = false;
                    btnStopMaster.Enabled = true;
                    btnReadSDO.Enabled = true;
                    btnWriteSDO.Enabled = true;
                    tbSlaveEDSFile.Enabled = false;
                    tbMasterEDSFile.Enabled = false;
                    btnLoadSlaveEDSFile.Enabled = false;
                    btnLoadMasterEDSFile.Enabled = false;
                    nudMasterNodeID.Enabled = false;
                    nudSlaveNodeID.Enabled = false;
                    for (int i = 0; i < testMaster.RXMappedObjects.Count; ++i)
                    {
                        var info = new ValueInfo(testMaster.RXMappedObjects[i].Name, testMaster.RXMappedObjects[i].StringValue, true);
                        this.flowPanelRX.Controls.Add(info);
                        var obj = testMaster.RXMappedObjects[i];
                        testMaster.RXMappedObjects[i].Callback = (dev, index, subindex) =>
                        {
                            var tmp = obj.StringValue;
                            if (tmp != null)
                                info.RefreshValue(tmp);
                            var TXcontrols = flowPanelTX.Controls.OfType<ValueInfo>();
                            foreach (var TXinfo in TXcontrols)
                            {
                                if (TXinfo.VIName == info.VIName)
                                    TXinfo.RefreshValue(tmp);
                            }
                            return 0;
                        };
                    }
                    for (int i = 0; i < testMaster.TXMappedObjects.Count; ++i)
                    {
                        ValueInfo info = new ValueInfo(testMaster.TXMappedObjects[i].Name, testMaster.TXMappedObjects[i].StringValue, false);
                        info.ValueChanged += new EventHandler<ValueInfo.ValueChangedEventArgs>(info_ValueChanged);
                        this.flowPanelTX.Controls.Add(info);
                    }
                    testMaster.StartDevice();
                }
            }
        }

        private void btnStopMaster_Click(object sender, EventArgs e)
        {
            testMaster.StopDevice();
            btnStartMaster.Enabled = true;
            btnStopMaster.Enabled = false;
            btnReadSDO.Enabled = false;
            btnWriteSDO.Enabled = false;
            statusLabel.Text = "Not Started";
            tbSlaveEDSFile.Enabled = true;
            tbMasterEDSFile.Enabled = true;
            btnLoadSlaveEDSFile.Enabled = true;
            btnLoadMasterEDSFile.Enabled = true;
            nudMasterNodeID.Enabled = true;
            nudSlaveNodeID.Enabled = true;
            this.flowPanelRX.Controls.Clear();
            this.flowPanelTX.Controls.Clear();
        }

        void info_ValueChanged(object sender, ValueInfo.ValueChangedEventArgs e)
        {
            if (testMaster.ChangeParameter(e.Name, e.Value))
            {
                var info = sender as ValueInfo;
                if (info != null)
                {
                    String value = null;
                    if (testMaster.RXMappedObjects.FirstOrDefault(a => a.Name == e.Name) != null)
                        value = testMaster.RXMappedObjects.FirstOrDefault(a => a.Name == e.Name).StringValue;
                    else if (testMaster.TXMappedObjects.FirstOrDefault(a => a.Name == e.Name) != null)
                        value = testMaster.TXMappedObjects.FirstOrDefault(a => a.Name == e.Name).StringValue;
                    if (value != null)
                    {
                        foreach (var tmpinfo in flowPanelTX.Controls.OfType<ValueInfo>())
                        {
                            if (tmpinfo.VIName == info.VIName)
                                tmpinfo.RefreshValue(value);
                        }
                        foreach (var tmpinfo in flowPanelRX.Controls.OfType<ValueInfo>())
                        {
                            if (tmpinfo.VIName == info.VIName)
                                tmpinfo.RefreshValue(value);
                        }
                    }
                }
            }
        }

        private void btnLoadMasterEDSFile_Click(object sender, EventArgs e)
        {
            if (openEDSFileDialog.ShowDialog() == DialogResult.OK) tbMasterEDSFile.Text = openEDSFileDialog.FileName;
        }

        private void btnReadSDO_Click(object sender, EventArgs e)
        {
            byte dataType = 0;
            if (cbSDOReadDataType.SelectedItem != null)           
            {
                switch(cbSDOReadDataType.SelectedItem.ToString())
                {
                    case "Boolean":
                        dataType = 1;
                        break;
                    case "SByte":
                        dataType = 2;
                        break;
                    case "Int16":
                        dataType = 3;
                        break;
                    case "Int32":
                        dataType = 4;
                        break;
                    case "Byte":
                        dataType = 5;
                        break;
                    case "UInt16":
                        dataType = 6;
                        break;
                    case "UInt32":
                        dataType = 7;
                        break;
                    case "Real":
                        dataType = 8;
                        break;
                    case "String":
                        dataType = 9;
                        break;
                    case "Double":
                        dataType = 17;
                        break;
                    case "Int64":
                        dataType = 21;
                        break;
                    case "UInt64":
                        dataType = 27;
                        break;
                    case "HexArray":
                        dataType = 0;
                        break;
                    default:
                        dataType = 0;
                        break;
                }
            }
            testMaster.readNetworkDictWithValueCallback(testMaster, Convert.ToByte(nudSDOReadSlaveID.Value), Convert.ToUInt16(nudSDOReadIndex.Value), Convert.ToByte(nudSDOReadSubindex.Value), dataType,
                                                        (a) =>
                                                        {
                                                            tbResultsSDORead.Invoke(new MethodInvoker(() =>
                                                                {
                                                                    tbResultsSDORead.AppendText("SDO Read:" + a.ToString() +"\r\n");
                                                                }));                                                        
                                                        },
                                                        false);
        }

        private void btnWriteSDO_Click(object sender, EventArgs e)
        {
            Byte[] data = null; // Byte[] to be filled with the appropriate data
            byte size = 0;
            byte dataType = 0;
            if (cbSDOWriteDataType.SelectedItem != null)
            {
                try
                {
                    switch (cbSDOWriteDataType.SelectedItem.ToString())
                    {                    
                        case "Boolean":
                            dataType = 1;
                            size = 1;
                            bool tmpBoolean = false;
                            byte TBDtmpBoolean = 0;
                            if (bool.TryParse(tbSDOWriteValue.Text, out tmpBoolean))
                                data = BitConverter.GetBytes(tmpBoolean);
                            else if(byte.TryParse(tbSDOWriteValue.Text, out TBDtmpBoolean))
                                data = (TBDtmpBoolean == 1) ? new Byte[] { 1 } : new Byte[] { 0 };   
                            else
                                return;
                            break;
                        case "SByte":
                            dataType = 2;
                            size = 1;
                            data = BitConverter.GetBytes((sbyte)sbyte.Parse(tbSDOWriteValue.Text));
                            break;
                        case "Int16":
                            dataType = 3;
                            size = 2;
                            data = BitConverter.GetBytes(Int16.Parse(tbSDOWriteValue.Text));
                            break;
                        case "Int32":
                            dataType = 4;
                            size = 4;
                            data = BitConverter.GetBytes(Int32.Parse(tbSDOWriteValue.Text));
                            break;
                        case "Byte":
                            dataType = 5;
                            size = 1;
                            data = BitConverter.GetBytes((byte)byte.Parse(tbSDOWriteValue.Text));
                            break;
                        case "UInt16":
                            dataType = 6;
                            size = 2;
                            data = BitConverter.GetBytes(UInt16.Parse(tbSDOWriteValue.Text));
                            break;
                        case "UInt32":
                            dataType = 7;
                            size = 4;
                            data = BitConverter.GetBytes(UInt32.Parse(tbSDOWriteValue.Text));
                            break;
                        case "Real":
                            dataType = 8;
                            size = 4;
                            data = BitConverter.GetBytes(float.Parse(tbSDOWriteValue.Text));
                            break;
                        case "String":
                            dataType = 9;
                            data = tbSDOWriteValue.Text.Select(a => (byte)a).ToArray();
                            size = (byte)data.Length;
                            break;
                        case "Double":
                            dataType = 0x11;
                            size = 8;
                            data = BitConverter.GetBytes((Double)double.Parse(tbSDOWriteValue.Text));
                            break;
                        case "Int64":
                            dataType = 0x15;
                            size = 8;
                            data = BitConverter.GetBytes((Int64)Int64.Parse(tbSDOWriteValue.Text));
                            break;
                        case "UInt64":
                            dataType = 0x1B;
                            size = 8;
                            data = BitConverter.GetBytes((UInt64)UInt64.Parse(tbSDOWriteValue.Text));
                            break;
                        case "HexArray":
                            dataType = 0;
                            string[] subStrings = tbSDOWriteValue.Text.Replace("0x","").Split(' ');
                            data = subStrings.Select(a => byte.Parse(a, NumberStyles.HexNumber)).ToArray();
                            size = (byte)data.Length;
                            break;
                        default:
                            dataType = 0;
                            
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Debug.WriteLine("Exception in bntWriteSDO_Click: " + ex.Message);
                    return;
                }
                testMaster.writeNetworkDictWithValueCallback(this.testMaster, Convert.ToByte(nudSDOWriteSlaveID.Value), Convert.ToUInt16(nudSDOWriteIndex.Value), Convert.ToByte(nudSDOWriteSubindex.Value), size, dataType, data,
                                                            (a) =>
                                                            {
                                                                tbResultsSDOWrite.Invoke(new MethodInvoker(() =>
                                                                    {
                                                                        tbResultsSDOWrite.AppendText("SDO Write:" + a.ToString() + "\r\n");
                                                                    }));
                                                            },
                                                            0,
                                                            false);
            }
        }
    }
}
