/*
 * Runs CatalogStore against a fresh catalogue file that SQLite creates with Jet-style tables. The
 * tests cover an empty file, refused duplicates, locations linked to companies, edits, switching
 * to or copying another database file, and a file that disappears. The last test talks to the
 * helper executable directly over standard input and output. xUnit builds a new instance for each
 * test, so each test gets its own folder, which Dispose deletes with everything in it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Mono.Data.Sqlite;
using ProgramCmr;
using Xunit;

/// <summary>
/// Goes through CatalogStore as the program does, so each call starts ProgramCMR.Access.exe,
/// which here runs on the SQLite stand-in of stubs/OleDb.
/// </summary>
public class CatalogTests : IDisposable
{
    /// <summary>
    /// A random name under the temp folder, created at once so that Prepare can write into it.
    /// </summary>
    readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
    readonly string path;
    readonly CatalogStore catalog;

    public CatalogTests()
    {
        path = Prepare(Path.Combine(folder, "Kartoteka.mdb"));
        catalog = new CatalogStore(path);
    }

    public void Dispose() { Directory.Delete(folder, true); }

    /// <summary>
    /// The file as ADOX and the helper's EnsureDatabase leave it; neither ADOX nor Jet can be had
    /// here.
    /// </summary>
    static string Prepare(string path)
    {
        using (var connection = new SqliteConnection("Data Source=" + path))
        {
            connection.Open();
            // Locations.CompanyId may be null, but when set it must name an existing company.
            // EntryKey carries a unique index in each table.
            foreach (var sql in new[] {
                "CREATE TABLE [Companies] ([Id] TEXT(36) NOT NULL, [Name] TEXT(150) NOT NULL, [Address] MEMO NOT NULL, [EntryKey] TEXT(64) NOT NULL, CONSTRAINT [PK_Companies] PRIMARY KEY ([Id]))",
                "CREATE TABLE [Locations] ([Id] TEXT(36) NOT NULL, [CompanyId] TEXT(36), [Name] TEXT(150) NOT NULL, [Address] MEMO NOT NULL, [EntryKey] TEXT(64) NOT NULL, CONSTRAINT [PK_Locations] PRIMARY KEY ([Id]), CONSTRAINT [FK_Locations_Companies] FOREIGN KEY ([CompanyId]) REFERENCES [Companies] ([Id]))",
                "CREATE UNIQUE INDEX [UX_Companies_EntryKey] ON [Companies] ([EntryKey])",
                "CREATE UNIQUE INDEX [UX_Locations_EntryKey] ON [Locations] ([EntryKey])" })
                using (var command = new SqliteCommand(sql, connection)) command.ExecuteNonQuery();
        }
        // Releases the pooled SQLite connections so that this process holds no handle on the file
        // before the helper opens it.
        SqliteConnection.ClearAllPools();
        return path;
    }

    CatalogEntry AddCompany()
    {
        // Passing false saves a company and passing true saves a location. Reading back gives the
        // entry with the Id it was stored under.
        Assert.True(catalog.Save(new CatalogEntry { Name = "Żuraw O'Connor", Address = "Łąkowa 8\r\n44-100 Gliwice, PL" }, false));
        return catalog.Read().Companies.Single();
    }

    [Fact]
    public void PreparedFileReadsEmptyAndADuplicateCompanyIsRefused()
    {
        var initial = catalog.Read();
        Assert.Empty(initial.Companies);
        Assert.Empty(initial.Locations);
        AddCompany();
        // The same company in different case, with surrounding spaces and a different line break
        // and indentation in the address, still counts as a duplicate. Save returns false rather
        // than throwing, and the count stays at one.
        Assert.False(catalog.Save(new CatalogEntry { Name = " żuraw O'Connor ", Address = "Łąkowa 8\n 44-100 Gliwice, PL" }, false));
        Assert.Single(catalog.Read().Companies);
    }

    [Fact]
    public void LinkedLocationCarriesItsCompanyNameAndAnUnlinkedOneKeepsNoCompany()
    {
        var company = AddCompany();
        // CompanyId links this location to the company just added; the next location has no link.
        Assert.True(catalog.Save(new CatalogEntry { Name = "Magazyn północny", Address = "Polna 12\n55-010 Siechnice, PL", CompanyId = company.Id }, true));
        Assert.True(catalog.Save(new CatalogEntry { Name = "Samodzielny punkt", Address = "Długa 5\n62-800 Kalisz, PL" }, true));

        var locations = catalog.Read().Locations;

        Assert.Equal("Żuraw O'Connor", locations.Single(entry => entry.Name == "Magazyn północny").CompanyName);
        var alone = locations.Single(entry => entry.Name == "Samodzielny punkt");
        Assert.Null(alone.CompanyId);
        Assert.Null(alone.CompanyName);
    }

    [Fact]
    public void EditKeepsTheIdAndTheWholeAddress()
    {
        var company = AddCompany();
        company.Name = "Żuraw, Sp. z o.o.";
        // The address is 350 letters plus a second line, well past the 150-character TEXT columns,
        // so the MEMO column must keep it whole.
        company.Address = new string('ą', 350) + "\n45-001 Opole, PL";
        Assert.True(catalog.Save(company, false));

        var edited = catalog.Read().Companies.Single();

        Assert.Equal(company.Id, edited.Id);
        Assert.Equal(company.Name, edited.Name);
        Assert.Equal(company.Address, edited.Address);
    }

    [Fact]
    public void UseExistingDatabaseRefusesAMissingFileAndAFileThatIsNoDatabase()
    {
        var missing = Path.Combine(folder, "Brak.mdb");
        var invalid = Path.Combine(folder, "Nieprawidłowa.mdb");
        File.WriteAllText(invalid, "Przykładowy plik bez bazy.");

        foreach (var target in new[] { missing, invalid })
        {
            // Each bad target throws IOException and leaves the store on its current file.
            Assert.Throws<IOException>(() => catalog.UseExistingDatabase(target));
            Assert.Equal(path, catalog.DatabasePath);
        }
        // Refusing the missing file must not create it. A new store on the same path still starts
        // there, so no failed switch is remembered.
        Assert.False(File.Exists(missing));
        Assert.Equal(path, new CatalogStore(path).DatabasePath);
    }

    [Fact]
    public void CopyDatabaseCopiesByteForByteAndIsRememberedButNeverOverwrites()
    {
        AddCompany();
        var target = Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "Nowa lokalizacja Łódź")).FullName, "Firmy i magazyny.mdb");

        // The copy becomes the store's database, and its contents are returned.
        var copied = catalog.CopyDatabase(target);

        Assert.Single(copied.Companies);
        Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(target));
        // A second copy onto the now existing file is refused.
        Assert.Throws<IOException>(() => catalog.CopyDatabase(target));
        var reopened = new CatalogStore(path);
        // A store constructed with the old path opens the copy, so the switch outlives this
        // instance. A save through that store is then seen by the first one.
        Assert.Equal(target, reopened.DatabasePath);
        Assert.True(reopened.Save(new CatalogEntry { Name = "Firma po zmianie", Address = "Centrum 1, Łódź" }, false));
        Assert.Single(catalog.Read().Companies, entry => entry.Name == "Firma po zmianie");
        // Switching back shows only the first company, because the later one went into the copy. A
        // new store then starts on the original path again.
        Assert.Single(new CatalogStore(path).UseExistingDatabase(path).Companies);
        Assert.Equal(path, new CatalogStore(path).DatabasePath);
    }

    [Fact]
    public void VanishedDatabaseGivesIOExceptionAndIsNotCreatedAgain()
    {
        var target = Path.Combine(folder, "Kopia.mdb");
        // After the copy the store points at the copy, so moving that file away leaves the store
        // with no file.
        catalog.CopyDatabase(target);
        File.Move(target, target + ".offline");

        // Both calls throw IOException, and neither creates an empty database in the file's place.
        Assert.Throws<IOException>(() => catalog.Read());
        Assert.Throws<IOException>(() => catalog.Save(new CatalogEntry { Name = "Firma", Address = "Adres" }, false));
        Assert.False(File.Exists(target));
    }

    [Fact]
    public void HelperTakesARelativeDatabaseNameFromItsWorkingFolder()
    {
        // Sends one read request as JSON, closes standard input to end the request, and returns
        // everything the helper writes to standard output.
        string Run(string databasePath)
        {
            using (var process = Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ProgramCMR.Access.exe")) {
                       WorkingDirectory = folder, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true }))
            {
                process.StandardInput.Write("{\"Action\":\"read\",\"DatabasePath\":\"" + databasePath + "\"}");
                process.StandardInput.Close();
                return process.StandardOutput.ReadToEnd();
            }
        }

        // The absolute path and the bare name, resolved against the working folder, must give
        // identical output.
        Assert.Equal(Run(Path.Combine(folder, "Nowa.mdb")), Run("Nowa.mdb"));
    }
}
