// Stand-in for the vendor's PastelVb6InstHelper library: a working replacement of only the members that
// PastelCompanies.CompaniesClass calls. Registrations are plain "Name=Value" files (registration.dat),
// companies are "CompanyID|Description|Path|ServerName|Module" lines (companies.dat).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Linq;
using Microsoft.Win32;

namespace PastelVb6InstHelper
{
    public class PastelClass
    {
        static readonly string[] RegInfoNames = { "BaseNumber", "RegisteredName", "CustomerNumber", "CounrtyCode", "PinCode", "AutoCode", "ServerName",
            "ServerID", "ExpiryDate", "DBVersion", "NoCompanies", "NumberUsers", "NoPOSUsers", "Modules", "AddOnModules", "PasVersion" };

        /// <summary>
        /// Writes the V12 registration and companies found in PastelPath to XmlFile
        /// </summary>
        public string ConvertV12RegToXML(string PastelPath, string PastelStyle, string XmlFile, string MachineName, string V14AppPath)
        {
            return ConvertRegToXML(PastelPath, XmlFile, V14AppPath);
        }

        /// <summary>
        /// Writes the V11 registration and companies found in PastelPath to XmlFile
        /// </summary>
        public string ConvertV11RegToXML(string PastelPath, string PastelStyle, string XmlFile, string MachineName, string V14AppPath)
        {
            return ConvertRegToXML(PastelPath, XmlFile, V14AppPath);
        }

        private string ConvertRegToXML(string PastelPath, string XmlFile, string V14AppPath)
        {
            try
            {
                Dictionary<string, string> regValues = ReadRegFile(PastelPath);
                XElement regInfo = new XElement("RegInfo");
                foreach (string name in RegInfoNames)
                {
                    regInfo.Add(new XElement(name, regValues.ContainsKey(name) ? regValues[name] : string.Empty));
                }
                if (regValues.ContainsKey("V14BaseNumber"))
                {
                    regInfo.Add(new XElement("V14BaseNumber", regValues["V14BaseNumber"]));
                }
                regInfo.Add(new XElement("PasV14AppPath", V14AppPath));

                XElement companies = new XElement("Companies");
                string companyFile = Path.Combine(PastelPath, "companies.dat");
                if (File.Exists(companyFile))
                {
                    foreach (string line in File.ReadAllLines(companyFile))
                    {
                        string[] fields = line.Split('|');
                        if (fields.Length < 4)
                            continue;
                        companies.Add(new XElement("Company", new XElement("CompanyID", fields[0]), new XElement("Description", fields[1]),
                            new XElement("V14Path", string.Empty), new XElement("ServerName", fields[3]), new XElement("Copy", "False")));
                    }
                }
                new XDocument(new XElement("PastelV12", regInfo, companies)).Save(XmlFile);
                return XmlFile;
            }
            catch (Exception ex)
            {
                return string.Format("Error : {0}", ex.Message);
            }
        }

        /// <summary>
        /// Writes the new version's registration to DataPath\registration.dat
        /// </summary>
        public void RegNewVersion(string DataPath, string RegisteredName, int PinCode, string BaseNumber, string AuthCode, string ServerName,
            string ServerID, short Module, string CustomerNumber, string Parm1, string Parm2)
        {
            File.WriteAllLines(Path.Combine(DataPath, "registration.dat"), new string[] {
                "RegisteredName=" + RegisteredName, "PinCode=" + PinCode, "BaseNumber=" + BaseNumber, "AutoCode=" + AuthCode,
                "ServerName=" + ServerName, "ServerID=" + ServerID, "CustomerNumber=" + CustomerNumber, "Module=" + Module });
        }

        /// <summary>
        /// The registration of RegDir\registration.dat as RegisteredName|PinCode|AutoCode|ServerName|ServerID|CustomerNumber|BaseNumber,
        /// or empty when it belongs to another module
        /// </summary>
        public string GetRegInfoFromRegFile(string RegDir, short Module, string Parm1, string Parm2)
        {
            Dictionary<string, string> regValues = ReadRegFile(RegDir);
            string regModule;
            if (!regValues.TryGetValue("Module", out regModule) || regModule != Module.ToString())
                return string.Empty;

            List<string> fields = new List<string>();
            foreach (string name in new string[] { "RegisteredName", "PinCode", "AutoCode", "ServerName", "ServerID", "CustomerNumber", "BaseNumber" })
            {
                fields.Add(regValues.ContainsKey(name) ? regValues[name] : string.Empty);
            }
            return string.Join("|", fields);
        }

        /// <summary>
        /// Adds the company to DataPath\companies.dat, replacing the line of the same CompanyID
        /// </summary>
        public void WriteCompanyFile(string Parm1, string Parm2, string DataPath, string CompanyID, string Description, string UNCPath,
            string ServerName, short Module, bool Flag, string MachineName)
        {
            string companyFile = Path.Combine(DataPath, "companies.dat");
            List<string> lines = new List<string>();
            if (File.Exists(companyFile))
                lines.AddRange(File.ReadAllLines(companyFile));

            string newLine = string.Join("|", CompanyID, Description, UNCPath, ServerName, Module.ToString());
            int index = lines.FindIndex(line => line.Split('|')[0] == CompanyID);
            if (index >= 0)
                lines[index] = newLine;
            else
                lines.Add(newLine);
            File.WriteAllLines(companyFile, lines.ToArray());
        }

        public string PEnCode(string Text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(Text));
        }

        public string PDeCode(string Text)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(Text));
        }

        /// <summary>
        /// A path \\thismachine\share\rest as the share's folder joined with rest; any other path as it is
        /// </summary>
        public string GetLocalPath(ref string UNCPath, ref string ServerName, string Parm)
        {
            string prefix = string.Format(@"\\{0}\", Environment.MachineName);
            if (!UNCPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return UNCPath;

            string[] parts = UNCPath.Substring(prefix.Length).Split(new char[] { '\\' }, 2);
            using (RegistryKey shares = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\LanmanServer\Shares"))
            {
                string folder = shares == null ? null : shares.GetValue(parts[0]) as string;
                if (folder == null)
                    return UNCPath;
                return parts.Length > 1 ? Path.Combine(folder, parts[1]) : folder;
            }
        }

        private static Dictionary<string, string> ReadRegFile(string RegDir)
        {
            Dictionary<string, string> regValues = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(Path.Combine(RegDir, "registration.dat")))
            {
                int split = line.IndexOf('=');
                if (split > 0)
                    regValues[line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
            }
            return regValues;
        }
    }
}
