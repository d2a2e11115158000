/*
 * Reads and saves address-book entries by starting a helper executable for each call. Each call
 * writes one JSON request to the helper's standard input and reads one JSON result from its
 * standard output. CatalogStore picks the database file to use: either a path remembered in a
 * settings file next to the default database, or the default path. The remembered path is loaded
 * once, on the first read of DatabasePath, and is replaced only after the helper has read the new
 * database successfully. Requests for a remembered or chosen database set RequireExisting;
 * requests for the default path do not.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace ProgramCmr;

[DataContract]
internal sealed class CatalogEntry
{
    [DataMember] public string Id { get; set; }
    [DataMember] public string Name { get; set; }
    [DataMember] public string Address { get; set; }
    [DataMember] public string CompanyId { get; set; }
    [DataMember] public string CompanyName { get; set; }

    public string CmrText { get { return Name + "\r\n" + Address; } }
    /// <summary>
    /// The company appears in parentheses only when CompanyName is non-empty, so Name "Depot" with
    /// CompanyName "North" gives "Depot (North)".
    /// </summary>
    public override string ToString() { return string.IsNullOrEmpty(CompanyName) ? Name : Name + " (" + CompanyName + ")"; }
}

[DataContract]
internal sealed class CatalogRequest
{
    [DataMember] public string DatabasePath { get; set; }
    [DataMember] public bool RequireExisting { get; set; }
    [DataMember] public string Action { get; set; }
    [DataMember] public bool Locations { get; set; }
    [DataMember] public CatalogEntry Entry { get; set; }
}

[DataContract]
internal sealed class CatalogResult
{
    [DataMember] public string Error { get; set; }
    /// <summary>
    /// Save turns this flag into its return value: true means the entry was not a duplicate.
    /// </summary>
    [DataMember] public bool Duplicate { get; set; }
    [DataMember] public List<CatalogEntry> Companies { get; set; }
    [DataMember] public List<CatalogEntry> Locations { get; set; }
}

internal sealed class CatalogStore
{
    readonly string defaultPath, settingsPath;
    /// <summary>
    /// A null value means the default path is in use.
    /// </summary>
    string selectedPath;
    bool loaded;

    public CatalogStore(string path)
    {
        defaultPath = Path.GetFullPath(path);
        settingsPath = Path.Combine(Path.GetDirectoryName(defaultPath),
            "Kartoteka.sciezka.txt");
    }
    public string DatabasePath
    {
        get
        {
            // A missing settings file or directory leaves selectedPath null. An invalid stored
            // path throws, and loaded stays false, so the next access tries again.
            if (!loaded) {
                try { selectedPath = ValidatePath(File.ReadAllText(settingsPath).Trim()); }
                catch (FileNotFoundException) { }
                catch (DirectoryNotFoundException) { }
                loaded = true;
            }
            return selectedPath ?? defaultPath;
        }
    }
    public CatalogResult Read()
    { return Read(DatabasePath, selectedPath != null); }
    public bool Save(CatalogEntry entry, bool locations)
    {
        // Reading the property first loads the settings, so RequireExisting reflects the
        // remembered path.
        var path = DatabasePath;
        return !Send(new CatalogRequest { Action = "save", Entry = entry,
            Locations = locations, DatabasePath = path,
            RequireExisting = selectedPath != null }).Duplicate;
    }
    public CatalogResult UseExistingDatabase(string path)
    {
        path = ValidatePath(path);
        // The helper must read the file before the path is remembered, because Send throws on any
        // failure and an unreadable path is then never stored.
        var result = Read(path, true);
        RememberPath(path);
        return result;
    }
    public CatalogResult CopyDatabase(string path)
    {
        path = ValidatePath(path);
        if (File.Exists(path)) throw new IOException(
            "W tym miejscu jest już plik. Wybierz inną nazwę lub użyj opcji „Wybierz istniejącą bazę”.");
        // The temporary file sits in the target's directory, so the later File.Move stays on one
        // volume.
        var temp = Path.Combine(Path.GetDirectoryName(path),
            Guid.NewGuid().ToString("N") + ".mdb");
        try {
            using (var source = new FileStream(DatabasePath, FileMode.Open,
                       FileAccess.Read, FileShare.Read))
                using (var target = new FileStream(temp, FileMode.CreateNew,
                           FileAccess.Write, FileShare.None)) {
                    source.CopyTo(target);
                    // Flushing to disk ensures the helper opens the complete copy.
                    target.Flush(true);
                }
            // The copy is checked under its temporary name. If that check fails, the finally block
            // deletes it. After a successful move the temporary file no longer exists, so the
            // cleanup does nothing.
            var result = Read(temp, true);
            File.Move(temp, path);
            try { RememberPath(path); }
            catch (Exception ex) {
                // At this point the copy already exists at path, but the active database is still
                // the previous one.
                throw new IOException(
                    "Zapisano kopię bazy, ale nie udało się ustawić jej jako aktywnej. " + ex.Message,
                    ex);
            }
            return result;
        } finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    static string ValidatePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path) ||
            !string.Equals(Path.GetExtension(path), ".mdb",
                StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Wskaż pełną ścieżkę do pliku .mdb.");
        // The extension check ignores case, so "C:\x\..\b.MDB" passes and is normalised to
        // "C:\b.MDB".
        return Path.GetFullPath(path);
    }
    static CatalogResult Read(string path, bool requireExisting)
    {
        return Send(new CatalogRequest { Action = "read", DatabasePath = path,
            RequireExisting = requireExisting });
    }
    void RememberPath(string path)
    {
        var directory = Path.GetDirectoryName(settingsPath);
        Directory.CreateDirectory(directory);
        // The text is written to a temporary file and then swapped in, so the settings file is
        // never left half-written.
        var temporary = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
        try {
            File.WriteAllText(temporary, path);
            if (File.Exists(settingsPath)) File.Replace(temporary, settingsPath, null);
            else File.Move(temporary, settingsPath);
        } finally { if (File.Exists(temporary)) File.Delete(temporary); }
        // The in-memory path changes only after the settings file was written.
        selectedPath = path;
        loaded = true;
    }
    static CatalogResult Send(CatalogRequest request)
    {
        using (var process = Process.Start(new ProcessStartInfo {
                   FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                       "ProgramCMR.Access.exe"),
                   CreateNoWindow = true, UseShellExecute = false,
                   RedirectStandardInput = true, RedirectStandardOutput = true,
                   RedirectStandardError = true })) {
            // Reading stderr starts before the request is written, so a helper that fills its
            // error pipe cannot stall.
            var errorTask = process.StandardError.ReadToEndAsync();
            var serializer = new DataContractJsonSerializer(typeof(CatalogRequest));
            using (var input = new MemoryStream()) {
                serializer.WriteObject(input, request);
                var bytes = input.ToArray();
                // Disposing the stream closes stdin, which tells the helper the request is
                // complete.
                using (var stream = process.StandardInput.BaseStream)
                    stream.Write(bytes, 0, bytes.Length);
            }
            using (var output = new MemoryStream()) {
                var copy = process.StandardOutput.BaseStream.CopyToAsync(output);
                // Output is copied while waiting for up to 12000 ms. Kill may throw if the process
                // has already exited, and that exception is ignored.
                if (!process.WaitForExit(12000)) {
                    try { process.Kill(); } catch (InvalidOperationException) { }
                    throw new IOException("Przekroczono czas otwierania kartoteki Access. Spróbuj ponownie.");
                }
                copy.GetAwaiter().GetResult();
                // A non-zero exit code or empty output is reported together with the helper's
                // stderr text.
                if (process.ExitCode != 0 || output.Length == 0)
                    throw new IOException("Nie udało się uruchomić modułu Access. " +
                        errorTask.GetAwaiter().GetResult().Trim());
                output.Position = 0;
                var result = (CatalogResult)new DataContractJsonSerializer(
                    typeof(CatalogResult)).ReadObject(output);
                // Errors reported by the helper become exceptions, so callers only ever receive
                // successful results.
                if (!string.IsNullOrEmpty(result.Error)) throw new IOException(result.Error);
                return result;
            }
        }
    }
}
