/*
 * Reads one JSON request from standard input, makes sure the Access file exists, and then either
 * lists both tables or saves one entry. Main decides between checking for an existing file and
 * building one with EnsureDatabase, then opens a single OLE DB connection. It passes that
 * connection to Read or Save. Save stores an EntryKey hash in a column with a unique index, so the
 * database itself rejects duplicates. Every failure is turned into the Error text of a
 * CatalogResult, and that result is always written to standard output.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using ProgramCmr;

namespace ProgramCmr {
    /// <summary>
    /// One shape is used for both companies and locations; CompanyId and CompanyName are only
    /// filled for locations.
    /// </summary>
    [DataContract]
    internal sealed class CatalogEntry {
        [DataMember] public string Id { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public string Address { get; set; }
        [DataMember] public string CompanyId { get; set; }
        [DataMember] public string CompanyName { get; set; }
        /// <summary>
        /// Not a DataMember, so it is never serialized; the CRLF here is why Save forbids line
        /// breaks in Name.
        /// </summary>
        public string CmrText { get { return Name + "\r\n" + Address; } }
        /// <summary>
        /// For example, Name "Depot" with CompanyName "North" gives "Depot (North)", while an empty
        /// CompanyName gives just "Depot".
        /// </summary>
        public override string ToString() { return Name + (string.IsNullOrEmpty(CompanyName) ? "" : " (" + CompanyName + ")"); }
    }
    [DataContract]
    internal sealed class CatalogRequest {
        [DataMember] public string DatabasePath { get; set; }
        /// <summary>
        /// When true, a missing file is an error instead of being created.
        /// </summary>
        [DataMember] public bool RequireExisting { get; set; }
        [DataMember] public string Action { get; set; }
        /// <summary>
        /// Picks the target table for a save: true for Locations, false for Companies.
        /// </summary>
        [DataMember] public bool Locations { get; set; }
        [DataMember] public CatalogEntry Entry { get; set; }
    }
    [DataContract]
    internal sealed class CatalogResult {
        [DataMember] public string Error { get; set; }
        /// <summary>
        /// True only when Save returned false because the entry clashed with a unique key.
        /// </summary>
        [DataMember] public bool Duplicate { get; set; }
        [DataMember] public List<CatalogEntry> Companies { get; set; }
        [DataMember] public List<CatalogEntry> Locations { get; set; }
    }
}

internal static class AccessProgram {
    private const string Provider = "Microsoft.Jet.OLEDB.4.0";

    [STAThread]
    private static int Main() {
        CatalogResult result = new CatalogResult();
        try {
            CatalogRequest request = (CatalogRequest)new DataContractJsonSerializer(typeof(CatalogRequest))
                .ReadObject(Console.OpenStandardInput());
            string path = request.DatabasePath;
            if (request.RequireExisting) {
                if (!File.Exists(path)) throw new FileNotFoundException("Nie można otworzyć wybranego pliku MDB.", path);
            } else EnsureDatabase(path);
            using (OleDbConnection connection = new OleDbConnection(ConnectionString(path))) {
                connection.Open();
                if (request.Action == "read") {
                    result.Locations = Read(connection, true);
                    result.Companies = Read(connection, false);
                } else if (request.Action == "save")
                    result.Duplicate = !Save(connection, request.Entry, request.Locations);
                else throw new InvalidOperationException("Nieznana operacja kartoteki.");
            }
        } catch (Exception ex) { result.Error = "Kartoteka Access: " + ex.Message; }
        // Reached on success and on failure alike, and the exit code is always 0, so callers must
        // inspect Error.
        new DataContractJsonSerializer(typeof(CatalogResult)).WriteObject(Console.OpenStandardOutput(), result);
        return 0;
    }

    /// <summary>
    /// The Engine Type setting is added only when ADOX creates a new file.
    /// </summary>
    private static string ConnectionString(string path, bool create = false) {
        OleDbConnectionStringBuilder builder = new OleDbConnectionStringBuilder {
            Provider = Provider,
            DataSource = path
        };
        if (create) builder["Jet OLEDB:Engine Type"] = 5;
        return builder.ConnectionString;
    }

    /// <summary>
    /// Builds the schema in a uniquely named temporary file and moves it into place last, so a
    /// half-built database never appears at path.
    /// </summary>
    private static void EnsureDatabase(string path) {
        if (File.Exists(path)) return;
        string directory = Path.GetDirectoryName(Path.GetFullPath(path));
        Directory.CreateDirectory(directory);
        string temporary = Path.Combine(directory, "CMR-" + Guid.NewGuid().ToString("N") + ".mdb");
        try {
            Type catalogType = Type.GetTypeFromProgID("ADOX.Catalog");
            if (catalogType == null) throw new InvalidOperationException("Brakuje składnika Windows ADOX.");
            dynamic catalog = Activator.CreateInstance(catalogType);
            try {
                catalog.Create(ConnectionString(temporary, true));
                // The catalog's connection is closed and both COM objects are released so they
                // hold no lock on the temporary file.
                dynamic connection = catalog.ActiveConnection;
                try { connection.Close(); }
                finally { System.Runtime.InteropServices.Marshal.ReleaseComObject(connection); }
            } finally { System.Runtime.InteropServices.Marshal.ReleaseComObject(catalog); }
            using (OleDbConnection connection = new OleDbConnection(ConnectionString(temporary))) {
                connection.Open();
                string[] commands = {
                    "CREATE TABLE [Companies] ([Id] TEXT(36) NOT NULL, [Name] TEXT(150) NOT NULL, " +
                    "[Address] MEMO NOT NULL, [EntryKey] TEXT(64) NOT NULL, CONSTRAINT [PK_Companies] PRIMARY KEY ([Id]))",
                    "CREATE TABLE [Locations] ([Id] TEXT(36) NOT NULL, [CompanyId] TEXT(36), [Name] TEXT(150) NOT NULL, " +
                    "[Address] MEMO NOT NULL, [EntryKey] TEXT(64) NOT NULL, CONSTRAINT [PK_Locations] PRIMARY KEY ([Id]), " +
                    "CONSTRAINT [FK_Locations_Companies] FOREIGN KEY ([CompanyId]) REFERENCES [Companies] ([Id]))",
                    "CREATE UNIQUE INDEX [UX_Companies_EntryKey] ON [Companies] ([EntryKey])",
                    "CREATE UNIQUE INDEX [UX_Locations_EntryKey] ON [Locations] ([EntryKey])"
                };
                // The unique EntryKey indexes are what later make Save detect duplicates.
                foreach (string commandText in commands) using (OleDbCommand command = new OleDbCommand(commandText, connection)) command.ExecuteNonQuery();
            }
            // Drops pooled OLE DB resources so that nothing keeps the temporary file open when it
            // is moved.
            OleDbConnection.ReleaseObjectPool();
            try { File.Move(temporary, path); }
            catch (IOException) { if (!File.Exists(path)) throw; }
        } finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// For locations, a LEFT JOIN keeps rows that have no company, leaving CompanyName null;
    /// ordering by Id after Name gives a stable order for equal names.
    /// </summary>
    private static List<CatalogEntry> Read(OleDbConnection connection, bool locations) {
        List<CatalogEntry> rows = new List<CatalogEntry>();
        string sql = locations ?
            "SELECT L.[Id], L.[Name], L.[Address], L.[CompanyId], C.[Name] FROM [Locations] L " +
            "LEFT JOIN [Companies] C ON L.[CompanyId] = C.[Id] ORDER BY L.[Name], L.[Id]" :
            "SELECT [Id], [Name], [Address] FROM [Companies] ORDER BY [Name], [Id]";
        using (OleDbCommand command = new OleDbCommand(sql, connection))
        using (OleDbDataReader reader = command.ExecuteReader())
            while (reader.Read())
                rows.Add(new CatalogEntry {
                    Id = reader.GetString(0), Name = reader.GetString(1), Address = reader.GetString(2),
                    CompanyId = locations && !reader.IsDBNull(3) ? reader.GetString(3) : null,
                    CompanyName = locations && !reader.IsDBNull(4) ? reader.GetString(4) : null
                });
        return rows;
    }

    /// <summary>
    /// Returns true when exactly one row was written and false on a unique-key clash; any other
    /// failure throws.
    /// </summary>
    private static bool Save(OleDbConnection connection, CatalogEntry entry, bool locations) {
        string name = (entry.Name ?? "").Trim(), address = (entry.Address ?? "").Trim();
        // Name fits TEXT(150), and the total counts the two CRLF characters added by CmrText: for
        // example, 150 + 1647 + 2 = 1799, which stays within 1800.
        if (name.Length == 0 || name.Length > 150 || address.Length == 0 || address.Length > 1647 ||
            name.Length + address.Length + 2 > 1800 || name.Contains("\n") || name.Contains("\r"))
            throw new ArgumentException("Podaj nazwę i adres mieszczące się w formularzu CMR.");

        bool add = string.IsNullOrEmpty(entry.Id);
        // Guid.Parse throws on a malformed id, and the message ends up in Error; the "D" format
        // matches how ids are stored.
        string id = add ? Guid.NewGuid().ToString("D") : Guid.Parse(entry.Id).ToString("D");
        string company = locations && !string.IsNullOrEmpty(entry.CompanyId) ?
            Guid.Parse(entry.CompanyId).ToString("D") : null;
        string table = locations ? "[Locations]" : "[Companies]";
        // OLE DB parameters are positional, so the Parameters.Add order below must follow the
        // placeholder order, with Id last in both the INSERT and the UPDATE.
        string sql = add ?
            "INSERT INTO " + table + " ([Name], [Address], [EntryKey], " + (locations ? "[CompanyId], " : "") + "[Id]) VALUES (?, ?, ?, " + (locations ? "?, " : "") + "?)" :
            "UPDATE " + table + " SET [Name] = ?, [Address] = ?, [EntryKey] = ?" + (locations ? ", [CompanyId] = ?" : "") + " WHERE [Id] = ?";
        using (OleDbCommand command = new OleDbCommand(sql, connection)) {
            command.Parameters.Add("Name", OleDbType.VarWChar, 150).Value = name;
            command.Parameters.Add("Address", OleDbType.LongVarWChar).Value = address;
            command.Parameters.Add("EntryKey", OleDbType.VarWChar, 64).Value = EntryKey(name, address, company);
            if (locations) command.Parameters.Add("CompanyId", OleDbType.VarWChar, 36).Value = (object)company ?? DBNull.Value;
            command.Parameters.Add("Id", OleDbType.VarWChar, 36).Value = id;
            // An UPDATE that touches zero rows means the id no longer exists.
            try { if (command.ExecuteNonQuery() != 1) throw new InvalidOperationException("Wpis nie jest już dostępny. Odśwież kartotekę."); }
            catch (OleDbException ex) {
                foreach (OleDbError error in ex.Errors)
                    if (error.NativeError == -1605 || error.NativeError == 3022 || error.SQLState == "3022") return false;
                throw;
            }
        }
        return true;
    }

    private static string EntryKey(string name, string address, string company) {
        // The separator keeps "AB"+"C" distinct from "A"+"BC"; a null company adds nothing to the
        // concatenation.
        string material = name + "\u001F" + address + "\u001F" + company;
        // Uppercasing and collapsing whitespace make "North  Ltd" and "north ltd" produce the same
        // key, including line breaks in the address.
        material = Regex.Replace(material.Normalize(NormalizationForm.FormC).ToUpperInvariant(), @"\s+", " ");
        // A 32-byte SHA-256 digest becomes 64 hex characters, which exactly fills the TEXT(64)
        // column.
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(material))).Replace("-", "");
    }
}
