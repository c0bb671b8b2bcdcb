using System;
using System.IO;
using System.Linq;
using PastelCompanies;
using Xunit;

[Collection("jobs")]
public class ProgramTests
{
    readonly CompaniesClass companies = new CompaniesClass();

    [Theory]
    [InlineData("MakeV10RegXML")]
    [InlineData("MakeV9RegXML")]
    public void Old_versions_are_converted_by_the_program_handed_in(string job)
    {
        string oldDir = Fixture.OldVersion(), xml = Path.Combine(Fixture.NewFolder(), "h.xml");
        object result = typeof(CompaniesClass).GetMethod(job).Invoke(companies, new object[] { oldDir, "/reg", "PARTNER", xml, "/app", Fixture.Output("RegConvert.exe") });
        Assert.Equal(Fixture.TenFields(oldDir, string.Empty, string.Empty), result);
        Assert.Equal("/app", System.Xml.Linq.XDocument.Load(xml).Root.Element("RegInfo").Element("PasV14AppPath").Value);
    }

    [Fact]
    public void RunwfpCompanyApp_returns_the_exit_code_of_the_program()
    {
        Assert.Equal(1, companies.RunwfpCompanyApp("/bin/false", "/tmp/h.xml"));
    }

    static string Company(string parent, string name)
    {
        string folder = Directory.CreateDirectory(Path.Combine(parent, name)).FullName;
        File.WriteAllText(Path.Combine(folder, "data.dat"), name);
        return folder;
    }

    [Fact]
    public void RunConvertCompanyApp_converts_the_companies_not_yet_in_the_destination()
    {
        string source = Fixture.NewFolder(), destination = Fixture.NewFolder(), batches = Fixture.NewFolder();
        Directory.CreateDirectory(Path.Combine(destination, "BETA"));
        string batch = Path.Combine(batches, "PasCon1.dat");
        File.WriteAllLines(batch, new[] { source, destination, Company(source, "ACME"), Company(source, "BETA") });

        companies.RunConvertCompanyApp(Fixture.Output("PasCon14.exe"), batches);

        Assert.Equal("ACME", File.ReadAllText(Path.Combine(destination, "ACME", "data.dat")));
        Assert.Empty(Directory.GetFiles(Path.Combine(destination, "BETA")));
        Assert.Equal(new[] { source, destination, Path.Combine(source, "ACME") }, File.ReadAllLines(batch));
    }

    [Fact]
    public void RunConvertCompanyApp_drops_a_batch_with_nothing_left_and_creates_a_missing_destination()
    {
        string source = Fixture.NewFolder(), destination = Fixture.NewFolder(), batches = Fixture.NewFolder();
        string newDestination = Path.Combine(Fixture.NewFolder(), "new");
        Directory.CreateDirectory(Path.Combine(destination, "BETA"));
        File.WriteAllLines(Path.Combine(batches, "PasCon1.dat"), new[] { source, destination, Company(source, "BETA") });
        File.WriteAllLines(Path.Combine(batches, "PasCon2.dat"), new[] { source, newDestination, Company(source, "ACME") });

        companies.RunConvertCompanyApp(Fixture.Output("PasCon14.exe"), batches);

        Assert.False(File.Exists(Path.Combine(batches, "PasCon1.dat")));
        Assert.Empty(Directory.GetFiles(Path.Combine(destination, "BETA")));
        Assert.True(File.Exists(Path.Combine(newDestination, "ACME", "data.dat")));
    }

    [Fact]
    public void Window_calls_find_no_window_here_and_bringToFront_logs_so()
    {
        Assert.Equal(0, companies.GetWindowHandle(string.Empty, "Pastel Data Conversion"));
        Assert.Equal(-1, companies.ActivateWindow(0));
        companies.MinWondows("Pastel Data Conversion");
        companies.bringToFront("Pastel Data Conversion");
        Assert.Contains(Directory.GetFiles(LicenceService.EventLogFolder, "*.log", SearchOption.AllDirectories),
            file => File.ReadAllText(file).Contains("Convert not found."));
    }
}
