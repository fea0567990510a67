/*
 * Wraps the Himsa Noah module API for a host program. It registers a module in one of three
 * categories (fitting, audiogram, other), connects one of them, lets the user pick a patient, and
 * returns that patient's sessions and actions as JSON strings. The per-category module IDs come
 * from a base value, set at construction or in SetModuleID, and Register2Noah4 and Connect2Noah
 * map categories 0, 1 and 2 to the same fitting, audiogram and other IDs. Patient reads and
 * fit-data writes all go through one shared, lazily created ModuleAPI instance, which
 * DisconnectFromNoah drops. A Win32 WM_COPYDATA message tells a separate window about patient
 * switches.
 */
#define TRACE
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;
using Himsa.Noah.Modules;
using System.Xml;
using System.Runtime.InteropServices;
namespace NoahDll
{
    /// <summary>
    /// Implements ICallbackHandler so that Connect can pass this object to ModuleAPI.Connect as the
    /// handler Noah queries.
    /// </summary>
    public class NSNoah : ICallbackHandler
    {
        private const int ManufactureID = 199; //使用BribeTro的品牌ID(固定的)
        /// <summary>
        /// The three manufacturer module IDs start as consecutive numbers, the same +0/+1/+2
        /// pattern that SetModuleID reproduces from its argument.
        /// </summary>
        private int ManufactureModuleIDaud = 11235;//设BribeTro的模块ID
        private int ManufactureModuleIDfit = 11236;
        private int ManufactureModuleIDother = 11237;

        /// <summary>
        /// Standard Win32 message number for WM_COPYDATA, which carries a COPYDATASTRUCT from one
        /// window to another.
        /// </summary>
        private const int WM_COPYDATA = 0x004A;
        
        /// <summary>
        /// Full module IDs passed to ModuleAPI.Connect. Each is the fixed offset 13041664 plus the
        /// matching manufacturer module ID, e.g. 13041664 + 11235 = 13052899 for the audiogram ID
        /// with the defaults.
        /// </summary>
        public int AudiogramModuleID;
        public int FittingModuleID;
        public int OtherModuleID;
        /// <summary>
        /// Read only in Connect, where its negation is passed as the last argument of
        /// ModuleAPI.Connect, so it must be set before Connect2Noah to have any effect.
        /// </summary>
        private bool SwitchPatientDisconnect = false;

        /// <summary>
        /// Backing flag for ConnectedToNoah. It is set to true only after ModuleAPI.Connect returns
        /// 0 and cleared only after a successful Disconnect.
        /// </summary>
        private bool _bConnectedToNoah;
        /// <summary>
        /// The manufacturer module ID chosen by the last successful Connect. UnregisterFromNoah4
        /// passes it to UnRegisterModule, so it tracks the connected module, not the last one
        /// registered.
        /// </summary>
        private int CurrentManufactureModuleID;
        /// <summary>
        /// Captured once in the constructor from the launch info's Print flag.
        /// </summary>
        private bool Printing;

        /// <summary>
        /// 发送WM_COPYDATA消息
        /// </summary>
        [DllImport("User32.dll", EntryPoint = "SendMessage")]
        public static extern int SendMessage(int hwnd, int msg, int wParam, ref COPYDATASTRUCT lParam);

        /// <summary>
        /// Returns the handle of the top-level window matching the class or title, or 0 when none
        /// is found; CanSwitchPatient relies on that 0.
        /// </summary>
        [DllImport("User32.dll", EntryPoint = "FindWindow")]
        public static extern int FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// Sequential layout keeps the field order that Win32 expects for COPYDATASTRUCT when the
        /// struct is marshalled for SendMessage.
        /// </summary>
        [StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        public struct COPYDATASTRUCT
        {
            public IntPtr dwData;//可用来存放一个数值
            /// <summary>
            /// Byte count of the data that lpData points to. For an ANSI string this must include
            /// the terminating null.
            /// </summary>
            public int cbData;//长度
            /// <summary>
            /// LPStr marshals the string as a null-terminated ANSI buffer, so cbData counts
            /// single-byte characters plus one.
            /// </summary>
            [MarshalAs(UnmanagedType.LPStr)]
            public string lpData;//要发送字符
        }

        /// <summary>
        /// Shared by every Noah call in the class. DisconnectFromNoah sets it to null, which makes
        /// the next access through moduleAPI build a new instance.
        /// </summary>
        private Himsa.Noah.Modules.ModuleAPI _moduleAPI;

        /// <summary>
        /// The getter never returns null: when the field is empty it creates a new ModuleAPI first,
        /// so any access after a disconnect yields an unconnected instance.
        /// </summary>
        private Himsa.Noah.Modules.ModuleAPI moduleAPI
        {
            get
            {
                if (_moduleAPI == null)
                {
                    _moduleAPI = new Himsa.Noah.Modules.ModuleAPI();
                }
                return _moduleAPI;
            }
            set
            {
                _moduleAPI = value;
            }
        }

        /// <summary>
        /// Guards DisconnectFromNoah so that Disconnect is only sent after a successful Connect.
        /// </summary>
        private bool ConnectedToNoah
        {
            get
            {
                return _bConnectedToNoah;
            }
            set
            {
                _bConnectedToNoah = value;
            }
        }

        /// <summary>
        /// Computes the three full module IDs from the default manufacturer module IDs and reads
        /// the launch info. SetModuleID must be called afterwards to use other IDs.
        /// </summary>
        public NSNoah()
        {
            // With the defaults this gives 13052899 for audiogram, 13052900 for fitting and
            // 13052901 for other.
            AudiogramModuleID = 13041664 + ManufactureModuleIDaud;
            FittingModuleID = 13041664 + ManufactureModuleIDfit;
            OtherModuleID = 13041664 + ManufactureModuleIDother;
            ConnectedToNoah = false;

            // This is the first access to moduleAPI, so constructing the object also creates the
            // ModuleAPI instance.
            Printing = this.ModuleStartedToPrint(); //whether module was requested to Print

            LaunchInfo launchInfo = moduleAPI.GetLaunchInfo(); //it's necessary to call it
            if (launchInfo.ModuleId != null)
            { }
        }

        /// <summary>
        /// 暂时无用
        /// </summary>
        public void SetManfID(int manfid)
        {
            
        }

        /// <summary>
        /// Sets all three manufacturer module IDs from one base and recomputes the full IDs. For
        /// example, moduleID 20000 gives audiogram 20000, fitting 20001 and other 20002, and full
        /// IDs 13061664, 13061665 and 13061666.
        /// </summary>
        public void SetModuleID(int moduleID)
        {
            // Call this before Register2Noah4 and Connect2Noah. Both read these fields when they
            // run, so IDs set later do not reach modules already registered or connected.
            ManufactureModuleIDaud = moduleID;
            ManufactureModuleIDfit = moduleID + 1;
            ManufactureModuleIDother = moduleID + 2;
            AudiogramModuleID = 13041664 + ManufactureModuleIDaud;
            FittingModuleID = 13041664 + ManufactureModuleIDfit;
            OtherModuleID = 13041664 + ManufactureModuleIDother;
        }

        //REGISTER 
        #region Register Module
        private bool ModuleStartedToPrint()//check if user asked to print
        {

            // Each call fetches the launch info again from moduleAPI instead of caching it.
            LaunchInfo launchInfo = moduleAPI.GetLaunchInfo();
            bool printIt = launchInfo.Print;
            return printIt;
        }

        /// <summary>
        /// Stores the flag that Connect negates into the last argument of ModuleAPI.Connect.
        /// </summary>
        public void SetSwitchPatientDisconnect(bool isDisconnect)
        {
            this.SwitchPatientDisconnect = isDisconnect;
        }

        /// <summary>
        /// Registers one module with Noah. Category 0 uses the fitting ID, 1 the audiogram ID and 2
        /// the other ID. It returns 0 once RegisterModule returns and 1 for any other category; an
        /// exception from RegisterModule reaches the caller, because there is no catch, only the
        /// finally that disposes regData.
        /// </summary>
        public int Register2Noah4(string moduleName, int moduleCategory, string exePath, string btnPath)
        {
            // Category 0 registers data type codes 131 and 132 (format 100) for both making and
            // showing, and sets alias module 10 under the same manufacturer ID.
            if (moduleCategory == 0)
            {
                // Create RegistrationData object
                Himsa.Noah.Modules.RegistrationData regData = new Himsa.Noah.Modules.RegistrationData
                {
                    ModuleName = moduleName,
                    ModuleCategory = moduleCategory,
                    ExePath = exePath,
                    ManufacturerId = ManufactureID, /*NOAH MGR*/
                    ManufacturerModuleId = ManufactureModuleIDfit,
                    ButtonDLLPath = btnPath,
                    HelpPath = "",
                    PrintHandler = exePath,
                    Show = true,
                    ActionMake = new List<Himsa.Noah.Modules.Registration.DataType> { 
                        new Himsa.Noah.Modules.Registration.DataType
                        {
                             DataTypeCode = 131, DataFmtStd = 100      
                        },
                        new Himsa.Noah.Modules.Registration.DataType
                        {
                             DataTypeCode = 132, DataFmtStd = 100     
                        }
                        
                    },
                    ActionShow = new List<Himsa.Noah.Modules.Registration.DataType> {
                        new Himsa.Noah.Modules.Registration.DataType 
                        {
                             DataTypeCode = 131, DataFmtStd = 100      
                        },
                        new Himsa.Noah.Modules.Registration.DataType
                        {
                             DataTypeCode = 132, DataFmtStd = 100     
                        }
                    },
                    Protocols = null,
                    ModuleAlias = new List<Himsa.Noah.Modules.Registration.ModuleAlias> { 
                        new Himsa.Noah.Modules.Registration.ModuleAlias 
                        {
                             ManufacturerId = ManufactureID, ModuleId = 10
                        }
                    },
                    IMCServer = "", UninstallCmd = ""
                };

                // The try/finally disposes regData even when RegisterModule throws, and the using
                // block disposes the Registration object before the return value leaves.
                try
                {
                    // A new Registration object is created for each call and disposed when the
                    // using block ends, whether RegisterModule returns or throws.
                    using (Himsa.Noah.Modules.Registration reg = new Himsa.Noah.Modules.Registration())
                    {
                        reg.RegisterModule(regData);
                        return 0;
                    }
                }
                finally
                {
                    if (regData != null)
                        regData.Dispose();
                }
            }
            // Category 1 makes data type code 1 with format 100 and shows code 1 with formats 100
            // and 200, with alias module 2. Category 2 below sets the same fields; only
            // ManufacturerModuleId differs.
            if (moduleCategory == 1)
            {
                Himsa.Noah.Modules.RegistrationData regData = new Himsa.Noah.Modules.RegistrationData
                {
                    ModuleName = moduleName,
                    ModuleCategory = moduleCategory,
                    ExePath = exePath,
                    ManufacturerId = ManufactureID,
                    ManufacturerModuleId = ManufactureModuleIDaud,/*我的模块*/
                    ButtonDLLPath = btnPath,
                    HelpPath = "",
                    PrintHandler = exePath,
                    Show = true,
                    ActionMake = new List<Himsa.Noah.Modules.Registration.DataType> { 
                        new Himsa.Noah.Modules.Registration.DataType
                        {
                             DataTypeCode = 1, DataFmtStd = 100      
                        }
                    },
                    ActionShow = new List<Himsa.Noah.Modules.Registration.DataType> {
                        new Himsa.Noah.Modules.Registration.DataType 
                        {
                            DataTypeCode = 1, DataFmtStd = 100      
                        },
                        new Himsa.Noah.Modules.Registration.DataType
                        {
                             DataTypeCode = 1, DataFmtStd = 200     
                        }
                    },
                    Protocols = null,
                    ModuleAlias = new List<Himsa.Noah.Modules.Registration.ModuleAlias> { 
                        new Himsa.Noah.Modules.Registration.ModuleAlias 
                        {
                             ManufacturerId = ManufactureID, ModuleId = 2
                        }
                    },
                    IMCServer = "", UninstallCmd = ""
                };

                try
                {
                    using (Himsa.Noah.Modules.Registration reg = new Himsa.Noah.Modules.Registration())
                    {
                        reg.RegisterModule(regData);
                        return 0;
                    }
                }
                finally
                {
                    if (regData != null)
                        regData.Dispose();
                }
            }
            // Same registration data as category 1 except that it registers under the "other"
            // manufacturer module ID.
            if (moduleCategory == 2)
            {
                Himsa.Noah.Modules.RegistrationData regData = new Himsa.Noah.Modules.RegistrationData
                {
                    ModuleName = moduleName,
                    ModuleCategory = moduleCategory,
                    ExePath = exePath,
                    ManufacturerId = ManufactureID,
                    ManufacturerModuleId = ManufactureModuleIDother,/*我的模块*/
                    ButtonDLLPath = btnPath,
                    HelpPath = "",
                    PrintHandler = exePath,
                    Show = true,
                    ActionMake = new List<Himsa.Noah.Modules.Registration.DataType> { 
                        new Himsa.Noah.Modules.Registration.DataType
                        {
                             DataTypeCode = 1, DataFmtStd = 100      
                        }
                    },
                    ActionShow = new List<Himsa.Noah.Modules.Registration.DataType> {
                        new Himsa.Noah.Modules.Registration.DataType 
                        {
                            DataTypeCode = 1, DataFmtStd = 100      
                        },
                        new Himsa.Noah.Modules.Registration.DataType
                        {
                             DataTypeCode = 1, DataFmtStd = 200     
                        }
                    },
                    Protocols = null,
                    ModuleAlias = new List<Himsa.Noah.Modules.Registration.ModuleAlias> { 
                        new Himsa.Noah.Modules.Registration.ModuleAlias 
                        {
                             ManufacturerId = ManufactureID, ModuleId = 2
                        }
                    },
                    IMCServer = "", UninstallCmd = ""
                };

                try
                {
                    using (Himsa.Noah.Modules.Registration reg = new Himsa.Noah.Modules.Registration())
                    {
                        reg.RegisterModule(regData);
                        return 0;
                    }
                }
                finally
                {
                    if (regData != null)
                        regData.Dispose();
                }
            }
            
            // Reached only when moduleCategory is not 0, 1 or 2; nothing is registered in that
            // case.
            return 1;
        }

        /// <summary>
        /// Unregisters the module chosen by the most recent successful Connect. Before any Connect
        /// this is 0. Returns 0 after UnRegisterModule returns and 1 when it fails.
        /// </summary>
        public int UnregisterFromNoah4()
        {
            try
            {
                using (Himsa.Noah.Modules.Registration reg = new Himsa.Noah.Modules.Registration())
                {
                    // Removes only the module whose ID Connect stored last. To unregister a module
                    // that was never connected, connect it first with the same category.
                    reg.UnRegisterModule(ManufactureID, CurrentManufactureModuleID);
                }
                return 0;
            }
            catch (Exception )
            {
                return 1;
            }
        }
        #endregion

        #region ICallbackHandler 成员
        /// <summary>
        /// Answers Noah's disconnect query with true every time; the class holds no state that
        /// needs saving first.
        /// </summary>
        public bool AcceptToDisconnect()
        {
            return true;
        }
        #endregion


        private void CreateActions(int No)
        {
        }

        /// <summary>
        /// Tells the fitting window about a patient switch if it is open, and always returns true,
        /// so the switch is never blocked here.
        /// </summary>
        public bool CanSwitchPatient()
        {
            // The window is matched by exact title with no class name. When no window has that
            // title, the result is 0 and no message is sent.
            int hwnd = FindWindow(null, "BribeTroFitForm2");
            if (hwnd != 0)
            {
                COPYDATASTRUCT cds;
                // dwData 100 is the tag the receiving window sees with the message; the string
                // itself travels in lpData.
                cds.dwData = (IntPtr)100;
                // 14 is the 13 characters of "SwitchPatient" plus the null terminator that the
                // LPStr marshalling adds.
                cds.cbData = 14;
                cds.lpData = "SwitchPatient";
                // SendMessage is synchronous: the call returns only after the target window has
                // handled WM_COPYDATA, and its return value is ignored.
                SendMessage(hwnd, WM_COPYDATA, 0, ref cds);
            }
            return true;
        }

        /// <summary>
        /// Handles notifications that Noah raises after Connect subscribes to them. Only CLOSE
        /// leads to work, a call to DisconnectFromNoah; every exception is swallowed so none
        /// escapes into the Noah event publisher.
        /// </summary>
        void EventPublisher_Notify(object sender, EventArgs e)
        {
            try 
            {
                NotifyEventArgs notifyEventArgs = e as NotifyEventArgs;
                if (notifyEventArgs != null)
                {
                    // CLOSE is handled here and again in the switch below. After a successful
                    // first Disconnect, ConnectedToNoah is false, so the second DisconnectFromNoah
                    // call skips the Noah call.
                    if (notifyEventArgs.Notification == NotificationType.CLOSE)
                    {
                        DisconnectFromNoah();
                    }
                    if (notifyEventArgs.Notification == NotificationType.SWITCH_PATIENT_NEXT)
                    {
                    }
                    
                    // The SWITCH_PATIENT cases have no action; patient switching is signalled to
                    // the fitting window through CanSwitchPatient.
                    switch (notifyEventArgs.Notification)
                    {
                        case NotificationType.CLOSE:
                            this.DisconnectFromNoah();
                            break;
                        case NotificationType.SWITCH_PATIENT:
                            break;
                        case NotificationType.SWITCH_PATIENT_NEXT:
                            break;
                    }
                }
            }
            catch (Exception ) { }
        }

        //SELECT PATIENT - CONNECT - LOAD DATA FROM AN OPEN SESSION

        public int Connect2Noah(int ModuleID)
        {
            int returnRes = 1;
            // Maps 0 to fitting, 1 to audiogram and 2 to other, the same mapping as
            // Register2Noah4's moduleCategory. Any other value leaves returnRes at 1 and does not
            // connect.
            if (ModuleID == 0)
            {
                returnRes = this.Connect(FittingModuleID, ManufactureModuleIDfit);
            }
            else if (ModuleID == 1)
            {
                returnRes = this.Connect(AudiogramModuleID, ManufactureModuleIDaud);
            }
            else if (ModuleID == 2)/*模块切换*/
            {
                returnRes = this.Connect(OtherModuleID, ManufactureModuleIDother);
            }
            return returnRes;
        }

        /// <summary>
        /// 测听/验配入口 
        /// </summary>
        private int Connect(int ModuleID, int ManufactureModuleID)
        {
            try
            {
                // ModuleAPI.Connect reports success with 0. Any other value returns 1 before any
                // state changes, so ConnectedToNoah and CurrentManufactureModuleID keep their old
                // values.
                if (moduleAPI.Connect(ModuleID, this, false, !this.SwitchPatientDisconnect) != 0)
                {
                    return 1;
                }

                //***** Connected to NOAH
                ConnectedToNoah = true;

                // The launch info is read after connecting; its Action and IMCClient values are
                // read into locals.
                LaunchInfo launchInfo = moduleAPI.GetLaunchInfo();
                string action = launchInfo.Action;
                string imcCli = launchInfo.IMCClient;
                // Recorded only on success, so UnregisterFromNoah4 targets the module that is
                // actually connected.
                CurrentManufactureModuleID = ManufactureModuleID;
                // Subscribes to Noah notifications on the current moduleAPI instance so that a
                // CLOSE notification leads to DisconnectFromNoah.
                moduleAPI.EventPublisher.Notify += EventPublisher_Notify;
                return 0;
            }
            catch (Exception ) { return 1; }
        }

        /// <summary>
        /// Disconnects only when a Connect has succeeded. On success it clears the flag and drops
        /// moduleAPI, so the next call through moduleAPI creates a new instance.
        /// </summary>
        public void DisconnectFromNoah()
        {
            try
            {
                if (ConnectedToNoah)
                {
                    moduleAPI.Disconnect();
                    ConnectedToNoah = false;
                    // Setting the field to null goes through the property setter; the getter then
                    // creates a fresh ModuleAPI on next use, e.g. for a later Connect2Noah.
                    moduleAPI = null;
                }
            }
            catch (Exception ex)
            {
                // The TRACE define at the top of the file keeps Trace.WriteLine calls compiled in.
                // If Disconnect throws, the exception is traced and ConnectedToNoah stays true.
                Trace.WriteLine(ex);
            }
        }

        /// <summary>
        /// Lets the user choose a patient and returns JSON. On success it is
        /// {"success":true,"msg":{patient with sessions and actions}}. Otherwise it is
        /// {"success":false} with msg "NoSelected" when enRes is -1, "ClientOpened" for other enRes
        /// values, or the exception text. The patient object is built the same way as in
        /// GetClientData.
        /// </summary>
        public string SelectClient()
        {
            try
            {
                // A null ids array is passed to SetPatientByInfo.
                int enRes; int[] ids = null;
                
                //PATIENT DATA -- Displays the list of Patients saved in NOAH to select --name, birthday,etc
                bool result = moduleAPI.SetPatientByInfo(ids, out enRes);
                // A true result means a patient is set on moduleAPI; the code then reads it
                // through CurrentPatient.
                if (result)
                {
                    try
                    {
                        // moduleAPI cannot be null here because its getter creates an instance, so
                        // in practice only CurrentPatient decides between the full result and
                        // {"success":false}.
                        if (moduleAPI != null && moduleAPI.CurrentPatient != null)
                        {
                            // The JObject is used through dynamic, so each assignment such as
                            // pati.id adds a property with that name to the JSON.
                            dynamic pati = new JObject();
                            pati.id = moduleAPI.CurrentPatient.Id;
                            pati.firstname = moduleAPI.CurrentPatient.FirstName;
                            pati.lastname = moduleAPI.CurrentPatient.LastName;
                            pati.number = moduleAPI.CurrentPatient.Number;
                            pati.birthday = moduleAPI.CurrentPatient.BirthDate;
                            pati.gender = moduleAPI.CurrentPatient.Gender;

                            // Attaching the array before filling it works because the later
                            // sessions.Add calls change the same JArray that pati holds.
                            JArray sessions = new JArray();
                            pati.sessions = sessions;

                            // Every session of the patient is included, each with its create date
                            // as a short date string in the current culture.
                            foreach (Session ses in moduleAPI.CurrentPatient.Sessions) 
                            {
                                dynamic session = new JObject();
                                // Action create dates keep the full DateTime value, while session
                                // dates are shortened to a date string.
                                session.createdate = ses.CreateDate.ToShortDateString();

                                JArray actions = new JArray();
                                session.actions = actions;

                                // Each action is copied with its id, description, data type code,
                                // format and format extension, group and dates. Two kinds of
                                // action also get a data field, handled below.
                                foreach (Himsa.Noah.Modules.Action act in ses.Actions)
                                {
                                    dynamic action = new JObject();
                                    action.id = act.Id;
                                    action.desc = act.Description;
                                    action.datatype_code = act.DataType.Code;
                                    action.datatype_format = act.DataType.Format;
                                    action.datatype_formatext = act.DataType.FormatExt;
                                    action.actiongroup = act.ActionGroup;
                                    action.createdate = act.CreateDate;
                                    action.lastmodifiedDate = act.LastModifiedDate;
                                    // Code 133 is the type that AddFitAction writes, so this
                                    // returns that action's public data as a UTF-8 string. When
                                    // the public data is empty, no data field is added.
                                    if (act.DataType.Code == 133)
                                    {
                                        byte[] bufpubd = act.GetPublicData();
                                        if (bufpubd.Length > 0)
                                        {
                                            action.data = Encoding.UTF8.GetString(bufpubd);
                                        }
                                    }
                                    // Actions with code 1 and format 500 hold audiogram XML in
                                    // their public data. It is parsed into per-ear threshold
                                    // levels, e.g. data =
                                    // {"right":{"A1000":"40",...},"left":{...}}.
                                    if (act.DataType.Code == 1
                                        && act.DataType.Format == 500)
                                    {
                                        dynamic Aaud = new JObject();

                                        dynamic Aaudright = new JObject();
                                        dynamic Aaudleft = new JObject();

                                        byte[] bufpubd = act.GetPublicData();
                                        // The relative path puts the temporary file in the
                                        // process's current working directory. Any existing file
                                        // of that name is deleted first, because
                                        // FileMode.CreateNew throws if the file exists.
                                        string ppathaudlist = "Audiogram.xml";
                                        if (File.Exists(ppathaudlist))
                                        {
                                            File.Delete(ppathaudlist);
                                        }
                                        // The bytes are written one at a time to the file and then
                                        // loaded with XmlDocument.Load.
                                        FileStream fs = new FileStream(ppathaudlist, FileMode.CreateNew);
                                        BinaryWriter w = new BinaryWriter(fs);
                                        for (int rb = 0; rb < bufpubd.Length; rb++)
                                        {
                                            w.Write(bufpubd[rb]);
                                        }
                                        w.Close();
                                        fs.Close();

                                        XmlDocument dochref = new XmlDocument();
                                        // With XmlResolver set to null, XmlDocument does not fetch
                                        // external DTDs or entities while loading.
                                        dochref.XmlResolver = null;
                                        try
                                        {
                                            dochref.Load(ppathaudlist);
                                            XmlElement root = dochref.DocumentElement;
                                            XmlNamespaceManager ns = new XmlNamespaceManager(dochref.NameTable);
                                            // The bk prefix maps to the audiogram namespace; every
                                            // XPath below must use it, or no elements will match.
                                            ns.AddNamespace("bk", "http://www.himsa.com/Measurement/Audiogram");
                                            XmlNode xnright = null;
                                            XmlNode xnleft = null;

                                            // Air-conduction thresholds are searched first; only
                                            // an ear with no air-conduction audiogram falls back
                                            // to the insert-phone measurement in the next lines.
                                            xnright = root.SelectSingleNode("descendant::bk:ToneThresholdAudiogram[bk:AudMeasurementConditions/bk:StimulusSignalOutput='AirConductorRight']", ns);
                                            xnleft = root.SelectSingleNode("descendant::bk:ToneThresholdAudiogram[bk:AudMeasurementConditions/bk:StimulusSignalOutput='AirConductorLeft']", ns);
                                            if (xnright == null) xnright = root.SelectSingleNode("descendant::bk:ToneThresholdAudiogram[bk:AudMeasurementConditions/bk:StimulusSignalOutput='InsertPhoneRight']", ns);
                                            if (xnleft == null) xnleft = root.SelectSingleNode("descendant::bk:ToneThresholdAudiogram[bk:AudMeasurementConditions/bk:StimulusSignalOutput='InsertPhoneLeft']", ns);
                                            // An ear with no audiogram node gets no key in data.
                                            // When both are missing, data is an empty object.
                                            if (xnright != null)
                                            {
                                                XmlNode sub = null;

                                                // Eleven frequencies are checked from 125 to 8000
                                                // Hz. Each level found is stored as its raw text
                                                // under A plus the frequency, and a frequency with
                                                // no TonePoints entry is left out of the ear object.
                                                sub = xnright.SelectSingleNode("descendant::bk:TonePoints[bk:StimulusFrequency='125']/bk:StimulusLevel", ns);
                                                if (sub != null)
                                                    Aaudright.A125 = sub.InnerText;
                                                sub = xnright.SelectSingleNode("descendant::bk:TonePoints[bk:StimulusFrequency='250']/bk:StimulusLevel", ns);
                                                if (sub != null)
                                                    Aaudright.A250 = sub.InnerText;
                                                sub = xnright.SelectSingleNode("descendant::bk:TonePoints[bk:StimulusFrequency='500']/bk:StimulusLevel", ns);
                                                if (sub != null)
                                                    Aaudright.A500 = sub.InnerText;
                                                sub = xnright.SelectSingleNode("descendant::bk:TonePoints[bk:StimulusFrequency='750']/bk:StimulusLevel", ns);
                                                if (sub != null)
                                                    Aaudright.A750 = sub.InnerText;
                                                sub = xnright.SelectSingleNode("descendant::bk:TonePoints[bk:StimulusFrequency='1000']/bk:StimulusLevel", ns);
                                                if (sub != null)
                                                    Aaudright.A1000 = sub.InnerText;
                                                sub = xnright.SelectSingleNode("descendant::bk:TonePoints[bk:StimulusFrequency='1500']/bk:StimulusLevel", ns);
                                                if (sub != null)
                                                    Aaudright.A1500 = sub.InnerText;
                                                sub = xnright.SelectSingleNode("descendant::bk:TonePoints[bk:StimulusFrequency='2000']/bk:StimulusLevel", ns);
                                                if (sub != null)
                                                    Aaudright.A2000 = sub.InnerText;
                                                sub = xnright.SelectSingleNode("descendant::bk:TonePoints[bk:StimulusFrequency='3000']/bk:StimulusLevel", ns);
                                                if (sub != null)
                                                    Aaudright.A3000 = sub.InnerText;
                                                sub = xnright.SelectSingleNode("descendant::bk:TonePoints[bk:StimulusFrequency='4000']/bk:StimulusLevel", ns);
                                                if (sub != null)
                                                    Aaudright.A4000 = sub.InnerText;
                                                sub = xnright.SelectSingleNode("descendant::bk:TonePoints[bk:StimulusFrequency='6000']/bk:StimulusLevel", ns);
                                                if (sub != null)
                                                    Aaudright.A6000 = sub.InnerText;
                                                sub = xnright.SelectSingleNode("descendant::bk:TonePoints[bk:StimulusFrequency='8000']/bk:StimulusLevel", ns);
                                                if (sub != null)
                                                    Aaudright.A8000 = sub.InnerText;

                                                // The ear object is attached only after all eleven
                                                // lookups, so a left or right key always holds the
                                                // ear's complete set of found points.
                                                Aaud.right = Aaudright;
                                            }

                                            if (xnleft != null)
                                            {
                                                XmlNode sub = null;

                                                sub = xnleft.SelectSingleNode("descendant::bk:TonePoints[bk:StimulusFrequency='125']/bk:StimulusLevel", ns);
                                                if (sub != null)
                                                    Aaudleft.A125 = sub.InnerText;
                                                sub = xnleft.SelectSingleNode("descendant::bk:TonePoints[bk:StimulusFrequency='250']/bk:StimulusLevel", ns);
                                                if (sub != null)
                                                    Aaudleft.A250 = sub.InnerText;
                                                sub = xnleft.SelectSingleNode("descendant::bk:TonePoints[bk:StimulusFrequency='500']/bk:StimulusLevel", ns);
                                                if (sub != null)
                                                    Aaudleft.A500 = sub.InnerText;
                                                sub = xnleft.SelectSingleNode("descendant::bk:TonePoints[bk:StimulusFrequency='750']/bk:StimulusLevel", ns);
                                                if (sub != null)
                                                    Aaudleft.A750 = sub.InnerText;
                                                sub = xnleft.SelectSingleNode("descendant::bk:TonePoints[bk:StimulusFrequency='1000']/bk:StimulusLevel", ns);
                                                if (sub != null)
                                                    Aaudleft.A1000 = sub.InnerText;
                                                sub = xnleft.SelectSingleNode("descendant::bk:TonePoints[bk:StimulusFrequency='1500']/bk:StimulusLevel", ns);
                                                if (sub != null)
                                                    Aaudleft.A1500 = sub.InnerText;
                                                sub = xnleft.SelectSingleNode("descendant::bk:TonePoints[bk:StimulusFrequency='2000']/bk:StimulusLevel", ns);
                                                if (sub != null)
                                                    Aaudleft.A2000 = sub.InnerText;
                                                sub = xnleft.SelectSingleNode("descendant::bk:TonePoints[bk:StimulusFrequency='3000']/bk:StimulusLevel", ns);
                                                if (sub != null)
                                                    Aaudleft.A3000 = sub.InnerText;
                                                sub = xnleft.SelectSingleNode("descendant::bk:TonePoints[bk:StimulusFrequency='4000']/bk:StimulusLevel", ns);
                                                if (sub != null)
                                                    Aaudleft.A4000 = sub.InnerText;
                                                sub = xnleft.SelectSingleNode("descendant::bk:TonePoints[bk:StimulusFrequency='6000']/bk:StimulusLevel", ns);
                                                if (sub != null)
                                                    Aaudleft.A6000 = sub.InnerText;
                                                sub = xnleft.SelectSingleNode("descendant::bk:TonePoints[bk:StimulusFrequency='8000']/bk:StimulusLevel", ns);
                                                if (sub != null)
                                                    Aaudleft.A8000 = sub.InnerText;

                                                Aaud.left = Aaudleft;
                                            }

                                            // Set only when loading and querying succeed. The
                                            // catch below swallows any failure, so such an action
                                            // keeps its other fields and has no data.
                                            action.data = Aaud;

                                            // The temporary file is removed after a successful
                                            // parse.
                                            if (File.Exists(ppathaudlist))
                                            {
                                                File.Delete(ppathaudlist);
                                            }
                                        }
                                        catch (Exception ex1) { ex1.ToString(); }
                                    }

                                    // Each action is added after its data, if any, has been set.
                                    actions.Add(action);
                                }
                                sessions.Add(session);
                            }/**end for all sessions**/
                            // The success flag here is a JSON boolean, unlike the 0/1 integers
                            // returned by AddFitAction and ModFitAction.
                            string publicString = new JObject(new JProperty("success",true), new JProperty("msg", pati)).ToString();
                            return publicString;
                        }
                        else
                        {
                            string publicString = new JObject(new JProperty("success", false)).ToString();
                            return publicString;
                        }
                    }
                    catch (Exception ex) 
                    {
                        string publicString = new JObject(new JProperty("success", false),new JProperty("msg", ex.ToString())).ToString();
                        return publicString;
                    }
                }/*无客户被选中*/
                else
                {
                    // enRes is the out value from SetPatientByInfo and is only checked when it
                    // returned false: -1 gives "NoSelected", every other value "ClientOpened".
                    if (enRes == -1) 
                    {
                        string publicString = new JObject(new JProperty("success", false), new JProperty("msg", "NoSelected")).ToString();
                        return publicString;
                    }
                    else 
                    {
                        string publicString = new JObject(new JProperty("success", false), new JProperty("msg", "ClientOpened")).ToString();
                        return publicString;
                    }
                }             
            }
            catch(Exception ex) 
            {
                string publicString = new JObject(new JProperty("success", false), new JProperty("msg", ex.ToString())).ToString();
                return publicString;
            }
        }

        /// <summary>
        /// Returns the same JSON shape as SelectClient's success path for the patient already set
        /// on moduleAPI, without asking the user to choose. It returns {"success":false} when there
        /// is no current patient, and the exception text as msg on any failure.
        /// </summary>
        public string GetClientData()
        {
            try
            {
                // No SetPatientByInfo call is made here, so this only reports a patient chosen
                // earlier through SelectClient or set during the Noah connection.
                if (moduleAPI != null && moduleAPI.CurrentPatient != null)
                {
                    dynamic pati = new JObject();
                    pati.id = moduleAPI.CurrentPatient.Id;
                    pati.firstname = moduleAPI.CurrentPatient.FirstName;
                    pati.lastname = moduleAPI.CurrentPatient.LastName;
                    pati.number = moduleAPI.CurrentPatient.Number;
                    pati.birthday = moduleAPI.CurrentPatient.BirthDate;
                    pati.gender = moduleAPI.CurrentPatient.Gender;

                    JArray sessions = new JArray();
                    pati.sessions = sessions;

                    // The session and action loop repeats SelectClient's, including the session
                    // date format, so a change to the JSON layout has to be made in both methods.
                    foreach (Session ses in moduleAPI.CurrentPatient.Sessions)
                    {
                        dynamic session = new JObject();
                        session.createdate = ses.CreateDate.ToShortDateString();

                        JArray actions = new JArray();
                        session.actions = actions;

                        foreach (Himsa.Noah.Modules.Action act in ses.Actions)
                        {
                            dynamic action = new JObject();
                            action.id = act.Id;
                            action.desc = act.Description;
                            action.datatype_code = act.DataType.Code;
                            action.datatype_format = act.DataType.Format;
                            action.datatype_formatext = act.DataType.FormatExt;
                            action.actiongroup = act.ActionGroup;
                            action.createdate = act.CreateDate;
                            action.lastmodifiedDate = act.LastModifiedDate;
                            // Public data from code 133 actions, the ones AddFitAction creates, is
                            // returned as UTF-8 text; empty buffers add no data field.
                            if (act.DataType.Code == 133)
                            {
                                byte[] bufpubd = act.GetPublicData();
                                if (bufpubd.Length > 0)
                                {
                                    action.data = Encoding.UTF8.GetString(bufpubd);
                                }
                            }
                            // The code 1, format 500 audiogram branch uses the same temporary
                            // Audiogram.xml path as SelectClient, so the two methods must not run
                            // at the same time.
                            if (act.DataType.Code == 1
                                && act.DataType.Format == 500)
                            {
                                dynamic Aaud = new JObject();

                                dynamic Aaudright = new JObject();
                                dynamic Aaudleft = new JObject();

                                // The bytes come from the action's public data and are written out
                                // before XmlDocument loads them from disk.
                                byte[] bufpubd = act.GetPublicData();
                                string ppathaudlist = "Audiogram.xml";
                                if (File.Exists(ppathaudlist))
                                {
                                    File.Delete(ppathaudlist);
                                }
                                FileStream fs = new FileStream(ppathaudlist, FileMode.CreateNew);
                                BinaryWriter w = new BinaryWriter(fs);
                                for (int rb = 0; rb < bufpubd.Length; rb++)
                                {
                                    w.Write(bufpubd[rb]);
                                }
                                w.Close();
                                fs.Close();

                                XmlDocument dochref = new XmlDocument();
                                dochref.XmlResolver = null;
                                try
                                {
                                    dochref.Load(ppathaudlist);
                                    XmlElement root = dochref.DocumentElement;
                                    XmlNamespaceManager ns = new XmlNamespaceManager(dochref.NameTable);
                                    ns.AddNamespace("bk", "http://www.himsa.com/Measurement/Audiogram");
                                    XmlNode xnright = null;
                                    XmlNode xnleft = null;

                                    // The air-conduction ear is preferred, and the insert-phone
                                    // audiogram is used only when the air-conduction node is
                                    // missing for that ear.
                                    xnright = root.SelectSingleNode("descendant::bk:ToneThresholdAudiogram[bk:AudMeasurementConditions/bk:StimulusSignalOutput='AirConductorRight']", ns);
                                    xnleft = root.SelectSingleNode("descendant::bk:ToneThresholdAudiogram[bk:AudMeasurementConditions/bk:StimulusSignalOutput='AirConductorLeft']", ns);
                                    if (xnright == null) xnright = root.SelectSingleNode("descendant::bk:ToneThresholdAudiogram[bk:AudMeasurementConditions/bk:StimulusSignalOutput='InsertPhoneRight']", ns);
                                    if (xnleft == null) xnleft = root.SelectSingleNode("descendant::bk:ToneThresholdAudiogram[bk:AudMeasurementConditions/bk:StimulusSignalOutput='InsertPhoneLeft']", ns);
                                    // Frequencies that are absent give no key, so callers must
                                    // treat every A-prefixed key as optional.
                                    if (xnright != null)
                                    {
                                        XmlNode sub = null;

                                        sub = xnright.SelectSingleNode("descendant::bk:TonePoints[bk:StimulusFrequency='125']/bk:StimulusLevel", ns);
                                        if (sub != null)
                                            Aaudright.A125 = sub.InnerText;
                                        sub = xnright.SelectSingleNode("descendant::bk:TonePoints[bk:StimulusFrequency='250']/bk:StimulusLevel", ns);
                                        if (sub != null)
                                            Aaudright.A250 = sub.InnerText;
                                        sub = xnright.SelectSingleNode("descendant::bk:TonePoints[bk:StimulusFrequency='500']/bk:StimulusLevel", ns);
                                        if (sub != null)
                                            Aaudright.A500 = sub.InnerText;
                                        sub = xnright.SelectSingleNode("descendant::bk:TonePoints[bk:StimulusFrequency='750']/bk:StimulusLevel", ns);
                                        if (sub != null)
                                            Aaudright.A750 = sub.InnerText;
                                        sub = xnright.SelectSingleNode("descendant::bk:TonePoints[bk:StimulusFrequency='1000']/bk:StimulusLevel", ns);
                                        if (sub != null)
                                            Aaudright.A1000 = sub.InnerText;
                                        sub = xnright.SelectSingleNode("descendant::bk:TonePoints[bk:StimulusFrequency='1500']/bk:StimulusLevel", ns);
                                        if (sub != null)
                                            Aaudright.A1500 = sub.InnerText;
                                        sub = xnright.SelectSingleNode("descendant::bk:TonePoints[bk:StimulusFrequency='2000']/bk:StimulusLevel", ns);
                                        if (sub != null)
                                            Aaudright.A2000 = sub.InnerText;
                                        sub = xnright.SelectSingleNode("descendant::bk:TonePoints[bk:StimulusFrequency='3000']/bk:StimulusLevel", ns);
                                        if (sub != null)
                                            Aaudright.A3000 = sub.InnerText;
                                        sub = xnright.SelectSingleNode("descendant::bk:TonePoints[bk:StimulusFrequency='4000']/bk:StimulusLevel", ns);
                                        if (sub != null)
                                            Aaudright.A4000 = sub.InnerText;
                                        sub = xnright.SelectSingleNode("descendant::bk:TonePoints[bk:StimulusFrequency='6000']/bk:StimulusLevel", ns);
                                        if (sub != null)
                                            Aaudright.A6000 = sub.InnerText;
                                        sub = xnright.SelectSingleNode("descendant::bk:TonePoints[bk:StimulusFrequency='8000']/bk:StimulusLevel", ns);
                                        if (sub != null)
                                            Aaudright.A8000 = sub.InnerText;

                                        Aaud.right = Aaudright;
                                    }

                                    if (xnleft != null)
                                    {
                                        XmlNode sub = null;

                                        sub = xnleft.SelectSingleNode("descendant::bk:TonePoints[bk:StimulusFrequency='125']/bk:StimulusLevel", ns);
                                        if (sub != null)
                                            Aaudleft.A125 = sub.InnerText;
                                        sub = xnleft.SelectSingleNode("descendant::bk:TonePoints[bk:StimulusFrequency='250']/bk:StimulusLevel", ns);
                                        if (sub != null)
                                            Aaudleft.A250 = sub.InnerText;
                                        sub = xnleft.SelectSingleNode("descendant::bk:TonePoints[bk:StimulusFrequency='500']/bk:StimulusLevel", ns);
                                        if (sub != null)
                                            Aaudleft.A500 = sub.InnerText;
                                        sub = xnleft.SelectSingleNode("descendant::bk:TonePoints[bk:StimulusFrequency='750']/bk:StimulusLevel", ns);
                                        if (sub != null)
                                            Aaudleft.A750 = sub.InnerText;
                                        sub = xnleft.SelectSingleNode("descendant::bk:TonePoints[bk:StimulusFrequency='1000']/bk:StimulusLevel", ns);
                                        if (sub != null)
                                            Aaudleft.A1000 = sub.InnerText;
                                        sub = xnleft.SelectSingleNode("descendant::bk:TonePoints[bk:StimulusFrequency='1500']/bk:StimulusLevel", ns);
                                        if (sub != null)
                                            Aaudleft.A1500 = sub.InnerText;
                                        sub = xnleft.SelectSingleNode("descendant::bk:TonePoints[bk:StimulusFrequency='2000']/bk:StimulusLevel", ns);
                                        if (sub != null)
                                            Aaudleft.A2000 = sub.InnerText;
                                        sub = xnleft.SelectSingleNode("descendant::bk:TonePoints[bk:StimulusFrequency='3000']/bk:StimulusLevel", ns);
                                        if (sub != null)
                                            Aaudleft.A3000 = sub.InnerText;
                                        sub = xnleft.SelectSingleNode("descendant::bk:TonePoints[bk:StimulusFrequency='4000']/bk:StimulusLevel", ns);
                                        if (sub != null)
                                            Aaudleft.A4000 = sub.InnerText;
                                        sub = xnleft.SelectSingleNode("descendant::bk:TonePoints[bk:StimulusFrequency='6000']/bk:StimulusLevel", ns);
                                        if (sub != null)
                                            Aaudleft.A6000 = sub.InnerText;
                                        sub = xnleft.SelectSingleNode("descendant::bk:TonePoints[bk:StimulusFrequency='8000']/bk:StimulusLevel", ns);
                                        if (sub != null)
                                            Aaudleft.A8000 = sub.InnerText;

                                        Aaud.left = Aaudleft;
                                    }

                                    // When no ear matches, data is still set to an empty object,
                                    // as long as the file loaded without error.
                                    action.data = Aaud;

                                    if (File.Exists(ppathaudlist))
                                    {
                                        File.Delete(ppathaudlist);
                                    }
                                }
                                catch (Exception ex1) { ex1.ToString(); }
                            }

                            actions.Add(action);
                        }
                        sessions.Add(session);
                    }/**end for all sessions**/
                    // Same {"success":true,"msg":patient} shape as SelectClient.
                    string publicString = new JObject(new JProperty("success", true), new JProperty("msg", pati)).ToString();
                    return publicString;
                }
                else
                {
                    // Reached when CurrentPatient is null, for example before any patient has been
                    // chosen.
                    string publicString = new JObject(new JProperty("success", false)).ToString();
                    return publicString;
                }
            }
            catch (Exception ex)
            {
                string publicString = new JObject(new JProperty("success", false), new JProperty("msg", ex.ToString())).ToString();
                return publicString;
            }
        }

        //SAVE 

        /// <summary>
        /// 增加验配数据
        /// </summary>
        public string AddFitAction(string FitDesc,string FitPubData,string FitPriData)
        {
            // The current time becomes the new action's ActionGroup.
            DateTime actiondate = DateTime.Now;
            int actionId = 0;

            try
            {
                // Code 133, format 0, format extension 0 is the type that SelectClient and
                // GetClientData return as text and that LoadFitData and ModFitAction look up by
                // id.
                Himsa.Noah.Modules.Action action = new Himsa.Noah.Modules.Action()
                {
                    DataType = new Himsa.Noah.Modules.DataType { Code = 133, Format = 0, FormatExt = 0 },
                    Description =FitDesc,
                    ActionGroup = actiondate
                };
                // Both strings are stored as UTF-8 bytes; LoadFitData decodes the private part
                // with UTF-8 again, so the text comes back unchanged.
                byte[] pdpubdata = System.Text.Encoding.UTF8.GetBytes(FitPubData);
                byte[] pdpridata = System.Text.Encoding.UTF8.GetBytes(FitPriData);
                action.SetPublicData(pdpubdata);
                action.SetPrivateData(pdpridata);
                // Adds the action to the current session and keeps the id returned by Actions.Add.
                // That id is what LoadFitData and ModFitAction need later; any failure, such as no
                // current session, is caught below.
                actionId = moduleAPI.CurrentSession.Actions.Add(action);

                // Success is reported as 0 with the new action id as a string, e.g.
                // {"success":0,"msg":"57"}; a failure returns 1 with the exception text.
                string publicString = new JObject(new JProperty("success", 0), new JProperty("msg", Convert.ToString(actionId))).ToString();
                return publicString;
            }
            catch(Exception ex)
            {
                string publicString = new JObject(new JProperty("success", 1), new JProperty("msg", ex.ToString())).ToString();
                return publicString;
            }
        }

        /// <summary>
        /// 获取验配数据
        /// </summary>
        public string LoadFitData(int FitID)
        {
            // On success the result is the raw private data text, not JSON; it stays an empty
            // string when no action with FitID is found, and becomes a JSON error object only when
            // an exception is thrown.
            string dataString = "";
            try
            {
                // Searches every session of the current patient in order and stops at the first
                // action whose id matches.
                foreach (Session session in moduleAPI.CurrentPatient.Sessions)
                {
                    // The inner break leaves only the action loop, so this check at the top of the
                    // next session ends the outer loop once data has been found.
                    if (dataString != "") { break; }

                    foreach (Himsa.Noah.Modules.Action action in session.Actions)
                    {
                        // If the matching action's private data is empty, dataString stays empty
                        // and the search goes on through later sessions.
                        if (action.Id == FitID)
                        {
                            byte[] bufd = action.GetPrivateData();
                            // Decoded with UTF-8, matching how AddFitAction and ModFitAction
                            // encode the private data.
                            dataString = Encoding.UTF8.GetString(bufd);
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The error uses the same {"success":1,"msg":...} shape as AddFitAction; callers
                // can tell it apart from fit data only by its content.
                dataString = new JObject(new JProperty("success", 1), new JProperty("msg", ex.ToString())).ToString();
            }
            return dataString;
        }

        /// <summary>
        /// 修改验配数据
        /// </summary>
        public string ModFitAction(string FitDesc, string FitPubData, string FitPriData, int FitID)
        {
            // Starts empty and is set as soon as the action is found and updated; later sessions
            // are then skipped by the check at the top of the outer loop.
            string dataString = "";
            try
            {
                // Only actions of the current patient are searched, in session order, and only the
                // first action whose id matches is changed.
                foreach (Session session in moduleAPI.CurrentPatient.Sessions)
                {
                    if (dataString != "") { break; }

                    foreach (Himsa.Noah.Modules.Action action in session.Actions)
                    {
                        // Both public and private data are replaced; the description and data type
                        // stay as AddFitAction set them.
                        if (action.Id == FitID)
                        {
                            byte[] pdpubdata = Encoding.UTF8.GetBytes(FitPubData);
                            byte[] pdpridata = Encoding.UTF8.GetBytes(FitPriData);
                            action.SetPublicData(pdpubdata);
                            action.SetPrivateData(pdpridata);
                            // On success this returns {"success":0,"msg":FitID}, with the id
                            // echoed back as a string.
                            dataString = new JObject(new JProperty("success", 0), new JProperty("msg", Convert.ToString(FitID))).ToString();
                            break;
                        }
                    }

                }
                // An empty string after the loops means no action had FitID, and this becomes
                // {"success":1,"msg":"NotFound"}.
                if (dataString == "")
                {
                    dataString = new JObject(new JProperty("success", 1), new JProperty("msg", "NotFound")).ToString();
                }
            }
            catch (Exception ex) 
            {
                dataString = new JObject(new JProperty("success", 1), new JProperty("msg", ex.ToString())).ToString();
            }
            return dataString;
        }

        /// <summary>
        /// 增加验配构造（用不到）
        /// </summary>
        public void AddSession()
        {
        }

        /// <summary>
        /// Returns a constant string that does not depend on connection or patient state.
        /// </summary>
        public string getUser()
        {
            return "Hello, BribeTro!";
        }
    }
}
