/*
 * Moves registration details and company lists from an older installed version of the accounting
 * software into a version 14 setup, using an XML file as the hand-off between steps. The
 * Make*RegXML methods have the old registry exported to that XML (through the helper class or an
 * external exe) and load it into this instance's fields. The base-number methods then take the
 * version 14 serial from a local registration.dat or from a JSON web service, and write it back
 * into the XML. RegisterV14, RegisterDEMOV14 and AddCompaniesToV14 read the same XML again to
 * register the product, write registry values and add companies. Because every step reads and
 * overwrites the shared instance fields, results depend on the order of calls on one object.
 */
using System;
using System.IO;
using System.Xml.Linq;
using System.Diagnostics;
using System.Collections.Generic;
using System.Net;
using System.Net.Security;
using System.Management;
using Microsoft.Win32;
using Pedl;
using Newtonsoft.Json;
using PastelCompanies.scsJService;
using System.Collections.Specialized;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Text;


namespace PastelCompanies
{
    /// <summary>
    /// One instance carries registration state between calls: most public methods start by
    /// reloading the fields from the XML, and later steps read what earlier ones left behind.
    /// Errors are mostly logged to the event log and turned into empty or pipe-delimited error
    /// strings rather than thrown.
    /// </summary>
    public class CompaniesClass
    {

        /// <summary>
        /// One company to write to the registration server. GetCompaniesToActivateFromXML fills
        /// UNCPath and CompanyPath with the same path.
        /// </summary>
        struct PasV14Companies
        {
            public string CompanyID;
            public string Description;
            public string UNCPath;
            public string CompanyPath;
            public string ServerName;
        }

        /// <summary>
        /// These are passed unchanged to every helper call in this class that reads or writes
        /// registration data (GetRegInfoFromRegFile, RegNewVersion, WriteCompanyFile).
        /// </summary>
        const string RegParm1 = "<REG_PARM_1>";
        const string RegParm2 = "<REG_PARM_2>";
        /// <summary>
        /// Base address of the JSON registration service. It is read once from the "servurl" app
        /// setting and falls back to the built-in address when that key is absent. The GetRegSerial
        /// and UpdateRegSerial paths are appended as path segments.
        /// </summary>
        static readonly string servurl = System.Configuration.ConfigurationManager.AppSettings["servurl"] ?? "https://connectedservices.vendor.example/serv/jservices.svc";

        /// <summary>
        /// Registration state loaded by GetRegValuesFromXML. It stays on the instance between
        /// calls, so a field that the XML does not overwrite keeps the value from an earlier call.
        /// </summary>
        string AddOnModules = string.Empty;
        string V12BaseNumber = string.Empty;
        string V14BaseNumber = string.Empty;
        string RegisteredName = string.Empty;
        string CountryCode = string.Empty;
        string RegCustomerCode = string.Empty;
        string V14RegPath = string.Empty;
        DateTime ExpireDate = new DateTime();
        string Modules = string.Empty;
        string RegPinCode = string.Empty;
        string V12AuthCode = string.Empty;
        string ServerID = string.Empty;
        string ServerName = string.Empty;
        short DatabaseVersion;
        short NoCompaniesCode;
        short NoUsersCode;
        short NumPOSUsers;
        string RegProxyUser = string.Empty;
        string RegProxyPassword = string.Empty;
        string PasVersion = string.Empty;

        /// <summary>
        /// Numeric form of RegPinCode. RegisterV14 and RegisterDEMOV14 set it before registering,
        /// and Convert.ToInt32 throws on a non-numeric PIN.
        /// </summary>
        int PinCode;

        #region *** DLL Imports ***
        /// <summary>
        /// The window handle is returned as an int. It is 0 when no window matches, which
        /// ActivateWindow treats as not found.
        /// </summary>
        [DllImport("User32.dll")]
        private static extern int FindWindow(string ClassName, string WindowName);

        [DllImport("user32.dll")]
        private static extern IntPtr SetForegroundWindow(int hWnd);

        /// <summary>
        /// nCmdShow takes the standard Win32 ShowWindow codes. This class uses 11 (force minimize)
        /// and 9 (restore).
        /// </summary>
        [DllImport("user32.DLL")]
        private static extern bool ShowWindowAsync(int hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        private static extern bool IsIconic(int hWnd);

        #endregion
        static CompaniesClass()
        {
            // Sets a process-wide callback that accepts a server certificate only when
            // sslPolicyErrors is None. It runs once before the first use of the class and affects
            // every HTTPS request in the process, not just this class's.
            ServicePointManager.ServerCertificateValidationCallback = (s, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Convert V12 Registry to XML
        /// </summary>
        public string MakeV12RegXML(string PastelV12Path, string PastelV14RegPath, string PastelStyle, string XmlFile, string PastelV14AppPath, string ProxyUser, string ProxyPassword)
        {
            // retXml is normally a ten-field pipe string: V12 base, name, PIN, an always-empty
            // slot, server name, server ID, customer code, version, V14 base, error text.
            string strErr = string.Empty, retXml;
            try
            {

                // The helper writes the exported XML and returns a path. Anything other than
                // XmlFile is treated as failure and returned unchanged to the caller.
                string XmlFilePath = new PastelVb6InstHelper.PastelClass()
                .ConvertV12RegToXML(PastelV12Path, PastelStyle, XmlFile, Environment.MachineName, PastelV14AppPath);
                if (XmlFilePath.Equals(XmlFile) && File.Exists(XmlFile))
                {
                    // Loading the XML first fills V12BaseNumber and the other fields that the
                    // base-number lookup and the return string depend on.
                    GetRegValuesFromXML(XmlFile);
                    // These are assigned after the load on purpose: GetRegValuesFromXML would
                    // otherwise replace them with the proxy stored in the XML, and the caller's
                    // values must win.
                    RegProxyUser = ProxyUser;
                    RegProxyPassword = ProxyPassword;
                    // Stores the proxy, with the password encoded, in the XML, so later calls that
                    // reload the file (such as GetV14BaseNumberWebSvr) use the same credentials.
                    AddProxyToXML(XmlFile, ProxyUser, ProxyPassword);
                    // "AuthRequired" and "No" are the strings CanConnectToWeb returns when the web
                    // cannot be reached without more credentials. The version 14 lookup is skipped
                    // and the ten-field string is returned with an empty V14 slot.
                    if (ProxyPassword.Equals("AuthRequired") || ProxyPassword.Equals("No"))
                        V14BaseNumber = string.Empty;
                    else
                        V14BaseNumber = GetV14BaseNumber(XmlFile, PastelStyle, PastelV14RegPath);
                    // GetV14BaseNumber returns a whole composite string, not just a serial. The
                    // file path gives "V12base|helper fields|" and the web path gives the
                    // ten-field string, even on a service error. So V14BaseNumber is empty only
                    // when both lookups threw.
                    if (V14BaseNumber == string.Empty)
                        retXml = string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}",this.V12BaseNumber , this.RegisteredName, this.RegPinCode, string.Empty, this.ServerName, this.ServerID, this.RegCustomerCode, this.PasVersion, this.V14BaseNumber, strErr);
                    else
                        retXml = this.V14BaseNumber;
                    // When a lookup succeeded, the caller receives that composite string as it is,
                    // so its layout depends on which source answered.
                    return retXml;
                }
                return XmlFilePath;
            }
            catch (Exception Ex)
            {
                this.LogError(Ex.ToString());
                // On any exception all data slots are empty and the tenth carries the exception
                // message, keeping the ten-field shape callers split on.
                retXml = string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}", string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, Ex.Message);
                return retXml;
            }
        }

        /// <summary>
        /// Convert V11 Registry to XML
        /// </summary>
        public string MakeV11RegXML(string PastelV11Path, string PastelV14RegPath, string PastelStyle, string XmlFile, string PastelV14AppPath, string ProxyUser, string ProxyPassword)
        {
            // Same contract as MakeV12RegXML, except that no proxy is stored and no version 14
            // lookup is made.
            string strErr = string.Empty;
            try
            {

                string XmlFilePath = new PastelVb6InstHelper.PastelClass()
                    .ConvertV11RegToXML(PastelV11Path, PastelStyle, XmlFile, Environment.MachineName, PastelV14AppPath);
                if (XmlFilePath.Equals(XmlFile) && File.Exists(XmlFile))
                {
                    // Slot 8 carries whatever V14BaseNumber the XML held. If the XML has no
                    // V14BaseNumber element, it carries the value left on this instance by an
                    // earlier call.
                    GetRegValuesFromXML(XmlFile);
                    return string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}", V12BaseNumber, RegisteredName, RegPinCode, string.Empty, ServerName, ServerID, RegCustomerCode, PasVersion, V14BaseNumber, strErr);
                }
                return XmlFilePath;
            }
            catch (Exception Ex)
            {
                LogError(Ex.ToString());
                return string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}", string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, Ex.Message);
            }
        }

        /// <summary>
        /// Convert V10 Registry to XML
        /// </summary>
        public string MakeV10RegXML(string PastelV10Path, string PastelV14RegPath, string PastelStyle, string XmlFile, string PastelV14AppPath, string exepath)
        {
            // Runs an external exporter instead of the helper class, then reads the XML it is
            // expected to write.
            string strErr = string.Empty;
            try
            {
                // The argument order is source path, then "/style /xml /MACHINE /apppath", each
                // after the first prefixed with "/". The machine name is upper-cased, and the
                // process runs hidden in the exe's own directory.
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    Arguments = string.Format("{0} /{1} /{2} /{3} /{4}",
                        PastelV10Path, PastelStyle, XmlFile, Environment.MachineName.ToUpper(), PastelV14AppPath),
                    FileName = exepath,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    WorkingDirectory = Path.GetDirectoryName(exepath)
                };

                using (Process exeProcess = Process.Start(startInfo))
                {
                    // Blocks with no timeout until the exporter exits. Its exit code is not
                    // checked, so success is judged only by the XML file existing.
                    exeProcess.WaitForExit();
                }
                // XmlFilePath is set to XmlFile, so in the next test only File.Exists decides.
                // When the file is missing, the bare path is returned instead of the ten-field
                // string.
                string XmlFilePath = XmlFile;
                if (XmlFilePath.Equals(XmlFile) && File.Exists(XmlFile))
                {
                    GetRegValuesFromXML(XmlFile);
                    return string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}", this.V12BaseNumber, this.RegisteredName, this.RegPinCode, string.Empty, this.ServerName, this.ServerID, this.RegCustomerCode, this.PasVersion, this.V14BaseNumber, strErr);
                }
                return XmlFilePath;
            }
            catch (Exception Ex)
            {
                this.LogError(Ex.ToString());
                return string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}", string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, Ex.Message);
            }
        }

        /// <summary>
        /// Convert V9 Registry to XML
        /// </summary>
        public string MakeV9RegXML(string PastelV9Path, string PastelV14RegPath, string PastelStyle, string XmlFile, string PastelV14AppPath, string exepath)
        {
            // Same flow as MakeV10RegXML, with the version 9 source path as the first argument.
            string strErr = string.Empty;
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    Arguments = string.Format("{0} /{1} /{2} /{3} /{4}",
                        PastelV9Path, PastelStyle, XmlFile, Environment.MachineName.ToUpper(), PastelV14AppPath),
                    FileName = exepath,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    WorkingDirectory = Path.GetDirectoryName(exepath)
                };

                using (Process exeProcess = Process.Start(startInfo))
                {
                    exeProcess.WaitForExit();
                }
                string XmlFilePath = XmlFile;
                if (XmlFilePath.Equals(XmlFile) && File.Exists(XmlFile))
                {
                    GetRegValuesFromXML(XmlFile);
                    return string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}", this.V12BaseNumber, this.RegisteredName, this.RegPinCode, string.Empty, this.ServerName, this.ServerID, this.RegCustomerCode, this.PasVersion, this.V14BaseNumber, strErr);
                }
                return XmlFilePath;
            }
            catch (Exception Ex)
            {
                this.LogError(Ex.ToString());
                return string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}", string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, Ex.Message);
            }
        }

        /// <summary>
        /// Get V14 Base Number. Try geting vlue from registration.dat file. 
        /// If this registration.dat file is not found on the files system the web service will be called.
        /// The ProxyCredentials are read from the Xml file and to set proxy credentials on the WebClient object.
        /// </summary>
        public string GetV14BaseNumber(string XmlFile, string PastelStyle, string V14RegDir)
        {
            // Prefers the local registration.dat and falls back to the web service. The throw when
            // the file is missing is what sends control into the fallback.
            try
            {
                string strRegFile = Path.Combine(V14RegDir, "registration.dat");
                if (File.Exists(strRegFile))
                    return GetV14BaseNumberFile(V14RegDir, PastelStyle, XmlFile);
                else
                    throw new Exception("Registration.dat not found.");
            }
            catch (Exception)
            {
                // Also reached when GetV14BaseNumberFile fails for any reason, since it rethrows
                // every error as "Registration file empty".
                try
                {
                    return GetV14BaseNumberWebSvr(XmlFile, PastelStyle);
                }
                catch (Exception ex)
                {
                    LogError(ex.ToString());
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Web service call to get valid V14 Base number.
        /// The ProxyCredentials are read from the Xml file and to set proxy credentials on the WebClient object.
        /// </summary>
        public string CheckV14BaseNumberWebSvr(string XmlFile, string thisV12BaseNumber, string PastelStyle)
        {
            // Unlike GetV14BaseNumberWebSvr, the V12 base number comes from the caller. It is also
            // written back into the XML's BaseNumber element on success.
            try
            {
                string strErr = string.Empty;
                // An empty base number or a missing XML yields a ten-field string with only slot 0
                // and the error slot filled. A null base number throws and ends in the catch,
                // which returns an empty string.
                if (thisV12BaseNumber.Length > 0 && File.Exists(XmlFile))
                {
                    GetRegValuesFromXML(XmlFile);

                    string ProductID = string.Empty;
                    // The product ID sent to the service depends only on whether the style string
                    // contains "XPRESS". The same test selects module 951 or 950 elsewhere.
                    if (PastelStyle.Contains("XPRESS"))
                    {
                        ProductID = "14";
                    }
                    else
                    {
                        ProductID = "13";
                    }

                    // CheckV14RegInfo returns the serial, an empty string, or "Error : ..." text.
                    // The result is stored straight into the shared field before being checked.
                    V14BaseNumber = CheckV14RegInfo(ProductID, thisV12BaseNumber, RegPinCode);

                    // Example: a reply of "Error : timeout" moves that text to strErr (slot 9) and
                    // clears slot 8. An empty reply clears both slots, so the caller sees no
                    // serial and no error text.
                    if (V14BaseNumber.StartsWith("Error") || V14BaseNumber.Length == 0)
                    {
                        strErr = this.V14BaseNumber;
                        this.V14BaseNumber = string.Empty;
                    }
                    else
                    {
                        // Only a successful serial is saved: it creates the V14BaseNumber element
                        // if needed, otherwise overwrites it. This assumes the BaseNumber element
                        // already exists.
                        XDocument xmlDoc = XDocument.Load(XmlFile);
                        XElement regInfoElement = xmlDoc.Element("PastelV12").Element("RegInfo");
                        if (regInfoElement.Element("V14BaseNumber") == null)
                        {
                            regInfoElement.Add(new XElement("V14BaseNumber", V14BaseNumber));
                        }
                        else
                        {
                            regInfoElement.Element("V14BaseNumber").Value = V14BaseNumber;
                        }

                        regInfoElement.Element("BaseNumber").Value = thisV12BaseNumber;
                        xmlDoc.Save(XmlFile);
                    }
                    return string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}", thisV12BaseNumber, RegisteredName, RegPinCode, string.Empty, ServerName, ServerID, RegCustomerCode, PasVersion, V14BaseNumber, strErr);
                }
                else
                {
                    strErr = string.Format("Error : The xml file was not found, {0}.", XmlFile);
                    return string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}", thisV12BaseNumber, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, strErr);
                }
            }
            catch (Exception Ex)
            {
                LogError(Ex.ToString());
                return string.Empty;
            }
        }

        /// <summary>
        /// Web service call to get valid V14 Base number.
        /// The ProxyCredentials are read from the Xml file and to set proxy credentials on the WebClient object.
        /// </summary>
        public string GetV14BaseNumberWebSvr(string XmlFile, string PastelStyle)
        {
            // Same flow as CheckV14BaseNumberWebSvr, but it uses the V12BaseNumber loaded from the
            // XML. A missing XML leaves whatever V12BaseNumber the instance already held in slot
            // 0.
            try
            {
                string strErr = string.Empty;

                if (File.Exists(XmlFile))
                {
                    string ProductID = string.Empty;
                    GetRegValuesFromXML(XmlFile);
                    if (PastelStyle.Contains("XPRESS"))
                    {
                        ProductID = "14";
                    }
                    else
                    {
                        ProductID = "13";
                    }

                    // RegPinCode and V12BaseNumber come from the load just above, so the XML must
                    // already contain RegInfo.
                    V14BaseNumber = CheckV14RegInfo(ProductID, V12BaseNumber, RegPinCode);

                    if (V14BaseNumber.StartsWith("Error") || V14BaseNumber.Length == 0)
                    {
                        strErr = this.V14BaseNumber;
                        this.V14BaseNumber = string.Empty;
                    }
                    else
                    {
                        XDocument xmlDoc = XDocument.Load(XmlFile);
                        XElement regInfoElement = xmlDoc.Element("PastelV12").Element("RegInfo");
                        if (regInfoElement.Element("V14BaseNumber") == null)
                        {
                            regInfoElement.Add(new XElement("V14BaseNumber", V14BaseNumber));
                        }
                        else
                        {
                            regInfoElement.Element("V14BaseNumber").Value = V14BaseNumber;
                        }

                        // Rewrites BaseNumber with the value just read from the same file, which
                        // leaves it as it was.
                        regInfoElement.Element("BaseNumber").Value = V12BaseNumber;
                        xmlDoc.Save(XmlFile);
                    }
                    // The error text, if any, goes in slot 9 and the serial in slot 8. Slot 3 is
                    // always empty.
                    return string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}", V12BaseNumber, RegisteredName, RegPinCode, string.Empty, ServerName, ServerID, RegCustomerCode, PasVersion, V14BaseNumber, strErr);
                }
                else
                {
                    strErr = string.Format("Error : The xml file was not found, {0}.", XmlFile);
                    return string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}", V12BaseNumber, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, strErr);

                }
            }
            catch (Exception Ex)
            {
                LogError(Ex.ToString());
                return string.Empty;
            }
        }

        /// <summary>
        /// Retrieve valid V14 Base Number from registration.dat file
        /// </summary>
        public string GetV14BaseNumberFile(string V14RegDir, string PastelStyle, string XmlFile)
        {
            // Reads the serial from registration.dat through the helper class and stores it in the
            // XML. Every failure surfaces as a single generic exception, which GetV14BaseNumber
            // uses as its cue to try the web.
            try
            {
                string strRegFile;
                strRegFile = Path.Combine(V14RegDir, "registration.dat");

                if (File.Exists(strRegFile))
                {
                    // 951 is chosen when the style contains "XPRESS", 950 otherwise, matching the
                    // product ID choice in the web-service methods.
                    short PasModule;
                    if (PastelStyle.Contains("XPRESS"))
                    {
                        PasModule = 951;
                    }
                    else
                    {
                        PasModule = 950;
                    }
                    string regInfo = new PastelVb6InstHelper.PastelClass()
                        .GetRegInfoFromRegFile(V14RegDir, PasModule, RegParm1, RegParm2);

                    // Loading the XML supplies the V12BaseNumber that is prefixed to the helper's
                    // result. If the XML is missing, the prefix is whatever value the instance
                    // already held.
                    if (File.Exists(XmlFile))
                        GetRegValuesFromXML(XmlFile);

                    // Example: helper result "a|b|c|d|e|f|g|h" becomes "V12|a|b|c|d|e|f|g|h|".
                    // After the split, index 7 is "g", the helper's seventh field. A result with
                    // fewer than seven fields throws IndexOutOfRange and lands in the catch.
                    regInfo = string.Format("{0}|{1}|",V12BaseNumber,regInfo);
                    string[] regFields = regInfo.Split('|');
                    V14BaseNumber = regFields[7];
                    // An empty serial is treated like a missing file, so the web-service fallback
                    // runs.
                    if (V14BaseNumber.Length == 0)
                    {
                        throw new Exception("V14 Base Serial Number not found.");
                    }

                    // XDocument.Load throws if the XML file is missing. That reaches the catch
                    // even though a serial was found.
                    XDocument xmlDoc = XDocument.Load(XmlFile);
                    XElement regInfoElement = xmlDoc.Element("PastelV12").Element("RegInfo");
                    if (regInfoElement.Element("V14BaseNumber") == null)
                    {
                        regInfoElement.Add(new XElement("V14BaseNumber", V14BaseNumber));
                    }
                    else
                    {
                        regInfoElement.Element("V14BaseNumber").Value = V14BaseNumber;
                    }
                    xmlDoc.Save(XmlFile);

                    // Returns the prefixed composite with its trailing pipe, not the bare serial,
                    // while the XML and the field hold only the serial.
                    return regInfo;
                }
                return string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}", string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, "Error : Registration.dat file not found.");

            }
            catch (Exception ex)
            {
                this.LogError(ex.ToString());
                // The original exception is logged but not passed on, so callers see only this
                // message.
                throw new Exception("Registration file empty");
            }
        }

        /// <summary>
        /// Executes wfpCompany14 exe
        /// </summary>
        public int RunwfpCompanyApp(string exepath, string xmlpath)
        {
            // Runs the company tool with the XML path quoted in a single "/xml=" argument and
            // blocks with no timeout until it exits.
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.Arguments = string.Format("/xml=\"{0}\"", xmlpath);
            startInfo.FileName = exepath;
            startInfo.CreateNoWindow = true;
            // Start the process with the info we specified.
            // Call WaitForExit and then the using statement will close.
            using (Process exeProcess = Process.Start(startInfo))
            {
                exeProcess.WaitForExit();

                // The tool's exit code is the only result. Interpreting it is left to the caller.
                return exeProcess.ExitCode;

            }
        }

        /// <summary>
        /// Executes PasCon14 exe
        /// </summary>
        public void RunConvertCompanyApp(string exepath, string filePath)
        {
            // Minimizes the two installer wizard windows so the converter window can come to the
            // front. A missing window gives handle 0, and the call does nothing visible.
            MinWondows("Sage Pastel Accounting Partner Version 14 - InstallShield Wizard");
            MinWondows("Sage Pastel Accounting Xpress Version 14 - InstallShield Wizard");

            // Each PasCon*.dat batch file is processed on its own and consumed: it is deleted and
            // rewritten only when it still has work.
            string[] batchList = Directory.GetFiles(filePath, "PasCon*.dat");

            foreach (string batchFile in batchList)
            {
                // Add unmounted drives to the list on items to convert
                bool addDrives = false;

                List<string> lines = new List<string>();
                using (StreamReader reader = new StreamReader(batchFile))
                {
                    lines.Add(reader.ReadLine());   // Source path

                    string myServerPath = reader.ReadLine();    // Destination path
                    lines.Add(myServerPath);

                    while (!reader.EndOfStream)
                    {
                        // Example: "C:\Data\CO1\" becomes "C:\Data\CO1" after GetFullPath and
                        // TrimEnd, so the company code is "CO1". Without trimming, GetFileName
                        // would return an empty string.
                        string thisLocDrive = Path.GetFullPath(reader.ReadLine()).TrimEnd(Path.DirectorySeparatorChar);
                        string thisCompanyCode = Path.GetFileName(thisLocDrive);

                        // Does the company already exist
                        if (!Directory.Exists(Path.Combine(myServerPath, thisCompanyCode)))
                        {
                            // Add the driver to the list
                            // Does the destination path exists
                            if (!Directory.Exists(myServerPath))
                            {
                                Directory.CreateDirectory(myServerPath);
                            }
                            // Only companies whose folder does not yet exist under the destination
                            // are kept. The destination directory is created the first time such a
                            // company is found.
                            lines.Add(thisLocDrive);
                            addDrives = true;
                        }

                    }
                }
                // The original file is deleted whether or not anything remains to convert, so a
                // file whose companies all exist is simply removed.
                File.Delete(batchFile);

                if (addDrives)
                {
                    // The rewritten file holds the two header lines plus only the companies not
                    // yet converted. It is then passed, quoted, to the converter.
                    File.WriteAllLines(batchFile, lines.ToArray());

                    ProcessStartInfo startInfo = new ProcessStartInfo();
                    startInfo.Arguments = string.Format("\"{0}\"", batchFile);
                    startInfo.FileName = exepath;
                    startInfo.CreateNoWindow = true;
                    startInfo.WindowStyle = ProcessWindowStyle.Normal;
                    startInfo.WorkingDirectory = Path.GetDirectoryName(exepath);

                    // Start the process with the info we specified.
                    // Call WaitForExit and then the using statement will close.
                    using (Process exeProcess = Process.Start(startInfo))
                    {
                        // Called right after Start, so the converter window may not exist yet. A
                        // missing window is only logged by bringToFront.
                        bringToFront("Pastel Data Conversion");
                        exeProcess.WaitForExit();
                    }
                }
            }
            // Once all batches finish, the installer wizard windows are brought back to the front.
            bringToFront("Sage Pastel Accounting Partner Version 14 - InstallShield Wizard");
            bringToFront("Sage Pastel Accounting Xpress Version 14 - InstallShield Wizard");
        }

        /// <summary>
        /// Update V14 Serial Number also update V12 Authorisation Code
        /// </summary>
        public void UpdateV14AuthCode(string thisBaseNumber, string thisPinCode, string thisAuthCode, int ProductID)
        {
            // Reports the generated authorization code to the service's UpdateRegSerial path. The
            // reply is ignored, and every error is only logged.
            try
            {
                // Values are inserted into the URL as raw path segments, in the order base number,
                // PIN, auth code, product ID.
                string Url = string.Format("{0}/UpdateRegSerial/{1}/{2}/{3}/{4}", servurl, thisBaseNumber, thisPinCode, thisAuthCode, ProductID);
                NetworkCredential ProxyCredentials = new NetworkCredential();
                if (RegProxyUser.Length > 0)
                {
                    if (RegProxyUser.Contains(@"\"))
                    {
                        string[] dmUser = RegProxyUser.Split(new char[] { '\\' });
                        ProxyCredentials.Domain = dmUser[0];
                        ProxyCredentials.UserName = dmUser[1];
                    }
                    else
                        ProxyCredentials.UserName = RegProxyUser;

                    ProxyCredentials.Password = RegProxyPassword;
                }
                else
                    ProxyCredentials = CredentialCache.DefaultNetworkCredentials;

                // SendRequestJSON catches its own errors and returns the message as text, so a
                // failed update here is recorded only by its log entry.
                SendRequestJSON(Url, "GET", "application/json; charset=utf-8", null, null, ProxyCredentials);
            }
            catch (Exception ex)
            {
                LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Brings the given window to the front.
        /// </summary>
        public void bringToFront(string windowName)
        {
            try
            {
                // An empty class name becomes null in GetWindowHandle, so the search matches by
                // title alone.
                int hTarget = GetWindowHandle(string.Empty, windowName);
                // ActivateWindow returns -1 only when no window had this exact title.
                if (ActivateWindow(hTarget) == -1)
                {
                    this.LogError("Convert not found.");
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Minimizes the given window.
        /// </summary>
        public void MinWondows(string windowName)
        {
            try
            {
                int hTarget = GetWindowHandle(string.Empty, windowName);
                // 11 is the Win32 force-minimize command. A zero handle from a failed lookup makes
                // the call fail quietly.
                ShowWindowAsync(hTarget, 11);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// Restores the window if it's minimized, then brings it to front
        public int ActivateWindow(int hWnd)
        {
            // FindWindow yields 0 when nothing matches, so any positive handle is treated as
            // found.
            if (hWnd > 0)
            {
                // A minimized window is restored (command 9) first, because bringing an iconic
                // window to the foreground would leave it minimized.
                if (IsIconic(hWnd))
                    ShowWindowAsync(hWnd, 9);

                SetForegroundWindow(hWnd);

                return hWnd;
            }
            return -1;
        }

        /// <summary>
        /// Lookup the target window handle.
        /// className represents the target window's class name,
        /// while windowName represents the target window's title
        /// If className = string.Empty, search for name only
        /// If windowName = string.Empty, search for class only
        /// </summary>
        public int GetWindowHandle(string className, string windowName)
        {
            // FindWindow treats a null argument as "match any", so an empty string here widens the
            // search instead of matching an empty class or title.
            className = className == string.Empty ? null : className;
            windowName = windowName == string.Empty ? null : windowName;

            return FindWindow(className, windowName);
        }

        /// <summary>
        /// Writes to the Application log under a fixed source and creates the source on first use.
        /// Creating it needs administrative rights, and every failure is swallowed so logging can
        /// never break the caller.
        /// </summary>
        private void LogError(string sEvent)
        {
            try
            {

                if (!EventLog.SourceExists("Test V14 Reg"))
                {
                    EventLog.CreateEventSource("Test V14 Reg", "Application");
                }

                // Each message is written twice: once with default settings (information), and
                // once as a Warning with event ID 234.
                EventLog.WriteEntry("Test V14 Reg", sEvent);
                EventLog.WriteEntry("Test V14 Reg", sEvent, EventLogEntryType.Warning, 234);
            }
            catch (Exception)
            {
            }
        }

        public string SelectPath(string StartRoot)
        {
            // Show the FolderBrowserDialog.
            FolderBrowserDialog folderBrowserDialog1 = new FolderBrowserDialog();
            // StartRoot is not applied. The dialog opens at its default location and does not
            // allow creating folders.
            folderBrowserDialog1.Description = "Select the network drive for Sage Pastel Accounting Version 14. This must be the path for the registration server.";
            folderBrowserDialog1.ShowNewFolderButton = false;
            // ShowDialog needs the calling thread to be STA, as with any Windows Forms common
            // dialog.
            if (folderBrowserDialog1.ShowDialog() == DialogResult.OK)
            {
                return folderBrowserDialog1.SelectedPath;
            }
            // Cancel or close returns an empty string, which callers can test for.
            return string.Empty;
        }

        /// <summary>
        /// Retrieve V14 serial number from web service
        /// </summary>
        private string CheckV14RegInfo(string ProductID, string thisBaseNumber, string thisPinCode)
        {
            // Returns the serial from the GetRegSerial reply, an empty string when the reply is
            // the JSON literal null, or "Error : " followed by the raw reply on any failure.
            string strRetInfo = string.Empty;
            try
            {
                // Product ID, base number and PIN go in as path segments, in that order.
                string Url = string.Format("{0}/GetRegSerial/{1}/{2}/{3}", servurl, ProductID, thisBaseNumber, thisPinCode);

                NetworkCredential ProxyCredentials = new NetworkCredential();
                if (RegProxyUser.Length > 0)
                {
                    if (RegProxyUser.Contains(@"\"))
                    {
                        string[] dmUser = RegProxyUser.Split(new char[] { '\\' });
                        ProxyCredentials.Domain = dmUser[0];
                        ProxyCredentials.UserName = dmUser[1];
                    }
                    else
                        ProxyCredentials.UserName = RegProxyUser;

                    ProxyCredentials.Password = RegProxyPassword;
                }
                else
                    ProxyCredentials = CredentialCache.DefaultNetworkCredentials;

                // On a transport error SendRequestJSON returns the exception message rather than
                // JSON. Deserializing that text throws, so it ends up in the "Error : ..." branch.
                strRetInfo = SendRequestJSON(Url, "GET", "application/json; charset=utf-8", null, null, ProxyCredentials);
                // The service answers "null" when no serial exists. This is mapped to empty, which
                // the callers treat the same as an error without text.
                if (strRetInfo.Equals("null"))
                    return string.Empty;

                Newtonsoft.Json.JsonSerializerSettings settings = new JsonSerializerSettings();
                settings.NullValueHandling = NullValueHandling.Ignore;

                RegSerial resObject = JsonConvert.DeserializeObject<RegSerial>(strRetInfo, settings);
                return resObject.SerialNo;
            }
            catch (Exception ex)
            {
                LogError(ex.ToString());
                // Example: a reply of "Unable to connect" comes back as "Error : Unable to
                // connect". The callers' StartsWith("Error") checks depend on this prefix.
                return string.Format("Error : {0}", strRetInfo);
            }
        }

        /// <summary>
        /// Http webrequest to retrieve reg info using web serveice call
        /// </summary>
        private string SendRequestJSON(string url, string method, string contentType, object PostData, NameValueCollection queryValues, NetworkCredential ProxyCredentials)
        {
            // Sends a GET or a method-specified upload through the system's default proxy and
            // decodes the reply as UTF-8. Every error is logged and its message returned as if it
            // were the body.
            try
            {
                Newtonsoft.Json.JsonSerializerSettings settings = new JsonSerializerSettings();
                settings.NullValueHandling = NullValueHandling.Ignore;
                settings.DateFormatHandling = DateFormatHandling.MicrosoftDateFormat;

                string postDataJSON = null;
                byte[] RetData = null;

                // Builds "?k1=v1&k2=v2" from the collection and trims the last "&". Values are
                // appended as given. Every call in this class passes null, so the URL stays
                // unchanged.
                if (queryValues != null && queryValues.Count > 0)
                {
                    url += "?";
                    foreach (string key in queryValues)
                        url = url + key + "=" + queryValues[key] + "&";

                    url = url.TrimEnd(new char[] { '&' });
                }

                WebClient webClient = new WebClient();
                // WebRequest.DefaultWebProxy is process-wide, so the credentials set on it below
                // also affect every other request that uses the default proxy, including
                // CanConnectToWeb's.
                webClient.Proxy = WebRequest.DefaultWebProxy;
                // CredentialCache.DefaultNetworkCredentials has an empty user name, so callers
                // that pass it and callers with no proxy user both end up using the logged-on
                // user's credentials.
                if (ProxyCredentials.UserName.Length == 0)
                    webClient.Proxy.Credentials = System.Net.CredentialCache.DefaultNetworkCredentials;
                else
                    webClient.Proxy.Credentials = ProxyCredentials;

                if (!string.IsNullOrEmpty(contentType))
                    webClient.Headers.Add("Content-Type", contentType);

                // With null PostData, postDataJSON stays null and the request is a plain
                // DownloadData GET, whatever method is passed.
                if (PostData != null)
                    postDataJSON = JsonConvert.SerializeObject(PostData, settings);

                if (!string.IsNullOrEmpty(postDataJSON))
                {
                    byte[] SendData = Encoding.UTF8.GetBytes(postDataJSON);
                    RetData = webClient.UploadData(url, method, SendData);
                }
                else
                    RetData = webClient.DownloadData(url);

                return System.Text.Encoding.UTF8.GetString(RetData);
            }
            catch (Exception Ex)
            {
                LogError(Ex.ToString());
                // Returning the message as the body is what CheckV14RegInfo relies on to turn
                // network failures into "Error : ..." strings.
                return Ex.Message;
            }
        }




        /// <summary>
        /// Call dll function to generate Registration Code
        /// </summary>
        private string GenerateRegCode()
        {
            // Builds the add-on module list and asks clsPastel for the authorization code. Any
            // failure, including a non-numeric PIN or customer code, returns an empty string, and
            // callers then skip registration.
            try
            {
                // AddOnModules is rewritten in place. Calling again without reloading the XML
                // would append the same codes a second time.
                if (AddOnModules.Length > 0)
                {
                    if (CountryCode.Equals("ZA"))
                        AddOnModules = string.Format("{0};6", AddOnModules);
                    // Example: "1;4" with country "ZA" becomes "1;4;6", then "1;4;6;7". Because it
                    // contains ";4" it becomes "1;4;6;7;8", and the last step gives "1;4;6;7;8;".
                    AddOnModules = string.Format("{0};7", AddOnModules);
                    // Checking for ";28" and ";4" with a leading separator means the first entry
                    // of either list can only match if an earlier step put a ";" before it.
                    if (Modules.Contains(";28") || AddOnModules.Contains(";4"))
                        AddOnModules = string.Format("{0};8", AddOnModules);
                    AddOnModules = string.Format("{0};", AddOnModules);
                }
                else
                {
                    // With no add-ons, "ZA" gets "6;7;" and every other country "7;", matching the
                    // trailing-semicolon form of the branch above.
                    if (CountryCode.Equals("ZA"))
                        AddOnModules = "6;7;";
                    else
                        AddOnModules = "7;";
                }
                int V14PinCode = Convert.ToInt32(RegPinCode);
                int V14CustCD = Convert.ToInt32(RegCustomerCode);
                // Modules receives a trailing ";" here without the field itself being changed. The
                // version argument is fixed at 14.
                return new clsPastel().GenerateRegCode("<REG_KEY_1>", "<REG_KEY_2>", V14PinCode, string.Format("{0};", Modules),
                     CountryCode, ExpireDate, NoUsersCode, NumPOSUsers, NoCompaniesCode, 14, DatabaseVersion, V14CustCD, AddOnModules);
            }
            catch (Exception ex)
            {
                LogError(ex.ToString());
                return string.Empty;
            }
        }

        /// <summary>
        /// Registration runs before company activation. RegisterV14 logs and swallows its own
        /// errors, so companies are still added when registration fails.
        /// </summary>
        public void UpdadteV14RegAndCompanies(string XmlFile, string RegistartionPath, string PastelStyle)
        {
            try
            {
                RegisterV14(XmlFile, RegistartionPath, PastelStyle);
                AddCompaniesToV14(XmlFile, RegistartionPath, PastelStyle);
            }
            catch (Exception ex)
            {
                LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Call PastelVb6InstHelper dll function to Register V14
        /// If there exists a valid serial number the regcode will be generated and updated at the registration server
        /// </summary>
        public void RegisterV14(string XmlFile, string DataPath, string PastelStyle)
        {
            try
            {
                // Reload first: the rest of the method reads the fields set from the XML.
                GetRegValuesFromXML(XmlFile);
                PastelVb6InstHelper.PastelClass V14Pastel = new PastelVb6InstHelper.PastelClass();

                // ServerID is replaced by the app path from PasV14AppPath. If that element is
                // absent, it is the value left from an earlier call, not the ServerID element just
                // loaded.
                ServerID = V14RegPath;
                short PastelModle = 950;
                int ProductID = 13;
                if (PastelStyle.Contains("XPRESS"))
                {
                    PastelModle = 951;
                    ProductID = 14;
                }
                // Without a version 14 serial, no registration or service update happens, but the
                // registry values below are still written.
                if (V14BaseNumber.Length > 0)
                {
                    PinCode = Convert.ToInt32(RegPinCode);

                    // An empty code means GenerateRegCode failed, so both local registration and
                    // the service update are skipped.
                    string V14AuthCode = GenerateRegCode();
                    if (V14AuthCode.Length > 0)
                    {
                        V14Pastel.RegNewVersion(DataPath, RegisteredName, PinCode, V14BaseNumber, V14AuthCode, ServerName,
                        ServerID, PastelModle, RegCustomerCode, RegParm1, RegParm2);
                        // The server copy is updated only after local registration returns, so a
                        // throwing RegNewVersion leaves the service unchanged.
                        UpdateV14AuthCode(V14BaseNumber, PinCode.ToString(), V14AuthCode, ProductID);
                    }
                }

                string PastelKey = "Pastel Partner V14";
                if (PastelModle == 951)
                    PastelKey = "Pastel Xpress V14";

                // Also reached when no serial exists. It is skipped only when an exception ends
                // the try, for example a non-numeric PIN.
                UpdateV14RegistryValues(PastelKey);
            }
            catch (Exception ex)
            {
                LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Call PastelVb6InstHelper dll function to Register V14 DEMO
        /// </summary>
        public void RegisterDEMOV14(string XmlFile, string DataPath, string PastelStyle)
        {
            // Registers a 30-day demo. It overrides the loaded module, expiry and user fields
            // before generating the code, and never contacts the web service.
            try
            {
                GetRegValuesFromXML(XmlFile);
                PastelVb6InstHelper.PastelClass V14Pastel = new PastelVb6InstHelper.PastelClass();
                ServerID = V14RegPath;

                short PastelModle = 950;
                // These override the values loaded from the XML. The style check below swaps in
                // the smaller set and a 3-user limit.
                Modules = "6;10;11;12;13;14;15;16;17;20;24";
                // The expiry is measured from the moment this runs, so a run on day 1 expires on
                // day 31.
                ExpireDate = DateTime.Now.AddDays(30);
                NoUsersCode = 10;
                AddOnModules = "";

                string PastelKey = "Pastel Partner V14";
                if (PastelStyle.Contains("XPRESS"))
                {
                    PastelModle = 951;
                    Modules = "5;10;12;24";
                    NoUsersCode = 3;
                    PastelKey = "Pastel Xpress V14";
                }
                // The serial is cleared, so the demo is registered without one, and
                // UpdateV14RegistryValues stores an encoded empty base number.
                this.V14BaseNumber = string.Empty;
                // The PIN is derived from a fixed registered name, the upper-cased machine name
                // and the module number. Repeat runs on the same machine are given the same
                // inputs.
                RegPinCode = new clsPastel().GeneratePIN("<REG_KEY_1>", "<REG_KEY_2>", "DEMO SYSTEM", Environment.MachineName.ToUpper(), PastelModle.ToString(), 14);
                PinCode = Convert.ToInt32(RegPinCode);

                string V14AuthCode = GenerateRegCode();
                if (V14AuthCode.Length > 0)
                {
                    V14Pastel.RegNewVersion(DataPath, "DEMO SYSTEM", PinCode, V14BaseNumber, V14AuthCode, ServerName, ServerID,
                    PastelModle, RegCustomerCode, RegParm1, RegParm2);
                }

                // Registry values are written even when code generation failed and RegNewVersion
                // was skipped.
                UpdateV14RegistryValues(PastelKey);
            }
            catch (Exception ex)
            {
                LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Sets regional settings for date field.  These setting must be set befor installing Pastel
        /// </summary>
        private void PastelRegionalSettings()
        {
            // Opens or creates the current user's International key and sets both flags to
            // "False". A failure is logged, not thrown.
            try
            {
                RegistryKey PastelRegSetting = Registry.CurrentUser.CreateSubKey("Control Panel\\International");
                
                if (PastelRegSetting != null)
                {
                    PastelRegSetting.SetValue("60Day", "False");
                    PastelRegSetting.SetValue("90Day", "False");
                    PastelRegSetting.Close();
                }
            }
            catch(Exception Ex)
            {
                LogError(Ex.ToString());
            }
        }

        /// <summary>
        /// Update the validation regestry setting for V14
        /// </summary>
        private void UpdateV14RegistryValues(string PastelKey)
        {
            // Writes the encoded name and base number and the default server under HKLM. It then
            // writes a per-server subkey whose UNC value is converted from a drive-letter path.
            // Writing under HKLM needs administrative rights.
            try
            {
                PastelVb6InstHelper.PastelClass Encode = new PastelVb6InstHelper.PastelClass();

                string CompEncoded = Encode.PEnCode(RegisteredName);
                string BaseEncoded = Encode.PEnCode(V14BaseNumber);

                // CreateSubKey opens the key if it exists, so existing values not set here are
                // kept.
                RegistryKey PastelRegKey = Registry.LocalMachine.CreateSubKey(string.Format(@"SOFTWARE\Quanefen\{0}", PastelKey));
                if (PastelRegKey != null)
                {
                    PastelRegKey.SetValue("60Day", "False");
                    PastelRegKey.SetValue("90Day", "False");
                    PastelRegKey.SetValue("BaseNumber", BaseEncoded);
                    PastelRegKey.SetValue("Company", CompEncoded);
                    PastelRegKey.SetValue("DefaultServer", ServerName);
                    PastelRegKey.Close();


                    // Only a drive-letter path is converted. Example: "Z:\Reg" takes root "Z:". If
                    // Z: is mapped to "\\srv\share", it becomes "\\srv\share\Reg". An unmapped
                    // drive is left unchanged.
                    if (!ServerID.StartsWith(@"\\"))
                    {
                        // A ServerID shorter than two characters throws here. The main key has
                        // already been written by then, but the server subkey is not.
                        string strRoot = ServerID.Substring(0, 2);
                        string strNet = ConvertToUNC(strRoot);
                        LogError(strNet);
                        ServerID = ServerID.Replace(strRoot, strNet);
                    }

                    // The subkey name is the server name, so each server gets its own key under
                    // the product key.
                    RegistryKey ServerRegKey = Registry.LocalMachine.CreateSubKey(string.Format(@"SOFTWARE\Quanefen\{0}\{1}", PastelKey, ServerName));
                    ServerRegKey.SetValue("SERVER", ServerName);
                    ServerRegKey.SetValue("UNC", ServerID);
                    ServerRegKey.Close();
                }
            }
            catch(Exception Ex)
            {
                LogError(Ex.ToString());
            }
        }

        /// <summary>
        /// Add companies specified in th Xml file to Pastel registration server
        /// </summary>
        public void AddCompaniesToV14(string XmlFile, string DataPath, string PastelStyle)
        {
            // Writes one company file per company selected from the XML. Failures are caught per
            // company, so one bad entry does not stop the rest.
            try
            {
                short PastelModle = 950;
                if (PastelStyle.Contains("XPRESS"))
                {
                    PastelModle = 951;
                }
                PastelVb6InstHelper.PastelClass V14Pastel = new PastelVb6InstHelper.PastelClass();
                // The list already includes a generated _DEMO company when a demo folder is found.
                // Any read error gives an empty list, so nothing is written.
                List<PasV14Companies> lstV14Comp = GetCompaniesToActivateFromXML(XmlFile);
                foreach (PasV14Companies v14comp in lstV14Comp)
                {
                    try
                    {
                        // The description is logged before each write, which leaves a record of
                        // progress in the event log.
                        this.LogError(v14comp.Description);
                        V14Pastel.WriteCompanyFile(RegParm1, RegParm2, DataPath, v14comp.CompanyID,
                            v14comp.Description, v14comp.UNCPath, v14comp.ServerName, PastelModle, false, Environment.MachineName.ToUpper());
                    }
                    catch (Exception ex)
                    {
                        this.LogError(ex.ToString());
                    }
                }

            }
            catch (Exception ex)
            {
                this.LogError(ex.ToString());
            }
        }


        /// <summary>
        /// Retrieve V12 registration info from specified xml file
        /// </summary>
        public void GetRegValuesFromXML(string XmlFile)
        {
            // Any missing required element throws a NullReferenceException. Fields assigned before
            // that point keep their new values and later ones keep their old values, and the error
            // is only logged.
            try
            {
                XDocument xmlDoc = XDocument.Load(XmlFile);
                XElement regInfoElement = xmlDoc.Element("PastelV12").Element("RegInfo");
                // The element names are read exactly as they appear in the file, including their
                // spelling.
                V12BaseNumber = regInfoElement.Element("BaseNumber").Value;
                RegisteredName = regInfoElement.Element("RegisteredName").Value;

                RegCustomerCode = regInfoElement.Element("CustomerNumber").Value;
                CountryCode = regInfoElement.Element("CounrtyCode").Value;
                RegPinCode = regInfoElement.Element("PinCode").Value;
                V12AuthCode = regInfoElement.Element("AutoCode").Value;
                ServerName = regInfoElement.Element("ServerName").Value;
                ServerID = regInfoElement.Element("ServerID").Value;
                // Parsed with the current culture's date format, so the XML must use a format this
                // machine accepts.
                ExpireDate = Convert.ToDateTime(regInfoElement.Element("ExpiryDate").Value);
                DatabaseVersion = Convert.ToInt16(regInfoElement.Element("DBVersion").Value);
                NoCompaniesCode = Convert.ToInt16(regInfoElement.Element("NoCompanies").Value);
                NoUsersCode = Convert.ToInt16(regInfoElement.Element("NumberUsers").Value);
                NumPOSUsers = Convert.ToInt16(regInfoElement.Element("NoPOSUsers").Value);
                Modules = regInfoElement.Element("Modules").Value;
                AddOnModules = regInfoElement.Element("AddOnModules").Value;
                PasVersion = regInfoElement.Element("PasVersion").Value;
                // These two elements are optional. When absent, the field keeps any value from an
                // earlier call instead of being cleared.
                if (regInfoElement.Element("V14BaseNumber") != null)
                    V14BaseNumber = regInfoElement.Element("V14BaseNumber").Value;
                if (regInfoElement.Element("PasV14AppPath") != null)
                    V14RegPath = regInfoElement.Element("PasV14AppPath").Value;

                // The proxy section is optional. When present, it overrides the proxy fields, and
                // the password is decoded with the helper's PDeCode to match PEnCode in
                // AddProxyToXML.
                XElement Elem = xmlDoc.Element("PastelV12").Element("ProxyServer");
                if (Elem != null)
                {
                    RegProxyUser = Elem.Element("User").Value;
                    RegProxyPassword = new PastelVb6InstHelper.PastelClass().PDeCode(Elem.Element("Password").Value);
                }
            }
            catch (Exception ex)
            {
                LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Retrieve companies that needs to be added to V14 registration server from specified xml file
        /// </summary>
        private List<PasV14Companies> GetCompaniesToActivateFromXML(string XmlFile)
        {
            // A company is selected only when its Copy element is exactly "True" (case-sensitive)
            // and its V14Path directory exists.
            List<PasV14Companies> lstComp = new List<PasV14Companies>();
            try
            {
                XDocument xmlDoc = XDocument.Load(XmlFile);
                XElement companies = xmlDoc.Element("PastelV12").Element("Companies");
                foreach (XElement company in companies.Elements())
                {
                    if (company.Element("Copy").Value.Equals("True") && Directory.Exists(company.Element("V14Path").Value))
                    {
                        PasV14Companies v14comp = new PasV14Companies();
                        v14comp.CompanyID = company.Element("CompanyID").Value;
                        v14comp.Description = company.Element("Description").Value;
                        // The same V14Path value is used both as the UNC path and as the company
                        // path.
                        v14comp.UNCPath = company.Element("V14Path").Value;
                        v14comp.CompanyPath = company.Element("V14Path").Value;
                        v14comp.ServerName = company.Element("ServerName").Value;
                        lstComp.Add(v14comp);
                    }
                }
                // Reloads the registration fields to get the app path and server name used for the
                // demo company.
                GetRegValuesFromXML(XmlFile);
                // Example: "D:\App\Custom\Registration\" loses its trailing "\", then the
                // "Custom\Registration" suffix, leaving "D:\App\". Path.Combine then gives
                // "D:\App\_DEMO".
                string demodata = V14RegPath;
                if (demodata.EndsWith(@"\")) demodata = demodata.Substring(0, demodata.Length - 1);
                if (demodata.EndsWith(@"Custom\Registration")) demodata = demodata.Substring(0, demodata.Length - @"Custom\Registration".Length);
                demodata = Path.Combine(demodata, "_DEMO");
                if (Directory.Exists(demodata))
                {
                    PasV14Companies v14comp = new PasV14Companies();
                    // The demo company gets a new 32-character upper-case hex ID on every call, so
                    // repeat runs add it under a different ID.
                    v14comp.CompanyID = Guid.NewGuid().ToString().Replace("-", "").ToUpper();
                    v14comp.Description = "_DEMO";
                    v14comp.UNCPath = demodata;
                    v14comp.CompanyPath = demodata;
                    v14comp.ServerName = ServerName;
                    lstComp.Add(v14comp);
                }
                return lstComp;
            }
            catch (Exception ex)
            {
                LogError(ex.ToString());
                // A read error discards companies already collected and returns an empty list.
                return new List<PasV14Companies>();
            }
        }

        /// <summary>
        /// Add proxy info to xml file
        /// </summary>
        public string AddProxyToXML(string XmlFile, string ProxyUser, string ProxyPassword)
        {
            // Stores the proxy user and the encoded password in the XML and returns the file path,
            // or an empty string on error. When the file does not exist, a new one is created
            // containing only the proxy section.
            try
            {
                PastelVb6InstHelper.PastelClass RegEncode = new PastelVb6InstHelper.PastelClass();

                if (File.Exists(XmlFile))
                {
                    XDocument xmlDoc = XDocument.Load(XmlFile);
                    XElement CompRoot = xmlDoc.Element("PastelV12");
                    XElement ProxyXElem = xmlDoc.Element("PastelV12").Element("ProxyServer");
                    // An existing ProxyServer element is updated in place, so there is never more
                    // than one.
                    if (ProxyXElem != null)
                    {
                        ProxyXElem.Element("User").Value = ProxyUser;
                        ProxyXElem.Element("Password").Value = RegEncode.PEnCode(ProxyPassword);
                    }
                    else
                    {
                        XElement Proxy = new XElement("ProxyServer", new XElement("User", ProxyUser), new XElement("Password", RegEncode.PEnCode(ProxyPassword)));
                        CompRoot.Add(Proxy);
                    }
                    xmlDoc.Save(XmlFile);
                }
                else
                {
                    // The new file has no RegInfo element, so GetRegValuesFromXML fails on it
                    // until the export has written one.
                    XDocument xdoc = new XDocument(new XElement("PastelV12", new XElement("ProxyServer", new XElement("User", ProxyUser), new XElement("Password", RegEncode.PEnCode(ProxyPassword)))));
                    xdoc.Save(XmlFile);
                }
                return XmlFile;
            }
            catch(Exception Ex)
            {
                LogError(Ex.ToString());
                return string.Empty;
            }
        }

        /// <summary>
        /// Test internet connectivity
        /// </summary>
        public string CanConnectToWeb(string ProxyUser, string ProxyPassword)
        {

            // Returns "Yes", "No" or "AuthRequired", or an empty string on an unexpected error.
            // MakeV12RegXML checks for the "AuthRequired" and "No" values.
            try
            {
                // Credentials are set only when both user and password are non-empty. Otherwise
                // the process-wide proxy uses the logged-on user's credentials.
                if (ProxyUser.Length > 0 && ProxyPassword.Length > 0)
                {
                    ProxyUser = ProxyUser.Trim();
                    ProxyPassword = ProxyPassword.Trim();
                    if (ProxyUser.Contains(@"\"))
                    {
                        string[] dmUser = ProxyUser.Split(new char[] { '\\' });
                        System.Net.WebRequest.DefaultWebProxy.Credentials = new System.Net.NetworkCredential(dmUser[1], ProxyPassword, dmUser[0]);
                    }
                    else
                        System.Net.WebRequest.DefaultWebProxy.Credentials = new System.Net.NetworkCredential(ProxyUser, ProxyPassword);

                }
                else
                    System.Net.WebRequest.DefaultWebProxy.Credentials = System.Net.CredentialCache.DefaultCredentials;

                // GetProxy returns the target address itself when no proxy applies, so this branch
                // handles direct connections.
                if (System.Net.WebRequest.DefaultWebProxy.GetProxy(new Uri("http://www.vendor.example")).ToString() == "http://www.vendor.example/")
                {
                    WebClient wc = new WebClient();
                    
                    try
                    {
                        // Any WebException on the direct path means "No". Both branches of the
                        // status check return the same answer.
                        wc.OpenRead("http://www.vendor.example/index.asp").Close();
                        return "Yes";
                    }
                    catch (WebException ex)
                    {
                        if (ex.Status.ToString().Equals("NameResolutionFailure") )
                        {
                            return "No";
                        }
                        else
                            return "No";
                    }
                }
                else
                {
                    // Behind a proxy, CheckAuthRequired decides. Any status it does not map ends
                    // as "No".
                    string authStatus = CheckAuthRequired();
                    if (authStatus.Equals("NoProxyAuthenticationRequired")) return "Yes";
                    if (authStatus.Equals("ProxyNameResolutionFailure")) return "No";
                    if (authStatus.Equals("ProxyAuthenticationRequired")) return "AuthRequired";

                    return "No";
                }

            }            
            catch (Exception ex)
            {
                // Also reached when CheckAuthRequired rethrows an error it cannot classify.
                LogError(ex.ToString());
                return string.Empty;
            }

        }

        /// <summary>
        /// Test if autentication is required
        /// </summary>
        public string CheckAuthRequired()
        {
            // Makes one request with the logged-on user's credentials and classifies the failure.
            // Unrecognized errors are rethrown to the caller.
            WebClient wc = new WebClient();
            wc.UseDefaultCredentials = true;
            try
            {
                wc.OpenRead("http://www.vendor.example/index.asp").Close();
                return "NoProxyAuthenticationRequired";
            }
            catch (WebException wEx)
            {
                // No response at all means the request never got an HTTP answer. That is reported
                // as a name resolution failure.
                if (wEx.Response == null)
                    return "ProxyNameResolutionFailure";
                
                // A 407 from the proxy means the default credentials were not enough, so the
                // caller must ask for proxy credentials.
                if ((((HttpWebResponse)(wEx.Response)).StatusCode).ToString().Equals("ProxyAuthenticationRequired"))
                    return "ProxyAuthenticationRequired";
                
                if (wEx.Status.ToString().Equals("ProxyNameResolutionFailure"))
                    return "ProxyNameResolutionFailure";
                
                // Rethrowing with "throw wEx" resets the exception's stack trace to this line.
                throw wEx;
            }

        }

        /// <summary>
        /// Retrieve proxy server from that is currently running in this environmnet
        /// </summary>
        public string GetProxyServer()
        {
            // Returns host and port, for example "proxy:8080". When no proxy applies, GetProxy
            // returns the target address, so its own host is returned.
            return System.Net.WebRequest.DefaultWebProxy.GetProxy(new Uri("http://www.vendor.example")).Authority;
        }


        /// <summary>
        /// Get UNC path from localpath.  WMI query searching through mapped network drives
        /// And matching the one that starts with specified localhath
        /// </summary>
        public string ConvertToUNC(string localPath)
        {
            // Maps a drive root such as "Z:" to its network share by asking WMI for mapped logical
            // disks. It falls back to the input on no match or on any error.
            ManagementObjectSearcher searcher;
            try
            {
                searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_MappedLogicalDisk");
                foreach (ManagementObject queryObj in searcher.Get())
                {
                    // DeviceID holds the drive, such as "Z:", and ProviderName holds its UNC
                    // share. The first drive whose ID starts with the given text wins.
                    if (queryObj["DeviceID"].ToString().StartsWith(localPath))
                        return queryObj["ProviderName"].ToString();
                }
                return localPath;
            }
            catch (Exception)
            {
                return localPath;
            }
        }

        /// <summary>
        /// Get local path from specified UNC path using the PastelVb6InstHelper object
        /// </summary>
        public string ContertToLocalPath(string uncPath, string ServerName)
        {
            // Delegates the conversion to the helper class. Both strings are passed by reference,
            // so the helper may change the local copies, but the caller sees only the returned
            // path.
            PastelVb6InstHelper.PastelClass PastelHelper = new PastelVb6InstHelper.PastelClass();
            return PastelHelper.GetLocalPath(ref uncPath, ref ServerName, string.Empty);
        }
    }

}
