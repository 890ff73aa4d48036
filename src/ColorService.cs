/*
 * Watches for a companion desktop app and a USB HID color reader, and launches the app when the
 * reader reports a new non-black color. StartAppWatcher arms a one-shot process-scan timer. While
 * the app is not running, that scan lazily creates two more one-shot timers: one opens the reader
 * through ConnectColorPen and one polls it through readColor. Each callback runs its work on the
 * thread pool and then re-arms its own timer. hidDevice, coreBTStatus, currentColor, colorCounter
 * and bColorKingOpend are shared across these timer threads without locking.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Devices.HumanInterfaceDevice;
using Windows.Storage.Streams;
using Windows.UI;


namespace ColorWatcher
{
    internal class ColorService
    {        
        #region Private Member
        /// <summary>
        /// Root folder for the daily log files; WriteToFile creates it on first use and adds the
        /// file name.
        /// </summary>
        private string logPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Torvivan\Logs ";
        /// <summary>
        /// These values are delays before a one-shot timer fires again, not fixed periods: each
        /// callback re-arms its timer with Change only after its work method returns.
        /// </summary>
        private int appScanFeq = 1200; //ms
        private int readColorFeq = 800; //ms
        private int btScanFeq = 2000; //ms
        /// <summary>
        /// Counts distinct colors read. The first reading always differs from the default
        /// currentColor and only raises this to 1, so it can never launch the app.
        /// </summary>
        int colorCounter;
        /// <summary>
        /// Searching marks that a lost reader has already restarted the Bluetooth scan, so
        /// readColor's catch block does not restart it again.
        /// </summary>
        CoreBTStatus coreBTStatus;
        Color currentColor;
        HidDevice hidDevice = null;
        /// <summary>
        /// Overwritten on every process scan, and set by readColor when it launches the app; while
        /// true, no launch is attempted.
        /// </summary>
        bool bColorKingOpend;
        private string colorKingPath;
        private const string fullColorKingAppName = "ColorKingLV";

        /// <summary>
        /// Static, so they are shared by every ColorService instance; a null timer means "not
        /// created yet" to MonitorProcess.
        /// </summary>
        private static System.Threading.Timer scanAppTimer;
        private static System.Threading.Timer colorReadTimer;
        private static System.Threading.Timer scanBTTimer;
        
        private BluetoothLEDevice bluetoothGATTDevice;
        private GattCharacteristic notifyEventCharacteristic;
        #endregion Private Member
                
        #region Public init properties
        /// <summary>
        /// Pen identifiers; the four HID values below are passed together to the device selector in
        /// ConnectColorPen.
        /// </summary>
        public Guid COLOR_PEN_BLE_GUID = new Guid("00001f1f-0000-1000-8000-00805f9b34fb");
        /// <summary>
        /// The device selector built in ConnectColorPen matches only HID devices with this vendor,
        /// product, usage page and usage ID together.
        /// </summary>
        ushort vendorId = 0x17EF;
        ushort productId = 0x60F1;
        ushort usagePage = 0xFFA0;
        ushort usageId = 0x0001;
        #endregion Public init properties

        #region Constructor
        public ColorService()
        {
            // The current directory is logged before and after the change so the log shows how it
            // differs from the executable's folder.
            WriteToFile("Monitor Color Service is started at " + DateTime.Now);
            WriteToFile("\n CurrentDirectory (Environment.CurrentDirectory) 1: \n " + Environment.CurrentDirectory);
            // For service app need to be Set
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            WriteToFile("\n CurrentDirectory (AppDomain.CurrentDomain.BaseDirectory) 2  \n : " + Environment.CurrentDirectory);            
            WriteToFile("\n CurrentDirectory (System.Reflection.Assembly) 3  \n: " + Path.GetDirectoryName(Assembly.GetEntryAssembly().Location));
        }        
        #endregion Constructor

        #region Public interfaces
        /// <summary>
        /// Only the process-scan timer is created here. Timeout.Infinite as the period makes it
        /// fire once, and CheckProcessCallback re-arms it.
        /// </summary>
        public void StartAppWatcher()
        {
            scanAppTimer = new Timer(CheckProcessCallback, null, appScanFeq, Timeout.Infinite);            
        }
        #endregion Public interfaces

        #region Check Process timer
        /// <summary>
        /// Because the timer is re-armed only after MonitorProcess returns, two process scans never
        /// run at the same time.
        /// </summary>
        private async void CheckProcessCallback(object state)
        {
            await Task.Run(() =>
            {
                MonitorProcess();
                scanAppTimer.Change(appScanFeq, Timeout.Infinite);

            });
        }

        /// <summary>
        /// The app counts as open by process name alone. When it is closed, each watcher timer is
        /// created only if it is still null. An open app does not dispose the watchers here;
        /// readColor checks bColorKingOpend instead.
        /// </summary>
        private void MonitorProcess()
        {
            if (IsProcessOpen(fullColorKingAppName))
            {
                bColorKingOpend = true;                
                return;
            }
            bColorKingOpend = false;

            if (scanBTTimer == null)
            {
                CreateBTScanWatcher();
                WriteToFile("CreateBTScanWatcher at " + DateTime.Now);
            }

            if (colorReadTimer == null)
            {
                CreateColorWatcher();
                WriteToFile("CreateColorWatcher at " + DateTime.Now);
            }
        }
        #endregion Check Process timer

        #region Open Color King
        public void OpenColorKing()
        {
            // For service app need to be Set
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);

            // This local shadows the colorKingPath field. The executable is looked up next to the
            // entry assembly, not in the current directory.
            var colorKingPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + @"\ColorKingLV.exe";            
            if (File.Exists(colorKingPath))
            {
                try
                {
                    WriteToFile("ColorKingLV Found " + colorKingPath);
                    
                    // Disposing the Process object only releases its handle; the started app keeps
                    // running.
                    using (var proc = new Process()
                    {
                        StartInfo = new ProcessStartInfo
                        {
                            UseShellExecute = false,
                            FileName = colorKingPath,
                            CreateNoWindow = true,
                        }
                    })
                        proc.Start();
                }
                catch (Exception e)
                {
                    WriteToFile("Exception in calling process :" + e.Message);
                }
            }
            else
            {
                WriteToFile("Warnning ! ColorKingLV Not Installed in " + colorKingPath);
            }            

        }
        #endregion Open Color King

        #region Check Process
        /// <summary>
        /// Process.ProcessName has no ".exe" extension, so name must be given without it. Equals is
        /// case-sensitive. Any exception while listing processes returns false, so the caller
        /// treats the app as closed.
        /// </summary>
        public bool IsProcessOpen(string name)
        {
            try
            {
                //here we're going to get a list of all running processes on the computer
                foreach (Process clsProcess in Process.GetProcesses())
                {
                    //now check to see if the process we're looking for is running
                    if (clsProcess.ProcessName.Equals(name))
                    {                        
                        return true;
                    }
                }

                return false;
            }
            catch (Exception e)
            {
                WriteToFile("Exception in checking process : " + e.Message + " " + DateTime.Now);
                return false;
            }
        }
        #endregion Check Process

        #region Stop BT Search on App start
        /// <summary>
        /// Nulling the field lets MonitorProcess create the scan timer again later if the app is
        /// found closed.
        /// </summary>
        private void StopBluetoothScan()
        {
            scanBTTimer.Dispose(); //Stops the Timer
            scanBTTimer =  null;
            WriteToFile("StopBluetoothScan : " + DateTime.Now);
        }
        #endregion Stop BT Search on App start

        #region LogToFile
        /// <summary>
        /// Logging never throws: failures go to standard error.
        /// </summary>
        public void WriteToFile(string Message)
        {
            try
            {
                if (!Directory.Exists(logPath))
                {
                    Directory.CreateDirectory(logPath);
                    // This recursive call returns after one level because the directory now
                    // exists.
                    WriteToFile(" WriteToFile CreateDirectory Done ");
                }
                // One file per day. Slashes in the short date are replaced with underscores so the
                // date can be part of a file name.
                string filepath = logPath + "\\ServiceLog_" + DateTime.Now.Date.ToShortDateString().Replace('/', '_') + ".txt";
                if (!File.Exists(filepath))
                {
                    using (StreamWriter sw = File.CreateText(filepath))
                    {
                        sw.WriteLine(Message);
                    }
                }
                else
                {
                    using (StreamWriter sw = File.AppendText(filepath))
                    {
                        sw.WriteLine(Message);
                    }
                }
            }
            catch (Exception e)
            {

                Console.Error.WriteLine(" WriteToFile Error " + e.Message);
            }
        }
        #endregion LogToFile

        #region Create HID Color Reader Timer
        private void CreateColorWatcher()
        {            
            // One-shot; ReadColorCallback re-arms it after each read.
            colorReadTimer = new Timer(ReadColorCallback, null, readColorFeq, Timeout.Infinite);            
        }

        private async void ReadColorCallback(object state)
        {
            await Task.Run(() =>
            {
                readColor();
                colorReadTimer.Change(readColorFeq, Timeout.Infinite);
            });
        }
        #endregion Create HID Color Reader Timer

        #region Create BT looking Timer
        private void CreateBTScanWatcher()
        {
            // The old timer is disposed before it is replaced, so only one scan timer stays live.
            // This method is called both from MonitorProcess and from readColor's failure path.
            if (scanBTTimer != null)
                scanBTTimer.Dispose();
            scanBTTimer = new Timer(btScannerCallback, null, btScanFeq, Timeout.Infinite);
        }

        private async void btScannerCallback(object state)
        {
            await Task.Run(() =>
            {                
                ConnectColorPen();
                // Scanning continues every 2000 ms after a connection as well, until the app is launched.
                scanBTTimer.Change(btScanFeq, Timeout.Infinite);
            });
        }
        #endregion Create BT looking Timer

        #region Connect to ColorPen
        /// <summary>
        /// Opens the first matching HID device read-only. An already-open hidDevice is kept through
        /// ??, so a new device is opened only after readColor has cleared it. If opening yields
        /// null, coreBTStatus is left unchanged. If no device matches, the status becomes
        /// Disconnected.
        /// </summary>
        public async void ConnectColorPen()
        {
            var devices = await DeviceInformation.FindAllAsync(HidDevice.GetDeviceSelector(usagePage, usageId, vendorId, productId));
            if (devices.Count > 0)
            {
                hidDevice = hidDevice ?? await HidDevice.FromIdAsync(devices.ElementAt(0).Id, Windows.Storage.FileAccessMode.Read);
                if (hidDevice != null)
                    coreBTStatus = CoreBTStatus.Connected;
            }
            else
            {
                coreBTStatus = CoreBTStatus.Disconnected;
            }
        }
        #endregion Connect to ColorPen

        #region GetColor
        /// <summary>
        /// Copies the notified characteristic value into a byte array, logs it as hyphenated hex,
        /// then launches the app.
        /// </summary>
        private void ColorNotifyChanged(GattCharacteristic sender, GattValueChangedEventArgs eventArgs)
        {
            byte[] data = new byte[eventArgs.CharacteristicValue.Length];
            DataReader.FromBuffer(eventArgs.CharacteristicValue).ReadBytes(data);
            WriteToFile("Read Color From GATT " + BitConverter.ToString(data));
            OpenColorKing();
        }

        /// <summary>
        /// Polls input report 12 and acts only when the color changes. Any exception, such as the
        /// device being removed, drops the device and restarts the scan.
        /// </summary>
        private async void readColor()
        {
            await Task.Run(async () =>
            {
                try
                {
                    if (hidDevice == null)
                    {
                        await Task.Run(() =>
                        {
                            //Do nothing
                            return;
                        });
                    }
                    else
                    {
                        //Read HID input report
                        HidInputReport report = await hidDevice.GetInputReportAsync(12);
                        byte[] arrReport = new byte[report.Data.Length];
                        DataReader.FromBuffer(report.Data).ReadBytes(arrReport); 
                        // Bytes 2, 4 and 6 give red, green and blue with full alpha. For example,
                        // 0x10, 0x20 and 0x30 give the color FF102030.
                        Color readColor = Color.FromArgb(255, arrReport[2], arrReport[4], arrReport[6]); //ARGB
                        if (currentColor != readColor)
                        {
                            coreBTStatus = CoreBTStatus.Connected;
                            // A launch needs three things: the app not open, at least one earlier
                            // color change, and a color other than opaque black. For example, with
                            // colorCounter at 0 the first reading never launches.
                            if(!bColorKingOpend && colorCounter>=1 && readColor != Color.FromArgb(255, 0, 0, 0)) //(FF000000) .. do not disturb
                            {
                                bColorKingOpend = true;
                                OpenColorKing();
                                // Once the app is launched, reconnect scanning stops; the color
                                // poll keeps running on the device that is already open.
                                StopBluetoothScan();

                            }
                            currentColor = readColor;
                            colorCounter++;                            
                            WriteToFile("Coloring Counter  = " + colorCounter);
                        }
                    }                    
                }
                catch(Exception)
                {
                    // The Searching guard restarts the scan only once per loss. ConnectColorPen
                    // sets Connected again, which re-enables this path.
                    if (coreBTStatus != CoreBTStatus.Searching)
                    {
                        // Clearing the device lets ConnectColorPen open it again, because its ??
                        // keeps only a non-null device.
                        hidDevice = null;
                        coreBTStatus = CoreBTStatus.Searching;
                        CreateBTScanWatcher();
                        WriteToFile("Status  =  CoreBTStatus.Searching \n");
                    }
                }

            });
        }
        #endregion GetColor
    }
}
