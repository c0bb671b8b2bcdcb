using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Win32;
using PastelCompanies;
using Xunit;

[Collection("jobs")]
public class RegistrationTests
{
    readonly LicenceService service;
    readonly CompaniesClass companies = new CompaniesClass();

    public RegistrationTests(LicenceService service)
    {
        this.service = service;
    }

    static void WriteV14Registration(string dir, string module, string serial)
    {
        File.WriteAllLines(Path.Combine(dir, "registration.dat"), new[] { "RegisteredName=ACME Ltd", "PinCode=98765", "BaseNumber=" + serial, "Module=" + module });
    }

    [Fact]
    public void MakeV12RegXML_writes_the_xml_and_returns_the_lookup_unless_the_web_is_unreachable()
    {
        string oldDir = Fixture.OldVersion(), regDir = Fixture.NewFolder(), xml = Path.Combine(Fixture.NewFolder(), "h.xml");
        WriteV14Registration(regDir, "950", "V14-1");

        Assert.Equal("1234567|ACME Ltd|98765|||||V14-1|", companies.MakeV12RegXML(oldDir, regDir, "PARTNER", xml, "/app", "", ""));
        Assert.Equal("V14-1", XDocument.Load(xml).Root.Element("RegInfo").Element("V14BaseNumber").Value);
        Assert.NotNull(XDocument.Load(xml).Root.Element("ProxyServer"));

        Assert.Equal(Fixture.TenFields(oldDir, string.Empty, string.Empty), new CompaniesClass().MakeV12RegXML(oldDir, regDir, "PARTNER", xml, "/app", "", "No"));
    }

    [Fact]
    public void MakeV12RegXML_returns_the_helpers_error_text_as_it_is()
    {
        string xml = Path.Combine(Fixture.NewFolder(), "h.xml");
        string result = companies.MakeV12RegXML(Path.Combine(Fixture.NewFolder(), "missing"), Fixture.NewFolder(), "PARTNER", xml, "/app", "", "");
        Assert.StartsWith("Error", result);
        Assert.DoesNotContain("|", result);
        Assert.False(File.Exists(xml));
    }

    [Fact]
    public void MakeV11RegXML_returns_the_ten_fields_of_the_old_registration()
    {
        string oldDir = Fixture.OldVersion(), xml = Path.Combine(Fixture.NewFolder(), "h.xml");
        Assert.Equal(Fixture.TenFields(oldDir, string.Empty, string.Empty), companies.MakeV11RegXML(oldDir, "/reg", "PARTNER", xml, "/app", "", ""));
        Assert.Equal(3, XDocument.Load(xml).Root.Element("Companies").Elements().Count());
    }

    [Fact]
    public void GetV14BaseNumber_reads_the_registration_file_of_the_same_edition()
    {
        string regDir = Fixture.NewFolder(), xml = Fixture.HandOverXml("/app");
        WriteV14Registration(regDir, "951", "V14-2");

        Assert.Equal("1234567|ACME Ltd|98765|||||V14-2|", companies.GetV14BaseNumber(xml, "XPRESS", regDir));
        Assert.Equal("V14-2", XDocument.Load(xml).Root.Element("RegInfo").Element("V14BaseNumber").Value);
    }

    [Fact]
    public void GetV14BaseNumber_asks_the_service_when_the_registration_file_is_for_the_other_edition()
    {
        string regDir = Fixture.NewFolder(), xml = Fixture.HandOverXml("/app");
        WriteV14Registration(regDir, "951", "V14-2");

        string result = companies.GetV14BaseNumber(xml, "PARTNER", regDir);
        Assert.True(service.Received("GET /serv/jservices.svc/GetRegSerial/13/1234567/98765"));
        Assert.Equal(string.Empty, result.Split('|')[8]);
        Assert.Null(XDocument.Load(xml).Root.Element("RegInfo").Element("V14BaseNumber"));
    }

    [Fact]
    public void CheckV14BaseNumberWebSvr_asks_the_service_with_the_typed_base_number()
    {
        string xml = Fixture.HandOverXml("/app");
        string result = companies.CheckV14BaseNumberWebSvr(xml, "7654321", "XPRESS");
        Assert.True(service.Received("GET /serv/jservices.svc/GetRegSerial/14/7654321/98765"));
        Assert.Equal("7654321|ACME Ltd|98765||SRV1", string.Join("|", result.Split('|').Take(5)));
        Assert.Equal("|", string.Join("|", result.Split('|').Skip(8)));

        string missing = Path.Combine(Fixture.NewFolder(), "none.xml");
        Assert.Equal("7654321|||||||||Error : The xml file was not found, " + missing + ".", companies.CheckV14BaseNumberWebSvr(missing, "7654321", "XPRESS"));
    }

    [Fact]
    public void UpdateV14AuthCode_tells_the_service_and_survives_its_refusal()
    {
        companies.UpdateV14AuthCode("V14-3", "98765", "CODE3", 14);
        Assert.True(service.Received("GET /serv/jservices.svc/UpdateRegSerial/V14-3/98765/CODE3/14"));
    }

    [Fact]
    public void RegisterV14_writes_the_registration_tells_the_service_and_sets_the_registry()
    {
        string appPath = Fixture.NewFolder(), regDir = Fixture.NewFolder(), xml = Fixture.HandOverXml(appPath);
        Fixture.SetInXml(xml, null, "V14BaseNumber", "V14-4");
        Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Quanefen\Pastel Xpress V14", false);

        companies.RegisterV14(xml, regDir, "XPRESS");

        var registration = Fixture.ReadRegFile(regDir);
        Assert.Equal("V14-4", registration["BaseNumber"]);
        Assert.Equal("951", registration["Module"]);
        Assert.Equal(appPath, registration["ServerID"]);
        Assert.True(service.Received(string.Format("GET /serv/jservices.svc/UpdateRegSerial/V14-4/98765/{0}/14", registration["AutoCode"])));
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Quanefen\Pastel Xpress V14"))
        {
            Assert.Equal("SRV1", key.GetValue("DefaultServer"));
            Assert.Equal(new PastelVb6InstHelper.PastelClass().PEnCode("V14-4"), key.GetValue("BaseNumber"));
        }
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Quanefen\Pastel Xpress V14\SRV1"))
            Assert.Equal(appPath, key.GetValue("UNC"));
    }

    [Fact]
    public void RegisterV14_without_a_V14_serial_writes_only_the_registry()
    {
        string regDir = Fixture.NewFolder(), xml = Fixture.HandOverXml("/app");
        Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Quanefen\Pastel Partner V14", false);

        companies.RegisterV14(xml, regDir, "PARTNER");

        Assert.False(File.Exists(Path.Combine(regDir, "registration.dat")));
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Quanefen\Pastel Partner V14"))
            Assert.Equal(string.Empty, key.GetValue("BaseNumber"));
    }

    [Fact]
    public void RegisterDEMOV14_writes_a_demo_registration_and_the_registry()
    {
        string regDir = Fixture.NewFolder(), xml = Fixture.HandOverXml("/app");
        Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Quanefen\Pastel Partner V14", false);

        companies.RegisterDEMOV14(xml, regDir, "PARTNER");

        var registration = Fixture.ReadRegFile(regDir);
        Assert.Equal("DEMO SYSTEM", registration["RegisteredName"]);
        Assert.Equal(string.Empty, registration["BaseNumber"]);
        Assert.Equal("950", registration["Module"]);
        Assert.NotNull(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Quanefen\Pastel Partner V14\SRV1"));
    }

    /// <summary>
    /// ACME: Copy True, folder exists; BETA: Copy False, folder exists; GAMMA: Copy True, no folder; appPath/_DEMO exists
    /// </summary>
    static string CompaniesXml(string appPath, string data)
    {
        string xml = Fixture.HandOverXml(appPath);
        Directory.CreateDirectory(Path.Combine(appPath, "_DEMO"));
        Fixture.SetInXml(xml, "ACME", "V14Path", Directory.CreateDirectory(Path.Combine(data, "ACME")).FullName);
        Fixture.SetInXml(xml, "ACME", "Copy", "True");
        Fixture.SetInXml(xml, "BETA", "V14Path", Directory.CreateDirectory(Path.Combine(data, "BETA")).FullName);
        Fixture.SetInXml(xml, "GAMMA", "V14Path", Path.Combine(data, "GAMMA"));
        Fixture.SetInXml(xml, "GAMMA", "Copy", "True");
        return xml;
    }

    [Fact]
    public void AddCompaniesToV14_writes_the_companies_marked_for_copying_whose_folder_exists_and_the_demo()
    {
        string appPath = Fixture.NewFolder(), data = Fixture.NewFolder(), regDir = Fixture.NewFolder();
        companies.AddCompaniesToV14(CompaniesXml(appPath, data), regDir, "PARTNER");

        string[] lines = File.ReadAllLines(Path.Combine(regDir, "companies.dat"));
        Assert.Equal(2, lines.Length);
        Assert.Equal(string.Format("ACME|ACME Ltd|{0}|SRV1|950", Path.Combine(data, "ACME")), lines[0]);
        Assert.EndsWith(string.Format("|_DEMO|{0}|SRV1|950", Path.Combine(appPath, "_DEMO")), lines[1]);
    }

    [Fact]
    public void UpdadteV14RegAndCompanies_registers_and_adds_the_companies()
    {
        string appPath = Fixture.NewFolder(), regDir = Fixture.NewFolder(), xml = CompaniesXml(appPath, Fixture.NewFolder());
        Fixture.SetInXml(xml, null, "V14BaseNumber", "V14-5");

        companies.UpdadteV14RegAndCompanies(xml, regDir, "XPRESS");

        Assert.Equal("V14-5", Fixture.ReadRegFile(regDir)["BaseNumber"]);
        Assert.Equal(2, File.ReadAllLines(Path.Combine(regDir, "companies.dat")).Length);
        Assert.NotNull(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Quanefen\Pastel Xpress V14\SRV1"));
    }

    [Fact]
    public void AddProxyToXML_stores_the_proxy_that_the_service_calls_use()
    {
        string xml = Fixture.HandOverXml("/app");
        Assert.Equal(xml, companies.AddProxyToXML(xml, "nobody", "first"));
        Assert.Equal(xml, companies.AddProxyToXML(xml, @"DOM\user", "secret"));
        XElement proxy = XDocument.Load(xml).Root.Element("ProxyServer");
        Assert.Equal(@"DOM\user", proxy.Element("User").Value);
        Assert.NotEqual("secret", proxy.Element("Password").Value);

        companies.CheckV14BaseNumberWebSvr(xml, "1234567", "PARTNER");
        NetworkCredential credential = (NetworkCredential)WebRequest.DefaultWebProxy.Credentials;
        Assert.Equal("DOM", credential.Domain);
        Assert.Equal("user", credential.UserName);
        Assert.Equal("secret", credential.Password);
    }

    [Fact]
    public void AddProxyToXML_makes_a_new_xml_when_it_is_missing()
    {
        string xml = Path.Combine(Fixture.NewFolder(), "new.xml");
        companies.AddProxyToXML(xml, "user", "secret");
        Assert.Equal("user", XDocument.Load(xml).Root.Element("ProxyServer").Element("User").Value);
    }

    [Fact]
    public void ConvertToUNC_returns_a_path_that_is_no_mapped_drive_as_given()
    {
        Assert.Equal("Z:", companies.ConvertToUNC("Z:"));
    }

    [Fact]
    public void ContertToLocalPath_maps_a_share_of_this_machine_to_its_folder()
    {
        string folder = Fixture.NewFolder();
        using (RegistryKey shares = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\LanmanServer\Shares"))
            shares.SetValue("PASDATA", folder);

        Assert.Equal(Path.Combine(folder, "ACME"), companies.ContertToLocalPath(string.Format(@"\\{0}\PASDATA\ACME", Environment.MachineName), "SRV1"));
        Assert.Equal(@"\\OTHER\PASDATA\ACME", companies.ContertToLocalPath(@"\\OTHER\PASDATA\ACME", "SRV1"));
    }

    /// <summary>
    /// Shows the dialog of SelectPath and, once it is open, selects the folder of the node named nodeText and presses button
    /// </summary>
    string SelectPathAndPress(string nodeText, string button)
    {
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += (s, e) =>
        {
            Form dialog = Application.OpenForms.Cast<Form>().LastOrDefault();
            if (dialog == null)
                return;
            timer.Stop();
            TreeView tree = dialog.Controls.OfType<TreeView>().Single();
            tree.SelectedNode = tree.Nodes[0].Nodes.Cast<TreeNode>().First(n => n.Text == nodeText);
            dialog.Controls.OfType<Button>().First(b => b.Text == button).PerformClick();
        };
        timer.Start();
        return companies.SelectPath("/");
    }

    [Fact]
    public void SelectPath_returns_the_folder_chosen_or_nothing_on_Cancel()
    {
        Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.Personal), SelectPathAndPress("Personal", "OK"));
        Assert.Equal(string.Empty, SelectPathAndPress("Personal", "Cancel"));
    }
}
