/*
 * Shows a catalog of companies or locations from a CatalogStore, filtered live by a Polish
 * culture-aware search, and offers dialogs to add or edit entries, open or copy the database file,
 * and export both lists as CSV files inside a zip. The constructor reads the store into a
 * snapshot, then builds the controls. Refresh filters that snapshot into the list, and
 * UpdateSelection keeps the buttons and address panel in step with the selected row. After an edit
 * or a database change the snapshot is reread and the search is cleared. The file also holds a
 * serializable consignment-note draft whose Validate method collects readable error messages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace ProgramCmr
{
    /// <summary>
    /// The nullable constructor flag sets the mode. Null means free browsing with a category
    /// choice, export and database buttons. A value locks the category and shows the insert button,
    /// and Choose closes the window by setting DialogResult, so in that mode the window must be
    /// opened with ShowDialog.
    /// </summary>
    sealed class CatalogWindow : Window
    {
        readonly CatalogStore store;
        /// <summary>
        /// Snapshot that Refresh filters, never the store itself; it is replaced after a successful
        /// edit or database switch.
        /// </summary>
        CatalogResult catalog;
        readonly ComboBox categories = new ComboBox();
        readonly TextBox search = new TextBox();
        readonly ListBox list = new ListBox();
        readonly TextBlock address = new TextBlock { TextWrapping = TextWrapping.Wrap };
        readonly Button edit;

        /// <summary>
        /// Index 1 is "Lokalizacje" only because it is the second item added to the combo box, so
        /// the order of those Add calls must not change.
        /// </summary>
        bool Locations => categories.SelectedIndex == 1;
        public CatalogEntry SelectedEntry { get; private set; }
        readonly Button select;

        public CatalogWindow(Window owner, CatalogStore store, bool? locations)
        {
            this.store = store; catalog = store.Read();
            Title = "Kartoteka CMR"; Owner = owner; Width = 655; Height = 560; MinWidth = 505; MinHeight = 440;
            WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
            Background = Brushes.White; FontSize = 14;

            var root = new DockPanel { Margin = new Thickness(20) };
            var filter = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            filter.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
            filter.ColumnDefinitions.Add(new ColumnDefinition());
            categories.Items.Add("Firmy"); categories.Items.Add("Lokalizacje");
            // Null enables the combo and starts on companies; true locks it on locations; false
            // locks it on companies.
            categories.IsEnabled = !locations.HasValue;
            categories.SelectedIndex = locations == true ? 1 : 0;
            categories.Margin = new Thickness(0, 0, 10, 0);
            Grid.SetColumn(categories, 0); filter.Children.Add(categories);
            var label = new Label { Content = "Szukaj po nazwie lub adresie", Padding = new Thickness(0, 0, 0, 4) };
            label.Target = search;
            var searchPanel = new StackPanel(); searchPanel.Children.Add(label); searchPanel.Children.Add(search);
            Grid.SetColumn(searchPanel, 1); filter.Children.Add(searchPanel);
            DockPanel.SetDock(filter, Dock.Top); root.Children.Add(filter);

            var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            select = MainWindow.Button("Wstaw do CMR", (_, __) => Choose(), true); select.Visibility = locations.HasValue ? Visibility.Visible : Visibility.Collapsed;
            actions.Children.Add(select);
            actions.Children.Add(MainWindow.Button("Dodaj", (_, __) => Edit(new CatalogEntry()), false));
            edit = MainWindow.Button("Edytuj", (_, __) => Edit(list.SelectedItem as CatalogEntry), false);
            actions.Children.Add(edit);
            var export = MainWindow.Button("Eksport CSV", (_, __) => Export(), false); export.Visibility = locations.HasValue ? Visibility.Collapsed : Visibility.Visible; actions.Children.Add(export);
            var database = MainWindow.Button("Lokalizacja bazy…", (_, __) =>
            {
                // A null result means the dialog was cancelled or nothing succeeded, so the
                // current list stays as it is.
                var changed = ShowDatabaseSettings(this, store);
                if (changed == null) return;
                catalog = changed; search.Clear(); Refresh();
            }, false); database.Visibility = locations.HasValue ? Visibility.Collapsed : Visibility.Visible;
            actions.Children.Add(database);
            var close = MainWindow.Button("Zamknij", (_, __) => Close(), false); close.IsCancel = true; actions.Children.Add(close);
            DockPanel.SetDock(actions, Dock.Bottom); root.Children.Add(actions);
            var addressBorder = new Border
            {
                MinHeight = 54, MaxHeight = 100, Padding = new Thickness(8),
                Background = new SolidColorBrush(Color.FromRgb(239, 244, 247)), Margin = new Thickness(0, 8, 0, 0),
                Child = new ScrollViewer { Content = address, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
            };
            DockPanel.SetDock(addressBorder, Dock.Bottom);
            root.Children.Add(addressBorder);

            list.SelectionChanged += (_, __) => UpdateSelection();
            // These handlers are attached after SelectedIndex was set, so no Refresh runs before
            // the list and the buttons exist; the Refresh call below does the first fill.
            categories.SelectionChanged += (_, __) => Refresh();
            search.TextChanged += (_, __) => Refresh();
            root.Children.Add(list);
            Content = root; Refresh();
        }

        /// <summary>
        /// Returns the store's new catalog after a successful open or copy, and null on cancel or
        /// close. A failed operation only writes its message into the feedback text and keeps the
        /// dialog open, so result is set only when DialogResult becomes true.
        /// </summary>
        public static CatalogResult ShowDatabaseSettings(Window owner, CatalogStore store)
        {
            var dialog = new Window { Owner = owner, Title = "Lokalizacja bazy danych", Width = 610, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false, FontSize = 14 };
            var panel = new StackPanel { Margin = new Thickness(24) };
            var path = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Padding = new Thickness(6) };
            var feedback = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DarkRed };
            string current = null;
            // If the saved path cannot be read, current stays null and the copy button is disabled
            // below, because it needs a file name to suggest.
            try { current = path.Text = store.DatabasePath; }
            catch (Exception exception) { feedback.Text = "Nie udało się odczytać zapisanej ścieżki. " + exception.Message; }
            AddField(panel, "Aktualna ścieżka do kartoteki", path);
            panel.Children.Add(new TextBlock { Text = "Możesz otworzyć istniejącą kartotekę lub zapisać kopię bieżącej bazy i kontynuować pracę na kopii.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
            panel.Children.Add(feedback);
            CatalogResult result = null;
            var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            actions.Children.Add(MainWindow.Button("Wybierz istniejącą bazę…", (_, __) =>
            {
                var dialogBox = new OpenFileDialog { Filter = "Baza Access (*.mdb)|*.mdb", CheckFileExists = true, Multiselect = false };
                if (dialogBox.ShowDialog(dialog) != true) return;
                try { result = store.UseExistingDatabase(dialogBox.FileName); dialog.DialogResult = true; }
                catch (Exception exception) { feedback.Text = exception.Message; }
            }, true));
            var copy = MainWindow.Button("Skopiuj bazę do…", (_, __) =>
            {
                // No overwrite prompt is shown; choosing an existing file is left to CopyDatabase.
                var dialogBox = new SaveFileDialog { FileName = Path.GetFileName(current), Filter = "Baza Access (*.mdb)|*.mdb", DefaultExt = ".mdb", AddExtension = true, OverwritePrompt = false, CheckPathExists = true };
                if (dialogBox.ShowDialog(dialog) != true) return;
                try { result = store.CopyDatabase(dialogBox.FileName); dialog.DialogResult = true; }
                catch (Exception exception) { feedback.Text = exception.Message; }
            }, false); copy.IsEnabled = current != null;
            actions.Children.Add(copy);
            var cancel = MainWindow.Button("Anuluj", (_, __) => dialog.DialogResult = false, false); cancel.IsCancel = true; actions.Children.Add(cancel);
            panel.Children.Add(actions); dialog.Content = panel;
            return dialog.ShowDialog() == true ? result : null;
        }

        /// <summary>
        /// Edits go into a separate replacement object, and the passed entry is updated only after
        /// store.Save returns true. Cancelling, invalid input or a rejected save leave the entry
        /// unchanged, and the method returns true only when the save succeeded.
        /// </summary>
        public static bool SaveEntry(Window owner, CatalogStore store, bool locations, CatalogEntry entry, List<CatalogEntry> companies)
        {
            var dialog = new Window { Owner = owner, Title = locations ? "Lokalizacja" : "Firma", Width = 505, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false, FontSize = 14 };
            var panel = new StackPanel { Margin = new Thickness(24) };
            var name = new TextBox { Text = entry.Name ?? "", MaxLength = 150, MinHeight = 28 };
            var address = new TextBox { Text = entry.Address ?? "", MaxLength = 1647, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 108, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            var company = new ComboBox { MinHeight = 28, DisplayMemberPath = nameof(CatalogEntry.Name), SelectedValuePath = nameof(CatalogEntry.Id) };
            if (locations)
            {
                // The placeholder has a null Id, so picking it stores a null CompanyId and leaves
                // the location unassigned.
                company.ItemsSource = new[] { new CatalogEntry { Name = "Bez przypisanej firmy" } }.Concat(companies).ToList();
                // An unknown or null CompanyId leaves SelectedIndex at -1, which falls back to the
                // placeholder.
                company.SelectedValue = entry.CompanyId; if (company.SelectedIndex < 0) company.SelectedIndex = 0;
            }
            AddField(panel, locations ? "Nazwa lokalizacji" : "Nazwa firmy", name);
            AddField(panel, "Adres (ulica, kod, miejscowość, kraj)", address);
            if (locations) AddField(panel, "Firma (opcjonalnie)", company);
            var feedback = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DarkRed }; panel.Children.Add(feedback);
            var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            var save = MainWindow.Button("Zapisz do kartoteki", (_, __) =>
            {
                var newName = name.Text.Trim();
                var newAddress = address.Text.Trim();
                // Trimming comes first, so a name or address made only of spaces counts as empty.
                if (newName.Length == 0 || newAddress.Length == 0) { feedback.Text = "Uzupełnij nazwę i adres."; return; }
                var replacement = new CatalogEntry
                {
                    Id = entry.Id,
                    Name = newName,
                    Address = newAddress,
                    CompanyId = locations ? company.SelectedValue as string : null
                };
                try
                {
                    // A false result from Save is reported as a duplicate entry; exceptions are
                    // shown in the dialog rather than closing it.
                    if (!store.Save(replacement, locations)) { feedback.Text = "Taki wpis już istnieje w kartotece."; return; }
                    entry.Name = replacement.Name; entry.Address = replacement.Address; entry.CompanyId = replacement.CompanyId;
                    dialog.DialogResult = true;
                }
                catch (Exception exception) { feedback.Text = exception.Message; }
            }, true); save.IsDefault = true; actions.Children.Add(save);
            var cancel = MainWindow.Button("Anuluj", (_, __) => dialog.DialogResult = false, false); cancel.IsCancel = true; actions.Children.Add(cancel);
            panel.Children.Add(actions); dialog.Content = panel;
            // An empty name means a new entry, so focus starts on the name; otherwise it starts on
            // the address.
            if (string.IsNullOrWhiteSpace(name.Text)) dialog.Loaded += (_, __) => name.Focus();
            else dialog.Loaded += (_, __) => address.Focus();
            return dialog.ShowDialog() == true;
        }

        static void AddField(Panel panel, string label, Control control)
        {
            panel.Children.Add(new Label { Content = label, Target = control, Padding = new Thickness(0, 0, 0, 4) });
            control.Margin = new Thickness(0, 0, 0, 12); panel.Children.Add(control);
        }

        /// <summary>
        /// Matching is a case-insensitive substring search over name, address and company name,
        /// using Polish culture rules, so "łódź" finds "ŁÓDŹ". An empty query keeps every entry.
        /// </summary>
        void Refresh()
        {
            var query = search.Text.Trim(); var compare = CultureInfo.GetCultureInfo("pl-PL").CompareInfo;
            var source = Locations ? catalog.Locations : catalog.Companies;
            list.ItemsSource = source.Where(entry => query.Length == 0 || compare.IndexOf(entry.Name, query, CompareOptions.IgnoreCase) >= 0 || compare.IndexOf(entry.Address, query, CompareOptions.IgnoreCase) >= 0 || compare.IndexOf(entry.CompanyName ?? "", query, CompareOptions.IgnoreCase) >= 0).ToList();
            // The first match is always selected after filtering. The explicit UpdateSelection
            // also covers the case where no selection-change event fires, for example an empty
            // result after an empty result.
            list.SelectedIndex = list.Items.Count > 0 ? 0 : -1;
            UpdateSelection();
        }

        void UpdateSelection()
        {
            var entry = list.SelectedItem as CatalogEntry;
            // Edit and insert are enabled only while a row is selected; the insert button keeps
            // this state even when it is collapsed.
            edit.IsEnabled = select.IsEnabled = entry != null;
            address.Text = entry != null ? entry.Address : "Brak wpisów pasujących do wyszukiwania.";
        }

        void Choose()
        {
            SelectedEntry = list.SelectedItem as CatalogEntry;
            if (SelectedEntry != null) DialogResult = true;
        }

        void Edit(CatalogEntry entry)
        {
            // A null entry (Edit pressed with nothing selected) or a cancelled dialog changes
            // nothing. After a save the whole store is reread, and if that read fails the old
            // snapshot stays on screen.
            if (entry == null || !SaveEntry(this, store, Locations, entry, catalog.Companies)) return;
            try { catalog = store.Read(); search.Clear(); Refresh(); }
            catch (Exception exception) { MessageBox.Show(this, exception.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        void Export()
        {
            var dialog = new SaveFileDialog { FileName = "Kartoteka-CMR.zip", Filter = "Archiwum ZIP (*.zip)|*.zip", DefaultExt = ".zip", AddExtension = true };
            if (dialog.ShowDialog(this) != true) return;
            // The export reads the store again instead of using the snapshot, so it reflects the
            // database as it is now.
            try { WriteExport(dialog.FileName, store.Read()); MessageBox.Show(this, "Wyeksportowano firmy i lokalizacje.", Title, MessageBoxButton.OK, MessageBoxImage.Information); }
            catch (Exception exception) { MessageBox.Show(this, exception.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        internal static void WriteExport(string path, CatalogResult data)
        {
            // The temporary file sits in the target's directory, so the later Replace or Move
            // stays on the same volume, which File.Replace requires. The GUID name with CreateNew
            // never overwrites an existing file.
            var temporary = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
                {
                    // Companies are written without a CompanyId column; only locations carry one.
                    WriteCsv(zip, "Companies.csv", "Id,Name,Address", data.Companies.Select(entry => new[] { entry.Id, entry.Name, entry.Address }));
                    WriteCsv(zip, "Locations.csv", "Id,CompanyId,Name,Address", data.Locations.Select(entry => new[] { entry.Id, entry.CompanyId, entry.Name, entry.Address }));
                }
                // An existing target is swapped in one step, and a new target is simply moved into
                // place. If anything throws, the finally block removes the leftover temporary file
                // and an existing target is left as it was.
                if (File.Exists(path)) File.Replace(temporary, path, null);
                else File.Move(temporary, path);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }

        static void WriteCsv(ZipArchive zip, string name, string header, IEnumerable<string[]> records)
        {
            using (var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false)))
            {
                writer.WriteLine(header);
                // Every non-null value is quoted, with inner quotes doubled, so commas and line
                // breaks inside addresses survive. For example, Trans "A" becomes "Trans ""A""".
                // Null becomes an empty unquoted field, which keeps it distinct from an empty
                // string written as "". The UTF-8 encoding is created without a byte order mark.
                foreach (var record in records) writer.WriteLine(string.Join(",", record.Select(value => value == null ? "" : "\"" + value.Replace("\"", "\"\"") + "\"")));
            }
        }
    }

    [DataContract]
    sealed class CmrDraft
    {
        [DataMember] public Guid Id = Guid.NewGuid();
        [DataMember] public DateTime SavedUtc;
        [DataMember] public Dictionary<string, string> Fields = new Dictionary<string, string>();
        [DataMember] public List<CmrGoods> Goods = new List<CmrGoods>();

        /// <summary>
        /// A missing key and a null value both come back as an empty string, so the checks below
        /// never see null.
        /// </summary>
        public string Get(string key) { string value; return Fields.TryGetValue(key, out value) ? value ?? "" : ""; }

        public List<string> Validate()
        {
            var errors = new List<string>();
            foreach (var field in CmrFields.All.Where(f => f.Required)) if (string.IsNullOrWhiteSpace(Get(field.Key))) errors.Add("Uzupełnij: " + field.Label + ".");
            // An empty date is skipped here because only the required check reports it. The
            // message names the pickup date for "pickupDate" and the issue date for every other
            // date field.
            foreach (var field in CmrFields.All.Where(f => f.IsDate)) { DateTime value; if (Get(field.Key).Length > 0 && !CmrFields.TryParseDate(Get(field.Key), out value)) errors.Add("Wybierz poprawną datę " + (field.Key == "pickupDate" ? "przyjęcia" : "wystawienia") + " z kalendarza."); }
            if (Goods.Count == 0) errors.Add("Dodaj co najmniej jedną pozycję towarową.");
            for (int i = 0; i < Goods.Count; i++)
            {
                var item = Goods[i];
                if (string.IsNullOrWhiteSpace(item.Description) || string.IsNullOrWhiteSpace(item.Packaging)) errors.Add("Towar " + (i + 1) + ": uzupełnij nazwę i opakowanie.");
                int count;
                // NumberStyles.None accepts digits only: "12" passes, while " 12", "+3" or "1,000"
                // fail, and "0" fails the count of at least one.
                if (!int.TryParse(item.Count, NumberStyles.None, CultureInfo.InvariantCulture, out count) || count < 1) errors.Add("Towar " + (i + 1) + ": wpisz dodatnią liczbę sztuk.");
                // At least one quantity measure is required; OtherQuantity is free text and is not
                // checked for a number.
                if (string.IsNullOrWhiteSpace(item.Weight) && string.IsNullOrWhiteSpace(item.Volume) && string.IsNullOrWhiteSpace(item.OtherQuantity)) errors.Add("Towar " + (i + 1) + ": podaj masę, objętość lub inną miarę ilości.");
                // Weight and volume share one message, so a single row adds at most one error for
                // either of them.
                if (!IsOptionalPositiveDecimal(item.Weight) || !IsOptionalPositiveDecimal(item.Volume)) errors.Add("Towar " + (i + 1) + ": masa i objętość muszą być dodatnimi liczbami.");
            }
            return errors;
        }

        static bool IsOptionalPositiveDecimal(string text)
        {
            // Blank means the value was not given, which is allowed here; the rule that some
            // quantity must exist is checked separately.
            if (string.IsNullOrWhiteSpace(text)) return true;
            decimal value;
            // The comma becomes a dot, so "2,5" parses as 2.5. AllowDecimalPoint rejects signs and
            // thousands separators, so "-1" and "1.234,5" (which becomes "1.234.5") fail, and "0"
            // fails the greater-than-zero test.
            return decimal.TryParse(text.Trim().Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value) && value > 0m;
        }
    }

    [DataContract]
    sealed class CmrGoods
    {
        [DataMember] public string Marks { get; set; }
        [DataMember] public string Count { get; set; }
        [DataMember] public string Packaging { get; set; }
        [DataMember] public string Description { get; set; }
        [DataMember] public string StatisticalCode { get; set; }
        [DataMember] public string Weight { get; set; }
        [DataMember] public string Volume { get; set; }
        [DataMember] public string OtherQuantity { get; set; }
        /// <summary>
        /// True when any field holds more than whitespace, which tells a started goods row apart
        /// from a blank one.
        /// </summary>
        public bool HasContent() { return new[] { Marks, Count, Packaging, Description, StatisticalCode, Weight, Volume, OtherQuantity }.Any(value => !string.IsNullOrWhiteSpace(value)); }
    }
}
