using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Reflection;
using System.Configuration;
using System.Threading;
using System.Timers;



using Microsoft.Win32;  //RegistyKey

using System.ServiceProcess;
using System.Diagnostics;


using WinExt.Pipe;



namespace AppService
{
    public class AppService : ServiceBase
    {
        bool _isDebug = false;

        String _currentPath;
        PipeServer[] _pipeServers;


        Boolean check_status_Fkey = false;
        Boolean torch_status_Fkey = false;
        Boolean check_status_Pkey = false;
        Boolean torch_status_Pkey = false;
        Boolean check_status_Mkey = false;
        Boolean torch_status_Mkey = false;
        Boolean check_status_Nkey = false;
        Boolean torch_status_Nkey = false;


        uint _timerInterval1 = 5000;

        uint Torch_GPIO_ON = 0;
        uint Torch_GPIO_OFF = 0;
        String Torch_GPIO_PhysAddr = null;

        uint Scan_GPIO_ON = 0;
        uint Scan_GPIO_OFF = 0;
        String Scan_GPIO_PhysAddr =null;

        uint Fkey_GPIO_UP = 0;
        uint Fkey_GPIO_DOWN = 0;
        String Fkey_GPIO_PhysAddr = null;

        uint Pkey_GPIO_UP = 0;
        uint Pkey_GPIO_DOWN = 0;
        String Pkey_GPIO_PhysAddr = null;

        uint Mkey_GPIO_UP = 0;
        uint Mkey_GPIO_DOWN = 0;
        String Mkey_GPIO_PhysAddr = null;

        uint Nkey_GPIO_UP = 0;
        uint Nkey_GPIO_DOWN = 0;
        String Nkey_GPIO_PhysAddr = null;

        string _ProcessName_Fkey = null;
        string _ProcessName_Pkey = null;
        string _ProcessName_Mkey = null;
        string _ProcessName_Nkey = null;




        bool IO_Enable = false;
        uint Torch_IO_ON = 0;
        uint Torch_IO_OFF = 0;
        uint Torch_IO_PhysAddr = 0;

        uint Scan_IO_ON = 0;
        uint Scan_IO_OFF = 0;
        uint Scan_IO_PhysAddr = 0;

        System.Timers.Timer _timer = new System.Timers.Timer();
        readonly object _logLock = new object();

        private System.ComponentModel.IContainer components = null;



        public AppService()
        {
            InitializeComponent();
            _currentPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
            _currentPath = _currentPath.Substring(0, _currentPath.LastIndexOf(Path.DirectorySeparatorChar));
        }

        protected override void OnStart(string[] args)
        {

            bool status = false;
            int ret_count = 0;

            _isDebug = bool.Parse(System.Configuration.ConfigurationManager.AppSettings["debug"]);
            IO_Enable = bool.Parse(System.Configuration.ConfigurationManager.AppSettings["IO_Enable"]);



            _timerInterval1 = uint.Parse(System.Configuration.ConfigurationManager.AppSettings["GPIO_Timer"]);

            Torch_GPIO_ON = uint.Parse(System.Configuration.ConfigurationManager.AppSettings["Torch_GPIO_ON"].ToString(), System.Globalization.NumberStyles.HexNumber);
            Torch_GPIO_OFF = uint.Parse(System.Configuration.ConfigurationManager.AppSettings["Torch_GPIO_OFF"].ToString(), System.Globalization.NumberStyles.HexNumber);
            Torch_GPIO_PhysAddr = System.Configuration.ConfigurationManager.AppSettings["Torch_GPIO_PhysAddr"].ToString();

            Scan_GPIO_ON = uint.Parse(System.Configuration.ConfigurationManager.AppSettings["Scan_GPIO_ON"].ToString(), System.Globalization.NumberStyles.HexNumber);
            Scan_GPIO_OFF = uint.Parse(System.Configuration.ConfigurationManager.AppSettings["Scan_GPIO_OFF"].ToString(), System.Globalization.NumberStyles.HexNumber);
            Scan_GPIO_PhysAddr = System.Configuration.ConfigurationManager.AppSettings["Scan_GPIO_PhysAddr"].ToString();

            Fkey_GPIO_UP = uint.Parse(System.Configuration.ConfigurationManager.AppSettings["Fkey_GPIO_UP"].ToString(), System.Globalization.NumberStyles.HexNumber);
            Fkey_GPIO_DOWN = uint.Parse(System.Configuration.ConfigurationManager.AppSettings["Fkey_GPIO_DOWN"].ToString(), System.Globalization.NumberStyles.HexNumber);
            Fkey_GPIO_PhysAddr = System.Configuration.ConfigurationManager.AppSettings["Fkey_GPIO_PhysAddr"].ToString();

            Pkey_GPIO_UP = uint.Parse(System.Configuration.ConfigurationManager.AppSettings["Pkey_GPIO_UP"].ToString(), System.Globalization.NumberStyles.HexNumber);
            Pkey_GPIO_DOWN = uint.Parse(System.Configuration.ConfigurationManager.AppSettings["Pkey_GPIO_DOWN"].ToString(), System.Globalization.NumberStyles.HexNumber);
            Pkey_GPIO_PhysAddr = System.Configuration.ConfigurationManager.AppSettings["Pkey_GPIO_PhysAddr"].ToString();

            Mkey_GPIO_UP = uint.Parse(System.Configuration.ConfigurationManager.AppSettings["Mkey_GPIO_UP"].ToString(), System.Globalization.NumberStyles.HexNumber);
            Mkey_GPIO_DOWN = uint.Parse(System.Configuration.ConfigurationManager.AppSettings["Mkey_GPIO_DOWN"].ToString(), System.Globalization.NumberStyles.HexNumber);
            Mkey_GPIO_PhysAddr = System.Configuration.ConfigurationManager.AppSettings["Mkey_GPIO_PhysAddr"].ToString();

            Nkey_GPIO_UP = uint.Parse(System.Configuration.ConfigurationManager.AppSettings["Nkey_GPIO_UP"].ToString(), System.Globalization.NumberStyles.HexNumber);
            Nkey_GPIO_DOWN = uint.Parse(System.Configuration.ConfigurationManager.AppSettings["Nkey_GPIO_DOWN"].ToString(), System.Globalization.NumberStyles.HexNumber);
            Nkey_GPIO_PhysAddr = System.Configuration.ConfigurationManager.AppSettings["Nkey_GPIO_PhysAddr"].ToString();


            Torch_IO_ON = uint.Parse(System.Configuration.ConfigurationManager.AppSettings["Torch_IO_ON"].ToString(), System.Globalization.NumberStyles.HexNumber);
            Torch_IO_OFF = uint.Parse(System.Configuration.ConfigurationManager.AppSettings["Torch_IO_OFF"].ToString(), System.Globalization.NumberStyles.HexNumber);
            Torch_IO_PhysAddr = uint.Parse(System.Configuration.ConfigurationManager.AppSettings["Torch_IO_PhysAddr"].ToString(), System.Globalization.NumberStyles.HexNumber);

            Scan_IO_ON = uint.Parse(System.Configuration.ConfigurationManager.AppSettings["Scan_IO_ON"].ToString(), System.Globalization.NumberStyles.HexNumber);
            Scan_IO_OFF = uint.Parse(System.Configuration.ConfigurationManager.AppSettings["Scan_IO_OFF"].ToString(), System.Globalization.NumberStyles.HexNumber);
            Scan_IO_PhysAddr = uint.Parse(System.Configuration.ConfigurationManager.AppSettings["Scan_IO_PhysAddr"].ToString(), System.Globalization.NumberStyles.HexNumber);





            if (_timerInterval1 > 15000)
                _timerInterval1 = 15000;
            if (_timerInterval1 < 3000)
                _timerInterval1 = 3000;

            if (Torch_GPIO_ON > uint.MaxValue)
                Torch_GPIO_ON = uint.MaxValue;
            if (Torch_GPIO_OFF > uint.MaxValue)
                Torch_GPIO_OFF = uint.MaxValue;

            if (Scan_GPIO_ON > uint.MaxValue)
                Scan_GPIO_ON = uint.MaxValue;
            if (Scan_GPIO_OFF > uint.MaxValue)
                Scan_GPIO_OFF = uint.MaxValue;


            // Create Pipe Server
            _pipeServers = new PipeServer[int.Parse(System.Configuration.ConfigurationManager.AppSettings["PipeMaxInstance"])];
            for (int i = 0; i < _pipeServers.Length; i++)
            {
                _pipeServers[i] = new PipeServer(System.Configuration.ConfigurationManager.AppSettings["PipeName"]);
                _pipeServers[i].OnReceived += new EventHandler<byte[]>(_pipeServer_OnReceived);
                _pipeServers[i].OnConnected += new EventHandler<string>(PipeService_OnConnected);
                _pipeServers[i].Start();
            }


                   //WinIo_Initial
                   //LOOP
                   do
                    {
                        Thread.Sleep(200);
                        writeLog("WinIo.Initial:" + ret_count.ToString());
                        status = WinIo.Initial();
                        ret_count = ret_count + 1;
                        
                    } 
                    while ((status == false) && (ret_count < 10));
                

	
                    Thread.Sleep(100);
                    Thread.Sleep(100);
               
       
            //Fkey
         
                try
                {

                    RegistryKey rh = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, System.Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
	
                    RegistryKey Fkey_r = rh.OpenSubKey(@"SOFTWARE\OEM\FkeyConfig", true);

                    if (Fkey_r == null)
                    {
                        Fkey_r = rh.CreateSubKey(@"SOFTWARE\OEM\FkeyConfig");
                        Fkey_r.SetValue("Path", null, RegistryValueKind.String);
                    }
                    else
                    {
                        Object fvalue = Fkey_r.GetValue("Path");
                        if (fvalue != null)
                        {
                            _ProcessName_Fkey = fvalue.ToString();
                            if (string.Compare(_ProcessName_Fkey, "Disenable") == 0)
                            {
                                _ProcessName_Fkey = null;
                            }
                        }
                    }
                    Fkey_r.Close();
                    rh.Close();
                }
                catch (Exception)
                {
                }
       


                //Pkey
       
                try
                {

                    RegistryKey rh = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, System.Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);

                    RegistryKey Pkey_r = rh.OpenSubKey(@"SOFTWARE\OEM\PkeyConfig", true);

                    if (Pkey_r == null)
                    {
                        Pkey_r = rh.CreateSubKey(@"SOFTWARE\OEM\PkeyConfig");
                        Pkey_r.SetValue("Path", null, RegistryValueKind.String);
                    }
                    else
                    {
                        Object pvalue = Pkey_r.GetValue("Path");
                        if (pvalue != null)
                        {
                            _ProcessName_Pkey = pvalue.ToString();
                            if (string.Compare(_ProcessName_Pkey, "Disenable") == 0)
                            {
                                _ProcessName_Pkey = null;
                            }
                        }
                    }
                    Pkey_r.Close();
                    rh.Close();
                }
                catch (Exception)
                {
                }
            

            //Mkey
          
                try
                {
                  RegistryKey rh = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, System.Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);

                RegistryKey Mkey_r = rh.OpenSubKey(@"SOFTWARE\OEM\MkeyConfig", true);

                    if (Mkey_r == null)
                    {
                        Mkey_r = rh.CreateSubKey(@"SOFTWARE\OEM\MkeyConfig");
                        Mkey_r.SetValue("Path", null, RegistryValueKind.String);
                    }
                    else
                    {
                        Object mvalue = Mkey_r.GetValue("Path");
                        if (mvalue != null)
                        {
                            _ProcessName_Mkey = mvalue.ToString();
                            if (string.Compare(_ProcessName_Mkey, "Disenable") == 0)
                            {
                                _ProcessName_Mkey = null;
                            }
                        }
                    }
                    Mkey_r.Close();
                    rh.Close();
                    
                }
                catch (Exception)
                {
                }
            

            //Nkey
            
                try
                {

                    RegistryKey rh = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, System.Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);

                    RegistryKey Nkey_r = rh.OpenSubKey(@"SOFTWARE\OEM\NkeyConfig", true);

                    if (Nkey_r == null)
                    {
                        Nkey_r = rh.CreateSubKey(@"SOFTWARE\OEM\NkeyConfig");
                        Nkey_r.SetValue("Path", null, RegistryValueKind.String);
                    }
                    else
                    {
                        Object nvalue = Nkey_r.GetValue("Path");
                        if (nvalue != null)
                        {
                            _ProcessName_Nkey = nvalue.ToString();
                            if (string.Compare(_ProcessName_Nkey, "Disenable") == 0)
                            {
                                _ProcessName_Nkey = null;
                            }
                        }
                    }
                    Nkey_r.Close();
                    rh.Close();          
                }
            
                catch (Exception)
                {
                }
            

            Init_Keys();
            Thread.Sleep(1000);

            Init_Keys();
         
            _timer.Interval = 200;
            _timer.Enabled = true;
            _timer.Elapsed += new ElapsedEventHandler(timer_elapsed);
            _timer.Start();
           
            Thread.Sleep(100);
            Init_Keys();
        }
        protected override void OnStop()
        {
            _timer.Stop();
            for (int i = 0; i < _pipeServers.Length; i++)
            {
                _pipeServers[i].Stop();
            }

            close_led();

               if (IO_Enable)
                    {
                        IO_Scan_stop();
                    }
                    else
                    {
                        Scan_stop();
                    }
        
                    Init_Keys();
                    Thread.Sleep(100);
        
            WinIo.Dispose();
        }
        private unsafe void timer_elapsed(object sender, ElapsedEventArgs e)
        {
			 // check Fkey
            if (_ProcessName_Fkey != null)
            {
                try
                {
                    string value = "";
                    uint Fkey_ValueL;
                    value = this.Fkey_GPIO_PhysAddr;
                    Fkey_ValueL = 0;
                    ulong Fkey_stratadd = ulong.Parse(value, System.Globalization.NumberStyles.HexNumber);
                    if (WinIo.GetPhysLongDelegate != null)
                    {
                        WinIo.GetPhysLongDelegate((UIntPtr)Fkey_stratadd, &Fkey_ValueL);
                    }

                    uint Fkey_stratdow = Fkey_GPIO_DOWN ^ Fkey_GPIO_UP;

                    if ((Fkey_ValueL & Fkey_stratdow) == (Fkey_stratdow & Fkey_GPIO_DOWN))
                    {
                        if (check_status_Fkey == false)
                        {
                            check_status_Fkey = true;

                            _pipeServer_broadcast("#FKEY_DOWN$");
                            if (string.Compare(_ProcessName_Fkey, "Barcode") == 0)
                            {

                                if (IO_Enable)
                                {
                                    IO_Scan_start();
                                }
                                else
                                {
                                    Scan_start();

                                }

                                writeLog("Scan_start");
                            }
                            else if (string.Compare(_ProcessName_Fkey, "Torch") == 0)
                            {
                                if (torch_status_Fkey == false)
                                {
                                    if (IO_Enable)
                                    {
                                        IO_open_led();
                                     }
                                    else
                                     {
                                         open_led();
                                     }
                                    writeLog("open_led.");
                                }
                                else
                                {
                                    if (IO_Enable)
                                    {
                                        IO_close_led();
                                    }
                                    else
                                    {
                                        close_led();
                                    }                                    
                                    writeLog("close_led.");
                                }
                                torch_status_Fkey = !torch_status_Fkey;

                            }
                            else if (string.Compare(_ProcessName_Fkey, "Customer") == 0)
                            {
                                writeLog("Customer");
                            }
                            else
                            {
                                CreateProcess(_ProcessName_Fkey);
                                writeLog("CreateProcess");
                            }
                        }
                     }
                    else
                    {
                        if (check_status_Fkey == true)
                        {
                            check_status_Fkey = false;

                            _pipeServer_broadcast("#FKEY_UP$");
                            if (string.Compare(_ProcessName_Fkey, "Barcode") == 0)
                            {
                                if (IO_Enable)
                                {
                                    IO_Scan_stop();
                                }
                                else
                                {
                                    Scan_stop();
                                }

                                writeLog("Scan_stop");
                            }
                        }
                    }
 

                }
                catch (Exception)
                {
                }
            }

            // check Pkey
            if (_ProcessName_Pkey != null)
            {
                try
                {
                    string value = "";
                    uint Pkey_ValueL;
                    value = Pkey_GPIO_PhysAddr;
                    Pkey_ValueL = 0;
                    ulong Pkey_stratadd = ulong.Parse(value, System.Globalization.NumberStyles.HexNumber);
                    if (WinIo.GetPhysLongDelegate != null)
                    {
                        WinIo.GetPhysLongDelegate((UIntPtr)Pkey_stratadd, &Pkey_ValueL);
                    }

                    uint Pkey_stratdow = Pkey_GPIO_DOWN ^ Pkey_GPIO_UP;

                    if ((Pkey_ValueL & Pkey_stratdow) == (Pkey_stratdow & Pkey_GPIO_DOWN))
                    {
                        if (check_status_Pkey == false)
                        {
                            check_status_Pkey = true;
                            _pipeServer_broadcast("#PKEY_DOWN$");
                            if (string.Compare(_ProcessName_Pkey, "Barcode") == 0)
                            {

                                if (IO_Enable)
                                {
                                    IO_Scan_start();
                                }
                                else
                                {
                                    Scan_start();

                                }

                                writeLog("Scan_start");
                            }
                            else if (string.Compare(_ProcessName_Pkey, "Torch") == 0)
                            {
                                if (torch_status_Pkey == false)
                                {

                                    if (IO_Enable)
                                    {
                                        IO_open_led();
                                    }
                                    else
                                    {
                                        open_led();
                                    }
                                    writeLog("open_led.");

                                }
                                else
                                {

                                    if (IO_Enable)
                                    {
                                        IO_close_led();
                                    }
                                    else
                                    {
                                        close_led();
                                    }  

                                    writeLog("close_led.");
                                }
                                torch_status_Pkey = !torch_status_Pkey;
                            }

                            else if (string.Compare(_ProcessName_Pkey, "Customer") == 0)
                            {
                                writeLog("Customer");
                            }
                            else
                            {
                                CreateProcess(_ProcessName_Pkey);
                                writeLog("CreateProcess");
                            }
                        }
                     }
                    else
                    {
                        if (check_status_Pkey == true)
                        {
                            check_status_Pkey = false;
                            _pipeServer_broadcast("#PKEY_UP$");
                            if (string.Compare(_ProcessName_Pkey, "Barcode") == 0)
                            {
                                if (IO_Enable)
                                {
                                    IO_Scan_stop();
                                }
                                else
                                {
                                    Scan_stop();
                                }

                                writeLog("Scan_stop");
                            }
                        }

                    }
 
 
                }
                catch (Exception)
                {
                }
            }

            // check Mkey
            if (_ProcessName_Mkey != null)
            {
                try
                {
                    string value = "";
                    uint Mkey_Value;
                    value = Mkey_GPIO_PhysAddr;
                    Mkey_Value = 0;
                    ulong Mkey_stratadd = ulong.Parse(value, System.Globalization.NumberStyles.HexNumber);
                    if (WinIo.GetPhysLongDelegate != null)
                    {
                        WinIo.GetPhysLongDelegate((UIntPtr)Mkey_stratadd, &Mkey_Value);
                    }

                    uint Mkey_stratdow = Mkey_GPIO_DOWN ^ Mkey_GPIO_UP;

                    if ((Mkey_Value & Mkey_stratdow) == (Mkey_stratdow & Mkey_GPIO_DOWN))
                    {
                        if (check_status_Mkey == false)
                        {
                            check_status_Mkey = true;
                            _pipeServer_broadcast("#MKEY_DOWN$");
                            if (string.Compare(_ProcessName_Mkey, "Barcode") == 0)
                            {

                                if (IO_Enable)
                                {
                                    IO_Scan_start();
                                }
                                else
                                {
                                    Scan_start();

                                }

                                writeLog("Scan_start");
                            }
                            else if (string.Compare(_ProcessName_Mkey, "Torch") == 0)
                            {
                                if (torch_status_Mkey == false)
                                {

                                    if (IO_Enable)
                                    {
                                        IO_open_led();
                                    }
                                    else
                                    {
                                        open_led();
                                    }
                                    writeLog("open_led.");

                                }
                                else
                                {

                                    if (IO_Enable)
                                    {
                                        IO_close_led();
                                    }
                                    else
                                    {
                                        close_led();
                                    }  

                                    writeLog("close_led.");
                                }
                                torch_status_Mkey = !torch_status_Mkey;
                            }

                            else if (string.Compare(_ProcessName_Mkey, "Customer") == 0)
                            {
                                writeLog("Customer");
                            }
                            else
                            {
                                CreateProcess(_ProcessName_Mkey);
                                writeLog("CreateProcess");
                            }
                        }
                     }
                    else
                    {
                        if (check_status_Mkey == true)
                        {
                            check_status_Mkey = false;
                            _pipeServer_broadcast("#MKEY_UP$");
                            if (string.Compare(_ProcessName_Mkey, "Barcode") == 0)
                            {
                                if (IO_Enable)
                                {
                                    IO_Scan_stop();
                                }
                                else
                                {
                                    Scan_stop();
                                }

                                writeLog("Scan_stop");
                            }
                        }

                    }
                }
                catch (Exception)
                {
                }

            }

            // check Nkey
            if (_ProcessName_Nkey != null)
            {
                try
                {
                    string value = "";
                    uint Nkey_ValueL;
                    value = Nkey_GPIO_PhysAddr;
                    Nkey_ValueL = 0;
                    ulong Nkey_stratadd = ulong.Parse(value, System.Globalization.NumberStyles.HexNumber);
                    if (WinIo.GetPhysLongDelegate != null)
                    {
                        WinIo.GetPhysLongDelegate((UIntPtr)Nkey_stratadd, &Nkey_ValueL);
                    }

                    uint Nkey_stratdow = Nkey_GPIO_DOWN ^ Nkey_GPIO_UP;

                    if ((Nkey_ValueL & Nkey_stratdow) == (Nkey_stratdow & Nkey_GPIO_DOWN))
                    {
                        if (check_status_Nkey == false)
                        {
                            check_status_Nkey = true;
                            _pipeServer_broadcast("#NKEY_DOWN$");
                            if (string.Compare(_ProcessName_Nkey, "Barcode") == 0)
                            {

                                if (IO_Enable)
                                {
                                    IO_Scan_start();
                                }
                                else
                                {
                                    Scan_start();

                                }

                                writeLog("Scan_start");
                            }
                            else if (string.Compare(_ProcessName_Nkey, "Torch") == 0)
                            {
                                if (torch_status_Nkey == false)
                                {

                                    if (IO_Enable)
                                    {
                                        IO_open_led();
                                    }
                                    else
                                    {
                                        open_led();
                                    }
                                    writeLog("open_led.");
                                }
                                else
                                {
                                    if (IO_Enable)
                                    {
                                        IO_close_led();
                                    }
                                    else
                                    {
                                        close_led();
                                    }  
                                    writeLog("close_led.");
                                }
                                torch_status_Nkey = !torch_status_Nkey;
                            }
                            else if (string.Compare(_ProcessName_Nkey, "Customer") == 0)
                            {
                                writeLog("Customer");
                            }

                            else
                            {
                                CreateProcess(_ProcessName_Nkey);
                                writeLog("CreateProcess");
                            }
                        }
                     }
                    else
                    {
                        if (check_status_Nkey == true)
                        {
                            check_status_Nkey = false;
                            _pipeServer_broadcast("#NKEY_UP$");
                            if (string.Compare(_ProcessName_Nkey, "Barcode") == 0)
                            {
                                if (IO_Enable)
                                {
                                    IO_Scan_stop();
                                }
                                else
                                {
                                    Scan_stop();
                                }

                                writeLog("Scan_stop");
                            }
                        }

                    }
                }
                catch (Exception)
                {
                }

            }
        }

        // Create Process
        private void CreateProcess(string Proc)
        {
            try
            {
                if (Proc != null)
                {
                    WinAPI_Interop.CreateProcess(Proc);                                        
                }
            }
            catch (Exception e)
            {
                writeLog(e.ToString());
            }

        }

        // Join byte[]s
        private byte[] joinByteArray(byte[] abyte1, byte[] abyte2)
        {
            if (abyte1 == null || abyte1.Length == 0)
            {
                return abyte2;
            }

            if (abyte2 == null || abyte2.Length == 0)
            {
                return abyte1;
            }

            byte[] abyte3 = new byte[abyte1.Length + abyte2.Length];
            Array.Copy(abyte1, 0, abyte3, 0, abyte1.Length);
            Array.Copy(abyte2, 0, abyte3, abyte1.Length, abyte2.Length);
            return abyte3;
        }

        // Apply service pipe broadcast
        private void _pipeServer_broadcast(string dat)
        {
            writeLog("PipeServer_broadcast:" + dat);
            for (int i = 0; i < _pipeServers.Length; i++)
            {
                _pipeServers[i].WriteAsync(StringToBytes(dat));
            }
        }

        //Apply Service event of receiving pipe data
        void _pipeServer_OnReceived(object sender, byte[] e)
        {
            writeLog("PipeServer_OnReceived");

            for (int i = 0; i < _pipeServers.Length; i++)
            {
                writeLog("_pipeServers" + i + "_Received:" + BytesToString(e));

                // Return Control. Back to App.
                string data = "ACK:" + BytesToString(e);
                _pipeServers[i].WriteAsync(StringToBytes(data));

            }
            // judge cmds. Check Button

            if (string.Compare(BytesToString(e), "#ON$") == 0)
            {
                if (IO_Enable)
                {
                    IO_open_led();
                }
                else
                {
                    open_led();
                }
                writeLog("open_led.");

            }
            else if (string.Compare(BytesToString(e), "#OFF$") == 0)
            {
                if (IO_Enable)
                {
                    IO_close_led();
                }
                else
                {
                    close_led();
                }
                writeLog("close_led.");

            }
            else if (string.Compare(BytesToString(e), "#START$") == 0)
            {
                if (IO_Enable)
                {
                    IO_Scan_start();
                }
                else
                {
                    Scan_start();
                }
                writeLog("Scan_start.");

            }
            else if (string.Compare(BytesToString(e), "#STOP$") == 0)
            {
                if (IO_Enable)
                {
                    IO_Scan_stop();
                }
                else
                {
                    Scan_stop();
                }
                writeLog("Scan_stop.");

            }

            else if (string.Compare(BytesToString(e), "#FPROC$") == 0)
            {
                CreateProcess(_ProcessName_Fkey);
                writeLog("CreateProcess_Fkey.");
            }
            else if (string.Compare(BytesToString(e), "#PPROC$") == 0)
            {
                CreateProcess(_ProcessName_Pkey);
                writeLog("CreateProcess_Pkey.");
            }
            else if (string.Compare(BytesToString(e), "#MPROC$") == 0)
            {
                CreateProcess(_ProcessName_Mkey);
                writeLog("CreateProcess_Mkey.");
            }
            else if (string.Compare(BytesToString(e), "#NPROC$") == 0)
            {
                CreateProcess(_ProcessName_Nkey);
                writeLog("CreateProcess_Nkey.");
            }
            else
            {
                
                    byte[] data = e;
                    if (data != null)
                    {

                        string phyADDR = BytesToString(data);
                        if (data.Length > 6 && data[0] == (byte)'#' && data[6] == (byte)'$')
                        {


                            string strhex = phyADDR.Substring(1, 2);
                            string strvalue = phyADDR.Substring(4, 2);
                            try
                            {
                                uint hexhh = uint.Parse(strhex, System.Globalization.NumberStyles.HexNumber);
                                uint hexvalue = uint.Parse(strvalue, System.Globalization.NumberStyles.HexNumber);
                                uint Funl1 = hexvalue;
                                ushort portVal = (ushort)hexhh;

                                if (WinIo.SetPortValDelegate != null)
                                {
                                    WinIo.SetPortValDelegate(portVal, Funl1, 1);
                                }
                            }
                            catch (Exception er)
                            {
                                writeLog("SetPortValDelegate.er:" + er);
                            }

                            writeLog("SetPortValDelegate:" + phyADDR);
                        }
                        else if (data.Length > 18 && data[0] == (byte)'#' && data[18] == (byte)'$')
                        {

                            string strgpio = phyADDR.Substring(1, 8);
                            string strvalue = phyADDR.Substring(10, 8);

                            try
                            {

                                uint setvalueh = uint.Parse(strvalue, System.Globalization.NumberStyles.HexNumber);
                                ulong start = ulong.Parse(strgpio, System.Globalization.NumberStyles.HexNumber);

                                //Write PHyAddr
                                if (WinIo.SetPhysLongDelegate != null)
                                {
                                    WinIo.SetPhysLongDelegate((UIntPtr)start, setvalueh);
                                }

                            }
                            catch (Exception er)
                            {
                                writeLog("SetPhysLongDelegate.er:" + er);
                            }
                            writeLog("SetPhysLongDelegate:" + phyADDR);
                        }
                    }
                

            }

            writeLog("PipeServer_OnReceived.");
        }

        void PipeService_OnConnected(object sender, string e)
        {
            writeLog("PipeService_OnConnected.");
        }

        // Write Torch LED ON State to HWIO Port
        private void open_led()
        {
            try
            {
                string value = Torch_GPIO_PhysAddr;
                uint set_valuel = Torch_GPIO_ON;
                ulong strt_addr = ulong.Parse(value, System.Globalization.NumberStyles.HexNumber);
                if (WinIo.SetPhysLongDelegate != null)
                {
                    WinIo.SetPhysLongDelegate((UIntPtr)strt_addr, set_valuel);
                }
            }
            catch (Exception e)
            {
                writeLog(e.ToString());
            }

        }

        // Write Torch LED OFF State to HWIO Port
        private void close_led()
        {
            try
            {
                string value = Torch_GPIO_PhysAddr;
                uint set_valuel = Torch_GPIO_OFF;
                ulong strt_addr = ulong.Parse(value, System.Globalization.NumberStyles.HexNumber);
                if (WinIo.SetPhysLongDelegate != null)
                {
                    WinIo.SetPhysLongDelegate((UIntPtr)strt_addr, set_valuel);
                }

            }
            catch (Exception e)
            {
                writeLog(e.ToString());
            }
        }

        // Write Scaner OFF -> ON State to HWIO Port
        private void Scan_start()
        {
            try
            {
                string value = Scan_GPIO_PhysAddr;
                uint set_valuel1 = Scan_GPIO_OFF;
                ulong str_add1 = ulong.Parse(value, System.Globalization.NumberStyles.HexNumber);
                if (WinIo.SetPhysLongDelegate != null)
                {
                    WinIo.SetPhysLongDelegate((UIntPtr)str_add1, set_valuel1);
                }
            }
            catch (Exception e)
            {
                writeLog(e.ToString());
            }
            try
            {
                Thread.Sleep(50);
                string value = Scan_GPIO_PhysAddr;
                uint set_valuel = Scan_GPIO_ON;
                ulong strt_addr = ulong.Parse(value, System.Globalization.NumberStyles.HexNumber);
                if (WinIo.SetPhysLongDelegate != null)
                {
                    WinIo.SetPhysLongDelegate((UIntPtr)strt_addr, set_valuel);
                }
            }
            catch (Exception e)
            {
                writeLog(e.ToString());
            }

    }

    // Write Scaner OFF State to HWIO Port
    private void Scan_stop()
        {
            try
            {
                string value = Scan_GPIO_PhysAddr;
                uint set_valuel = Scan_GPIO_OFF;
                ulong strt_addr = ulong.Parse(value, System.Globalization.NumberStyles.HexNumber);
                if (WinIo.SetPhysLongDelegate != null)
                {
                    WinIo.SetPhysLongDelegate((UIntPtr)strt_addr, set_valuel);
                }
            }
            catch (Exception e)
            {
                writeLog(e.ToString());
            }
            Init_Fkey();
        }

    //Init_Fkey
    private void Init_Fkey()
        {
            try
            {
                string value = Fkey_GPIO_PhysAddr;
                uint set_valuel = Fkey_GPIO_UP;
                ulong strt_addr = ulong.Parse(value, System.Globalization.NumberStyles.HexNumber);
                if (WinIo.SetPhysLongDelegate != null)
                {
                    WinIo.SetPhysLongDelegate((UIntPtr)strt_addr, set_valuel);
                }
            }
            catch
            {

            }
        }

    //Init_Keys
    private void Init_Keys()
        {
            try
            {
                string value = Fkey_GPIO_PhysAddr;
                uint set_valuel = Fkey_GPIO_UP;
                ulong strt_addr = ulong.Parse(value, System.Globalization.NumberStyles.HexNumber);
                if (WinIo.SetPhysLongDelegate != null)
                {
                    WinIo.SetPhysLongDelegate((UIntPtr)strt_addr, set_valuel);
                }
            }
            catch
            {

            }
            try
            {
                string value1 = Pkey_GPIO_PhysAddr;
                uint set_valuel1 = Pkey_GPIO_UP;
                ulong strt_addr1 = ulong.Parse(value1, System.Globalization.NumberStyles.HexNumber);
                if (WinIo.SetPhysLongDelegate != null)
                {
                    WinIo.SetPhysLongDelegate((UIntPtr)strt_addr1, set_valuel1);
                }
            }
            catch
            {

            }
            try
            {
                string value2 = Mkey_GPIO_PhysAddr;
                uint set_valuel2 = Mkey_GPIO_UP;
                ulong strt_addr2 = ulong.Parse(value2, System.Globalization.NumberStyles.HexNumber);
                if (WinIo.SetPhysLongDelegate != null)
                {
                    WinIo.SetPhysLongDelegate((UIntPtr)strt_addr2, set_valuel2);
                }
            }
            catch
            {

            }
            try
            {
                string value3 = Nkey_GPIO_PhysAddr;
                uint set_valuel3 = Nkey_GPIO_UP;
                ulong strt_addr3 = ulong.Parse(value3, System.Globalization.NumberStyles.HexNumber);
                if (WinIo.SetPhysLongDelegate != null)
                {
                    WinIo.SetPhysLongDelegate((UIntPtr)strt_addr3, set_valuel3);
                }
            }
            catch
            {

            }
        }

    // Convert String to bytes
    private byte[] StringToBytes(string e)
        {

            return System.Text.Encoding.ASCII.GetBytes(e);
        }
        private string BytesToString(byte[] e)
        {
            return System.Text.Encoding.ASCII.GetString(e);
        }

        // check isDebug then write LOG message
        private void writeLog(string log)
        {
            if (!_isDebug)
                return;

            // The timer and the pipe threads log alike, one at a time.
            lock (_logLock)
            {
                FileStream fs = File.Open(_currentPath + "\\Message" + DateTime.Now.ToString("yyyyMMdd") + ".log", FileMode.Append);
                StreamWriter wr = new StreamWriter(fs, Encoding.Default);

                wr.Write(string.Format("{0}:{1}\r\n", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"), log));
                wr.Close();
                fs.Close();
            }
        }


        private void IO_open_led()
        {
            try
            {
                uint set_valuel = Torch_IO_ON;
                ushort strt_addr = (ushort)Torch_IO_PhysAddr;
                if (WinIo.SetPortValDelegate != null)
                {
                    WinIo.SetPortValDelegate(strt_addr, set_valuel, 1);
                }
            }
            catch (Exception e)
            {
                writeLog(e.ToString());
            }
        }
        private void IO_close_led()
        {
            try
            {
                uint set_valuel = Torch_IO_OFF;
                ushort strt_addr = (ushort)Torch_IO_PhysAddr;
                if (WinIo.SetPortValDelegate != null)
                {
                    WinIo.SetPortValDelegate(strt_addr, set_valuel, 1);
                }

            }
            catch (Exception e)
            {
                writeLog(e.ToString());
            }
        }

        private void IO_Scan_start()
        {
            try
            {
                uint set_valuel = Scan_IO_OFF;
                ushort strt_addr = (ushort)Scan_IO_PhysAddr;
                if (WinIo.SetPortValDelegate != null)
                {
                    WinIo.SetPortValDelegate(strt_addr, set_valuel, 1);
                }
            }
            catch (Exception e)
            {
                writeLog(e.ToString());
            }
            try
            {
                Thread.Sleep(50);
                uint set_valuel = Scan_IO_ON;
                ushort strt_addr = (ushort)Scan_IO_PhysAddr;
                if (WinIo.SetPortValDelegate != null)
                {
                    WinIo.SetPortValDelegate(strt_addr, set_valuel, 1);
                }
            }
            catch (Exception e)
            {
                writeLog(e.ToString());
            }
        }

        private void IO_Scan_stop()
        {
            try
            {
                uint set_valuel = Scan_IO_OFF;
                ushort strt_addr = (ushort)Scan_IO_PhysAddr;
                if (WinIo.SetPortValDelegate != null)
                {
                    WinIo.SetPortValDelegate(strt_addr, set_valuel, 1);
                }
            }
            catch (Exception e)
            {
                writeLog(e.ToString());
            }
        }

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
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
    }

    }
