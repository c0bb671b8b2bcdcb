using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using PastelCompanies;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs the licence service stand-in at the tests' servurl and keeps what LogError writes in a folder of its own.
/// </summary>
public sealed class LicenceService : IDisposable
{
    public static readonly string EventLogFolder = Fixture.NewFolder();
    readonly List<string> requests = new List<string>();
    readonly Process process;

    public LicenceService()
    {
        Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + EventLogFolder);
        int port = new Uri(ConfigurationManager.AppSettings["servurl"]).Port;
        process = Process.Start(new ProcessStartInfo(Fixture.Output("jservices.exe"), port.ToString()) { UseShellExecute = false, RedirectStandardOutput = true });
        process.OutputDataReceived += (s, e) => { lock (requests) if (e.Data != null) requests.Add(e.Data); };
        process.BeginOutputReadLine();
        for (int i = 0; i < 100; i++)
        {
            try
            {
                new TcpClient("127.0.0.1", port).Close();
                return;
            }
            catch (SocketException)
            {
                Thread.Sleep(100);
            }
        }
    }

    /// <summary>
    /// Whether the stand-in printed this request line (waits for its output)
    /// </summary>
    public bool Received(string line)
    {
        for (int i = 0; i < 50; i++)
        {
            lock (requests)
                if (requests.Contains(line)) return true;
            Thread.Sleep(100);
        }
        return false;
    }

    public void Dispose()
    {
        process.Kill();
    }
}

[CollectionDefinition("jobs")]
public class JobsCollection : ICollectionFixture<LicenceService>
{
}

public static class Fixture
{
    public static string NewFolder()
    {
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pastel-" + Guid.NewGuid().ToString("N"))).FullName;
    }

    public static string Output(string file)
    {
        return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);
    }

    /// <summary>
    /// An old version's folder: registration.dat and companies.dat (ACME, BETA, GAMMA)
    /// </summary>
    public static string OldVersion()
    {
        string dir = NewFolder();
        File.WriteAllLines(Path.Combine(dir, "registration.dat"), new[] { "BaseNumber=1234567", "RegisteredName=ACME Ltd", "CustomerNumber=4321",
            "CounrtyCode=ZA", "PinCode=98765", "AutoCode=AB12", "ServerName=SRV1", "ServerID=" + dir, "ExpiryDate=2027-01-31", "DBVersion=12",
            "NoCompanies=5", "NumberUsers=3", "NoPOSUsers=0", "Modules=5;10;28", "AddOnModules=3", "PasVersion=12.1" });
        File.WriteAllLines(Path.Combine(dir, "companies.dat"), new[] { "ACME|ACME Ltd|C:\\old\\acme|SRV1|950", "BETA|Beta|C:\\old\\beta|SRV1|950",
            "GAMMA|Gamma|C:\\old\\gamma|SRV1|950" });
        return dir;
    }

    /// <summary>
    /// The ten fields that the jobs return for OldVersion() with the given serial and error text
    /// </summary>
    public static string TenFields(string oldDir, string serial, string error)
    {
        return string.Join("|", "1234567", "ACME Ltd", "98765", string.Empty, "SRV1", oldDir, "4321", "12.1", serial, error);
    }

    /// <summary>
    /// The hand-over XML of OldVersion(), as MakeV11RegXML writes it; PasV14AppPath is appPath
    /// </summary>
    public static string HandOverXml(string appPath)
    {
        string xml = Path.Combine(NewFolder(), "PastelV12.xml");
        new CompaniesClass().MakeV11RegXML(OldVersion(), appPath, "PARTNER", xml, appPath, string.Empty, string.Empty);
        return xml;
    }

    /// <summary>
    /// Sets element name of RegInfo (company == null) or of the company to value
    /// </summary>
    public static void SetInXml(string xml, string company, string name, string value)
    {
        XDocument doc = XDocument.Load(xml);
        XElement parent = company == null ? doc.Root.Element("RegInfo")
            : doc.Root.Element("Companies").Elements().First(c => c.Element("CompanyID").Value == company);
        parent.SetElementValue(name, value);
        doc.Save(xml);
    }

    public static Dictionary<string, string> ReadRegFile(string dir)
    {
        return File.ReadAllLines(Path.Combine(dir, "registration.dat")).ToDictionary(l => l.Split('=')[0], l => l.Substring(l.IndexOf('=') + 1));
    }
}
