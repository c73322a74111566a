/*
 * Runs as a Windows service that watches four hardware keys and drives a torch LED and a scanner
 * line through WinIo physical-memory and port writes. OnStart reads every register address and bit
 * pattern from app settings, starts a set of named-pipe servers, initializes WinIo, loads each
 * key's action from the registry, resets the key registers and starts a 200 ms timer. On each
 * tick, timer_elapsed reads the register of every key that has an action, detects press and
 * release edges, broadcasts them to pipe clients and runs the key's action. Pipe clients can also
 * send commands that switch the torch or scanner, launch a key's configured program, or write a
 * raw port or physical address. The check_status and torch_status flags carry key state from tick
 * to tick, and OnStop switches the outputs off before releasing WinIo.
 */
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
        /// <summary>
        /// Set from the "debug" setting; when false, writeLog returns at once and nothing is
        /// logged.
        /// </summary>
        bool _isDebug = false;

        /// <summary>
        /// Folder that holds the service assembly; writeLog puts its daily log files here.
        /// </summary>
        String _currentPath;
        /// <summary>
        /// Pipe server instances that all share one pipe name; broadcasts and ACKs are written to
        /// every one of them.
        /// </summary>
        PipeServer[] _pipeServers;


        /// <summary>
        /// Pressed state of each key as seen on the previous tick. timer_elapsed acts only when a
        /// key's read state differs from its flag, so holding a key down fires its action once.
        /// </summary>
        Boolean check_status_Fkey = false;
        /// <summary>
        /// Torch toggle for each key. For a key set to Torch, false means the next press opens the
        /// LED and true means it closes it. These flags are separate from one another and from the
        /// pipe #ON$/#OFF$ commands, so two keys, or a key and a client, can disagree on whether
        /// the torch is lit.
        /// </summary>
        Boolean torch_status_Fkey = false;
        Boolean check_status_Pkey = false;
        Boolean torch_status_Pkey = false;
        Boolean check_status_Mkey = false;
        Boolean torch_status_Mkey = false;
        Boolean check_status_Nkey = false;
        Boolean torch_status_Nkey = false;


        /// <summary>
        /// Read from GPIO_Timer and clamped to the range 3000–15000 in OnStart.
        /// </summary>
        uint _timerInterval = 5000;

        /// <summary>
        /// Values written to the torch register to switch the LED on or off through physical
        /// memory; parsed as hex in OnStart.
        /// </summary>
        uint Torch_GPIO_ON = 0;
        uint Torch_GPIO_OFF = 0;
        /// <summary>
        /// Physical address kept as hex text and parsed with ulong.Parse at each use, so a bad
        /// value only fails the write that uses it.
        /// </summary>
        String Torch_GPIO_PhysAddr = null;

        /// <summary>
        /// Scanner trigger values and address, written by Scan_start and Scan_stop in the same way
        /// as the torch values.
        /// </summary>
        uint Scan_GPIO_ON = 0;
        uint Scan_GPIO_OFF = 0;
        String Scan_GPIO_PhysAddr =null;

        /// <summary>
        /// Register patterns for the F key. The key counts as pressed when the bits where UP and
        /// DOWN differ match DOWN. Init_Keys and Init_Fkey write the UP pattern to the address.
        /// </summary>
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

        /// <summary>
        /// Action for each key, read from the registry Path value in OnStart: "Barcode", "Torch",
        /// "Customer" or a program path. Null means the timer does not poll that key at all.
        /// </summary>
        string _ProcessName_Fkey = null;
        string _ProcessName_Pkey = null;
        string _ProcessName_Mkey = null;
        string _ProcessName_Nkey = null;




        /// <summary>
        /// When true, the torch and scanner are driven through I/O port writes with the *_IO_*
        /// values instead of physical-memory writes; read from the IO_Enable setting.
        /// </summary>
        bool IO_Enable = false;
        uint Torch_IO_ON = 0;
        uint Torch_IO_OFF = 0;
        /// <summary>
        /// Port number stored as a uint. The IO_* methods cast it to ushort, so only the low 16
        /// bits reach the port; for example, 0x1002E becomes 0x002E.
        /// </summary>
        uint Torch_IO_PhysAddr = 0;

        uint Scan_IO_ON = 0;
        uint Scan_IO_OFF = 0;
        uint Scan_IO_PhysAddr = 0;

        /// <summary>
        /// Poll timer. Its Elapsed handler runs on thread-pool threads, not on the service thread.
        /// </summary>
        System.Timers.Timer _timer = new System.Timers.Timer();
        readonly object _logLock = new object();

        /// <summary>
        /// Designer container, released in Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components = null;



        /// <summary>
        /// Builds the component and records the assembly's folder for the log files.
        /// </summary>
        public AppService()
        {
            InitializeComponent();
            _currentPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
            // Cuts the path at the last separator to keep just the folder; for example,
            // D:\svc\a.exe becomes D:\svc.
            _currentPath = _currentPath.Substring(0, _currentPath.LastIndexOf(Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// Reads all settings first. A setting missing from app settings makes bool.Parse,
        /// uint.Parse or the ToString call throw, and the service then fails to start before any
        /// pipe or timer exists.
        /// </summary>
        protected override void OnStart(string[] args)
        {

            // Retry state for the WinIo.Initial loop below.
            bool status = false;
            int ret_count = 0;

            // Boolean settings must be True or False, in any letter case, as bool.Parse requires.
            _isDebug = bool.Parse(System.Configuration.ConfigurationManager.AppSettings["debug"]);
            IO_Enable = bool.Parse(System.Configuration.ConfigurationManager.AppSettings["IO_Enable"]);



            _timerInterval = uint.Parse(System.Configuration.ConfigurationManager.AppSettings["GPIO_Timer"]);

            // Hex settings are written without a 0x prefix, which HexNumber does not accept; for
            // example, FF00 parses to 0xFF00.
            Torch_GPIO_ON = uint.Parse(System.Configuration.ConfigurationManager.AppSettings["Torch_GPIO_ON"].ToString(), System.Globalization.NumberStyles.HexNumber);
            Torch_GPIO_OFF = uint.Parse(System.Configuration.ConfigurationManager.AppSettings["Torch_GPIO_OFF"].ToString(), System.Globalization.NumberStyles.HexNumber);
            // Address strings are stored unparsed; timer_elapsed and the LED and scan methods
            // parse them at each use.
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


            // Port addresses are parsed to numbers here at start, unlike the GPIO address strings.
            Torch_IO_ON = uint.Parse(System.Configuration.ConfigurationManager.AppSettings["Torch_IO_ON"].ToString(), System.Globalization.NumberStyles.HexNumber);
            Torch_IO_OFF = uint.Parse(System.Configuration.ConfigurationManager.AppSettings["Torch_IO_OFF"].ToString(), System.Globalization.NumberStyles.HexNumber);
            Torch_IO_PhysAddr = uint.Parse(System.Configuration.ConfigurationManager.AppSettings["Torch_IO_PhysAddr"].ToString(), System.Globalization.NumberStyles.HexNumber);

            Scan_IO_ON = uint.Parse(System.Configuration.ConfigurationManager.AppSettings["Scan_IO_ON"].ToString(), System.Globalization.NumberStyles.HexNumber);
            Scan_IO_OFF = uint.Parse(System.Configuration.ConfigurationManager.AppSettings["Scan_IO_OFF"].ToString(), System.Globalization.NumberStyles.HexNumber);
            Scan_IO_PhysAddr = uint.Parse(System.Configuration.ConfigurationManager.AppSettings["Scan_IO_PhysAddr"].ToString(), System.Globalization.NumberStyles.HexNumber);





            // Clamps GPIO_Timer into the range 3000–15000; for example, 20000 becomes 15000 and
            // 1000 becomes 3000.
            if (_timerInterval > 15000)
                _timerInterval = 15000;
            if (_timerInterval < 3000)
                _timerInterval = 3000;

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
            // Starts PipeMaxInstance servers on the same PipeName, each with the same receive and
            // connect handlers, so data from any instance is routed into _pipeServer_OnReceived.
            for (int i = 0; i < _pipeServers.Length; i++)
            {
                _pipeServers[i] = new PipeServer(System.Configuration.ConfigurationManager.AppSettings["PipeName"]);
                _pipeServers[i].OnReceived += new EventHandler<byte[]>(_pipeServer_OnReceived);
                _pipeServers[i].OnConnected += new EventHandler<string>(PipeService_OnConnected);
                // Handlers are attached before Start, so events raised once a server is running
                // reach them.
                _pipeServers[i].Start();
            }


                   //WinIo_Initial
                   //LOOP
                   do
                    {
                        // Tries WinIo.Initial up to 10 times, sleeping 200 ms before each try, and
                        // stops at the first success; for example, success on the third call
                        // leaves ret_count at 3. Later code does not read status; each WinIo
                        // delegate is null-tested where it is called.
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

                    // Opens HKLM in the view that matches the OS bitness, so on 64-bit Windows
                    // even a 32-bit process reads the native keys rather than the WOW6432Node
                    // copy.
                    RegistryKey rh = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, System.Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
	
                    RegistryKey Fkey_r = rh.OpenSubKey(@"SOFTWARE\OEM\FkeyConfig", true);

                    // A missing key is created and the process name stays null, so the F key is
                    // not polled until a Path value exists and the service starts again.
                    if (Fkey_r == null)
                    {
                        Fkey_r = rh.CreateSubKey(@"SOFTWARE\OEM\FkeyConfig");
                        Fkey_r.SetValue("Path", null, RegistryValueKind.String);
                    }
                    else
                    {
                        // A Path of exactly Disenable (case-sensitive) disables the key in the
                        // same way as no value at all; any other value becomes the key's action.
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
                    // Both handles are closed here. Any exception in this block is swallowed, and
                    // the name keeps whatever was set before the exception.
                    Fkey_r.Close();
                    rh.Close();
                }
                catch (Exception)
                {
                }
       


                //Pkey
       
                try
                {

                    // Same registry read as for the F key, using the PkeyConfig subkey and
                    // _ProcessName_Pkey.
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
                  // Same registry read as for the F key, using the MkeyConfig subkey and
                  // _ProcessName_Mkey.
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

                    // Same registry read as for the F key, using the NkeyConfig subkey and
                    // _ProcessName_Nkey.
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
            

            // Writes every key's UP pattern twice, 1 s apart, before polling begins, and once more
            // 100 ms after the timer starts.
            Init_Keys();
            Thread.Sleep(1000);

            Init_Keys();
         
            // Polls every 200 ms. Setting Enabled already starts the timer, and the Start call
            // leaves it running.
            _timer.Interval = 200;
            _timer.Enabled = true;
            _timer.Elapsed += new ElapsedEventHandler(timer_elapsed);
            _timer.Start();
           
            Thread.Sleep(100);
            Init_Keys();
        }
        /// <summary>
        /// Shuts down in this order: polling and pipes stop first, so no tick or command writes
        /// during teardown. Then the outputs are set off and the keys to UP. WinIo is disposed
        /// last, because every write above goes through its delegates.
        /// </summary>
        protected override void OnStop()
        {
            _timer.Stop();
            for (int i = 0; i < _pipeServers.Length; i++)
            {
                _pipeServers[i].Stop();
            }

            // The torch is switched off through the physical-memory path whether or not IO_Enable
            // is set, while the scanner stop follows IO_Enable.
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
        /// <summary>
        /// Polls each key whose action is non-null. The register read at the key's address is
        /// masked with DOWN ^ UP, the bits that differ between the two patterns, and equality with
        /// DOWN's masked bits means pressed. Press and release act only on a change from the key's
        /// check_status flag. Any exception inside a key's block is swallowed, so one bad address
        /// does not stop the other keys. The method is unsafe because the read writes through a
        /// pointer to a local.
        /// </summary>
        private unsafe void timer_elapsed(object sender, ElapsedEventArgs e)
        {
			 // check Fkey
            if (_ProcessName_Fkey != null)
            {
                try
                {
                    uint Fkey_ValueL = 0;
                    // Parsed on every tick. A null or non-hex address throws here, and the catch
                    // skips this key for the tick.
                    ulong Fkey_addr = ulong.Parse(Fkey_GPIO_PhysAddr, System.Globalization.NumberStyles.HexNumber);
                    // With no read delegate the value stays 0, which counts as pressed whenever
                    // DOWN's masked bits are all zero.
                    if (WinIo.GetPhysLongDelegate != null)
                    {
                        WinIo.GetPhysLongDelegate((UIntPtr)Fkey_addr, &Fkey_ValueL);
                    }

                    // Example: DOWN = 0x0 and UP = 0x100 give mask 0x100. A read of 0x1234 masks
                    // to 0 and matches DOWN, so the key is down, while a read of 0x1334 masks to
                    // 0x100 and the key is up. If UP equals DOWN, the mask is 0 and every read
                    // counts as pressed.
                    uint Fkey_mask = Fkey_GPIO_DOWN ^ Fkey_GPIO_UP;

                    if ((Fkey_ValueL & Fkey_mask) == (Fkey_mask & Fkey_GPIO_DOWN))
                    {
                        // Acts on the press edge only. The flag is set here, so later ticks with
                        // the key still held do nothing.
                        if (check_status_Fkey == false)
                        {
                            check_status_Fkey = true;

                            // The press is broadcast whatever the key's action is.
                            _pipeServer_broadcast("#FKEY_DOWN$");
                            // Barcode: a press starts the scanner and the matching release below
                            // stops it, so the scan lasts as long as the key is held.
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
                                // Torch: each press flips torch_status_Fkey, so presses alternate
                                // between open and close; releases do nothing.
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
                                // Customer: the press produces only the broadcast above and this
                                // log entry.
                                writeLog("Customer");
                            }
                            else
                            {
                                // Any other value is taken as a program to launch on each press.
                                CreateProcess(_ProcessName_Fkey);
                                writeLog("CreateProcess");
                            }
                        }
                     }
                    else
                    {
                        // Release edge: clears the flag and broadcasts the release; only Barcode
                        // keys take a further action.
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
                // Same edge detection and dispatch as for the F key, with the P key's address,
                // patterns, action and flags; it broadcasts #PKEY_DOWN$ and #PKEY_UP$.
                try
                {
                    uint Pkey_ValueL = 0;
                    ulong Pkey_addr = ulong.Parse(Pkey_GPIO_PhysAddr, System.Globalization.NumberStyles.HexNumber);
                    if (WinIo.GetPhysLongDelegate != null)
                    {
                        WinIo.GetPhysLongDelegate((UIntPtr)Pkey_addr, &Pkey_ValueL);
                    }

                    uint Pkey_mask = Pkey_GPIO_DOWN ^ Pkey_GPIO_UP;

                    if ((Pkey_ValueL & Pkey_mask) == (Pkey_mask & Pkey_GPIO_DOWN))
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
                // Same edge detection and dispatch as for the F key, with the M key's address,
                // patterns, action and flags; it broadcasts #MKEY_DOWN$ and #MKEY_UP$.
                try
                {
                    uint Mkey_ValueL = 0;
                    ulong Mkey_addr = ulong.Parse(Mkey_GPIO_PhysAddr, System.Globalization.NumberStyles.HexNumber);
                    if (WinIo.GetPhysLongDelegate != null)
                    {
                        WinIo.GetPhysLongDelegate((UIntPtr)Mkey_addr, &Mkey_ValueL);
                    }

                    uint Mkey_mask = Mkey_GPIO_DOWN ^ Mkey_GPIO_UP;

                    if ((Mkey_ValueL & Mkey_mask) == (Mkey_mask & Mkey_GPIO_DOWN))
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
                // Same edge detection and dispatch as for the F key, with the N key's address,
                // patterns, action and flags; it broadcasts #NKEY_DOWN$ and #NKEY_UP$.
                try
                {
                    uint Nkey_ValueL = 0;
                    ulong Nkey_addr = ulong.Parse(Nkey_GPIO_PhysAddr, System.Globalization.NumberStyles.HexNumber);
                    if (WinIo.GetPhysLongDelegate != null)
                    {
                        WinIo.GetPhysLongDelegate((UIntPtr)Nkey_addr, &Nkey_ValueL);
                    }

                    uint Nkey_mask = Nkey_GPIO_DOWN ^ Nkey_GPIO_UP;

                    if ((Nkey_ValueL & Nkey_mask) == (Nkey_mask & Nkey_GPIO_DOWN))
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
        private void CreateProcess(string path)
        {
            // A null path is ignored, which is the case when a #FPROC$-style command names a key
            // with no action. Launching goes through WinAPI_Interop.CreateProcess; an exception is
            // logged and swallowed, so the calling tick or pipe handler carries on.
            try
            {
                if (path != null)
                {
                    WinAPI_Interop.CreateProcess(path);                                        
                }
            }
            catch (Exception e)
            {
                writeLog(e.ToString());
            }

        }

        // Join byte[]s
        private byte[] joinByteArray(byte[] first, byte[] second)
        {
            // When one side is null or empty, returns the other argument itself, not a copy; when
            // both are, returns the second, which may be null. Otherwise builds a new array; for
            // example, {1,2} and {3} give {1,2,3}.
            if (first == null || first.Length == 0)
            {
                return second;
            }

            if (second == null || second.Length == 0)
            {
                return first;
            }

            byte[] joined = new byte[first.Length + second.Length];
            Array.Copy(first, 0, joined, 0, first.Length);
            Array.Copy(second, 0, joined, first.Length, second.Length);
            return joined;
        }

        // Apply service pipe broadcast
        private void _pipeServer_broadcast(string dat)
        {
            // Logs the message, then writes the same ASCII text to every pipe instance.
            writeLog("PipeServer_broadcast:" + dat);
            for (int i = 0; i < _pipeServers.Length; i++)
            {
                _pipeServers[i].WriteAsync(StringToBytes(dat));
            }
        }

        //Apply Service event of receiving pipe data
        void _pipeServer_OnReceived(object sender, byte[] e)
        {
            // Every received message is first answered with an ACK, then matched against the fixed
            // commands, and finally against the two raw-write formats. Comparisons are exact and
            // case-sensitive, so #on$ or a trailing newline matches nothing.
            writeLog("PipeServer_OnReceived");

            // The ACK goes to every pipe instance, not just the one that received the message; for
            // example, #ON$ is answered with ACK:#ON$ on all of them.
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
                // #ON$ and #OFF$ set the torch directly and do not change any key's torch_status
                // flag.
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
                // #START$ pulses the scanner line off and then on, like a Barcode key press;
                // #STOP$ matches the release.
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
                // #FPROC$ passes the F key's action string to CreateProcess whatever that action
                // is. A Disenable or missing action leaves the name null, and CreateProcess then
                // does nothing.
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
                
                    if (e != null)
                    {

                        // Two raw-write formats follow, told apart by where the '$' sits. Port
                        // form: '#', two hex digits of port, one separator, two hex digits of
                        // value, and '$' at index 6; for example, #2E:41$ writes 0x41 to port
                        // 0x2E. Memory form: '#', eight hex digits of address, one separator,
                        // eight hex digits of value, and '$' at index 18; for example,
                        // #0000A000:00000001$.
                        string message = BytesToString(e);
                        // Only the length and the '#' and '$' positions are checked, so a longer
                        // message with '$' at index 6 also takes the port form. A message that
                        // fits neither form is ignored apart from the log entries.
                        if (e.Length > 6 && e[0] == '#' && e[6] == '$')
                        {


                            string strport = message.Substring(1, 2);
                            string strvalue = message.Substring(4, 2);
                            try
                            {
                                uint port = uint.Parse(strport, System.Globalization.NumberStyles.HexNumber);
                                uint value = uint.Parse(strvalue, System.Globalization.NumberStyles.HexNumber);

                                if (WinIo.SetPortValDelegate != null)
                                {
                                    // The port number is cast to ushort; two hex digits keep it
                                    // within 0x00–0xFF.
                                    WinIo.SetPortValDelegate((ushort)port, value, 1);
                                }
                            }
                            catch (Exception er)
                            {
                                writeLog("SetPortValDelegate.er:" + er);
                            }

                            // Logged after the try block, so this entry is written even when
                            // parsing failed.
                            writeLog("SetPortValDelegate:" + message);
                        }
                        else if (e.Length > 18 && e[0] == '#' && e[18] == '$')
                        {

                            string straddr = message.Substring(1, 8);
                            string strvalue = message.Substring(10, 8);

                            try
                            {

                                // A non-hex character in either field makes Parse throw; the error
                                // is logged and nothing is written.
                                uint value = uint.Parse(strvalue, System.Globalization.NumberStyles.HexNumber);
                                ulong addr = ulong.Parse(straddr, System.Globalization.NumberStyles.HexNumber);

                                //Write PHyAddr
                                if (WinIo.SetPhysLongDelegate != null)
                                {
                                    WinIo.SetPhysLongDelegate((UIntPtr)addr, value);
                                }

                            }
                            catch (Exception er)
                            {
                                writeLog("SetPhysLongDelegate.er:" + er);
                            }
                            writeLog("SetPhysLongDelegate:" + message);
                        }
                    }
                

            }

            writeLog("PipeServer_OnReceived.");
        }

        /// <summary>
        /// Only logs; a connection needs no setup here.
        /// </summary>
        void PipeService_OnConnected(object sender, string e)
        {
            writeLog("PipeService_OnConnected.");
        }

        // Write Torch LED ON State to HWIO Port
        private void open_led()
        {
            // Parses the torch address and writes Torch_GPIO_ON there. A bad address is logged and
            // nothing is written; with no write delegate the call does nothing.
            try
            {
                ulong addr = ulong.Parse(Torch_GPIO_PhysAddr, System.Globalization.NumberStyles.HexNumber);
                if (WinIo.SetPhysLongDelegate != null)
                {
                    WinIo.SetPhysLongDelegate((UIntPtr)addr, Torch_GPIO_ON);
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
            // Same as open_led, but writes Torch_GPIO_OFF.
            try
            {
                ulong addr = ulong.Parse(Torch_GPIO_PhysAddr, System.Globalization.NumberStyles.HexNumber);
                if (WinIo.SetPhysLongDelegate != null)
                {
                    WinIo.SetPhysLongDelegate((UIntPtr)addr, Torch_GPIO_OFF);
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
            // Writes OFF, waits 50 ms, then writes ON, so the scanner line goes from off to on
            // even if it was already on. The two writes are in separate try blocks, so a failed
            // OFF write still lets the ON write run.
            try
            {
                ulong addr = ulong.Parse(Scan_GPIO_PhysAddr, System.Globalization.NumberStyles.HexNumber);
                if (WinIo.SetPhysLongDelegate != null)
                {
                    WinIo.SetPhysLongDelegate((UIntPtr)addr, Scan_GPIO_OFF);
                }
            }
            catch (Exception e)
            {
                writeLog(e.ToString());
            }
            try
            {
                // The 50 ms sleep runs on the caller's thread, which is a timer tick or a pipe
                // handler.
                Thread.Sleep(50);
                ulong addr = ulong.Parse(Scan_GPIO_PhysAddr, System.Globalization.NumberStyles.HexNumber);
                if (WinIo.SetPhysLongDelegate != null)
                {
                    WinIo.SetPhysLongDelegate((UIntPtr)addr, Scan_GPIO_ON);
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
            // Writes the OFF value and then resets the F key register.
            try
            {
                ulong addr = ulong.Parse(Scan_GPIO_PhysAddr, System.Globalization.NumberStyles.HexNumber);
                if (WinIo.SetPhysLongDelegate != null)
                {
                    WinIo.SetPhysLongDelegate((UIntPtr)addr, Scan_GPIO_OFF);
                }
            }
            catch (Exception e)
            {
                writeLog(e.ToString());
            }
            // Init_Fkey runs after every stop, whichever key or pipe command caused it, and writes
            // the F key's UP pattern.
            Init_Fkey();
        }

    //Init_Fkey
    private void Init_Fkey()
        {
            // Any failure, including a null or bad address, is swallowed without a log entry.
            try
            {
                ulong addr = ulong.Parse(Fkey_GPIO_PhysAddr, System.Globalization.NumberStyles.HexNumber);
                if (WinIo.SetPhysLongDelegate != null)
                {
                    WinIo.SetPhysLongDelegate((UIntPtr)addr, Fkey_GPIO_UP);
                }
            }
            catch
            {

            }
        }

    //Init_Keys
    private void Init_Keys()
        {
            // Each key gets its own try block, so a bad address for one key does not stop the
            // others from being written. Keys are written whether or not they have an action.
            try
            {
                ulong addr = ulong.Parse(Fkey_GPIO_PhysAddr, System.Globalization.NumberStyles.HexNumber);
                if (WinIo.SetPhysLongDelegate != null)
                {
                    WinIo.SetPhysLongDelegate((UIntPtr)addr, Fkey_GPIO_UP);
                }
            }
            catch
            {

            }
            try
            {
                ulong addr = ulong.Parse(Pkey_GPIO_PhysAddr, System.Globalization.NumberStyles.HexNumber);
                if (WinIo.SetPhysLongDelegate != null)
                {
                    WinIo.SetPhysLongDelegate((UIntPtr)addr, Pkey_GPIO_UP);
                }
            }
            catch
            {

            }
            try
            {
                ulong addr = ulong.Parse(Mkey_GPIO_PhysAddr, System.Globalization.NumberStyles.HexNumber);
                if (WinIo.SetPhysLongDelegate != null)
                {
                    WinIo.SetPhysLongDelegate((UIntPtr)addr, Mkey_GPIO_UP);
                }
            }
            catch
            {

            }
            try
            {
                ulong addr = ulong.Parse(Nkey_GPIO_PhysAddr, System.Globalization.NumberStyles.HexNumber);
                if (WinIo.SetPhysLongDelegate != null)
                {
                    WinIo.SetPhysLongDelegate((UIntPtr)addr, Nkey_GPIO_UP);
                }
            }
            catch
            {

            }
        }

    // Convert String to bytes
    private byte[] StringToBytes(string e)
        {

            // ASCII encoding: commands and broadcasts are handled as plain 7-bit text.
            return System.Text.Encoding.ASCII.GetBytes(e);
        }
        private string BytesToString(byte[] e)
        {
            // Bytes above 0x7F decode as '?', so a message containing such bytes never matches a
            // command.
            return System.Text.Encoding.ASCII.GetString(e);
        }

        // check isDebug then write LOG message
        private void writeLog(string log)
        {
            // Returns before touching the file when debug is off, so no log files are created.
            if (!_isDebug)
                return;

            // The timer and the pipe threads log alike, one at a time.
            lock (_logLock)
            {
                // One file per day in the service folder, named Message plus yyyyMMdd plus .log;
                // FileMode.Append creates the file when it is missing. An I/O error here is not
                // caught and goes to the caller.
                FileStream fs = File.Open(_currentPath + "\\Message" + DateTime.Now.ToString("yyyyMMdd") + ".log", FileMode.Append);
                StreamWriter wr = new StreamWriter(fs, Encoding.Default);

                // Each line is prefixed with the local time to the second and ends with CRLF.
                wr.Write(string.Format("{0}:{1}\r\n", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"), log));
                // The writer is closed before the stream, so its buffered text is flushed into the
                // file.
                wr.Close();
                fs.Close();
            }
        }


        /// <summary>
        /// Port version of open_led, used when IO_Enable is set: writes Torch_IO_ON to the torch
        /// port with no address parsing, so only a missing delegate or a failing write stops it.
        /// </summary>
        private void IO_open_led()
        {
            try
            {
                if (WinIo.SetPortValDelegate != null)
                {
                    WinIo.SetPortValDelegate((ushort)Torch_IO_PhysAddr, Torch_IO_ON, 1);
                }
            }
            catch (Exception e)
            {
                writeLog(e.ToString());
            }
        }
        /// <summary>
        /// Port version of close_led: writes Torch_IO_OFF to the torch port.
        /// </summary>
        private void IO_close_led()
        {
            try
            {
                if (WinIo.SetPortValDelegate != null)
                {
                    WinIo.SetPortValDelegate((ushort)Torch_IO_PhysAddr, Torch_IO_OFF, 1);
                }

            }
            catch (Exception e)
            {
                writeLog(e.ToString());
            }
        }

        /// <summary>
        /// Same off, 50 ms, on sequence as Scan_start, applied to the scan port.
        /// </summary>
        private void IO_Scan_start()
        {
            try
            {
                if (WinIo.SetPortValDelegate != null)
                {
                    WinIo.SetPortValDelegate((ushort)Scan_IO_PhysAddr, Scan_IO_OFF, 1);
                }
            }
            catch (Exception e)
            {
                writeLog(e.ToString());
            }
            try
            {
                Thread.Sleep(50);
                if (WinIo.SetPortValDelegate != null)
                {
                    WinIo.SetPortValDelegate((ushort)Scan_IO_PhysAddr, Scan_IO_ON, 1);
                }
            }
            catch (Exception e)
            {
                writeLog(e.ToString());
            }
        }

        /// <summary>
        /// Writes only the OFF value; unlike Scan_stop, it does not reset the F key register.
        /// </summary>
        private void IO_Scan_stop()
        {
            try
            {
                if (WinIo.SetPortValDelegate != null)
                {
                    WinIo.SetPortValDelegate((ushort)Scan_IO_PhysAddr, Scan_IO_OFF, 1);
                }
            }
            catch (Exception e)
            {
                writeLog(e.ToString());
            }
        }

        /// <summary>
        /// Releases the designer container, then lets ServiceBase clean up.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the designer container and sets the name under which the service is registered.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
    }

    }
