/*
 * The main window: one input per CmrFields entry, the goods table, demo parties and catalogue
 * look-ups beside the address boxes, the saved drafts and the three examples, and the actions that
 * validate the form and then preview, print or save it as PDF. The form is gathered into the
 * current draft, so saving it again replaces the same file. The controls are built in code.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace ProgramCmr
{
    sealed class MainWindow : Window
    {
        readonly DraftStore store;
        readonly CatalogStore catalog;
        /// <summary>
        /// A TextBox for each text field and a CalendarDatePicker for each date field, by key.
        /// </summary>
        readonly Dictionary<string, Control> inputs = new Dictionary<string, Control>();
        readonly ObservableCollection<CmrGoods> goods = new ObservableCollection<CmrGoods>();
        readonly DataGrid goodsGrid;
        readonly ComboBox examples = new ComboBox { ItemsSource = Samples.Names, SelectedIndex = 0, Width = 230, Margin = new Thickness(0, 0, 8, 8) };
        readonly ComboBox drafts = new ComboBox { Width = 320, Margin = new Thickness(0, 0, 8, 8) };
        readonly TextBlock draftStatus = new TextBlock { Foreground = Brushes.DarkRed, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 8) };
        /// <summary>
        /// The draft that the form is gathered into; it keeps its Id, so each save replaces its file.
        /// </summary>
        CmrDraft current = new CmrDraft();

        public MainWindow(DraftStore store, CatalogStore catalog)
        {
            this.store = store; this.catalog = catalog;
            Title = "ProgramCMR — list przewozowy CMR"; Width = 1170; Height = 780; MinWidth = 800; MinHeight = 500;
            WindowStartupLocation = WindowStartupLocation.CenterScreen; Background = Brushes.White; FontSize = 14;
            using (var icon = typeof(MainWindow).Assembly.GetManifestResourceStream("ProgramCmr.Icon.png"))
                Icon = BitmapFrame.Create(icon, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);

            var root = new DockPanel { Margin = new Thickness(16) };
            var top = new WrapPanel();
            top.Children.Add(examples);
            top.Children.Add(Button("Wczytaj przykład", (_, __) => Fill(Samples.Create(examples.SelectedIndex)), false));
            top.Children.Add(drafts);
            top.Children.Add(Button("Otwórz szkic", (_, __) => { if ((drafts.SelectedItem as ComboBoxItem)?.Tag is CmrDraft draft) Fill(draft); }, false));
            top.Children.Add(draftStatus);
            DockPanel.SetDock(top, Dock.Top); root.Children.Add(top);

            var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            actions.Children.Add(Button("Zapisz szkic", (_, __) => Run(() => { store.Save(Gather()); RefreshDrafts(); }), true));
            actions.Children.Add(Button("Podgląd", (_, __) => Run(Preview), false));
            actions.Children.Add(Button("Drukuj…", (_, __) => Run(Print), false));
            actions.Children.Add(Button("Zapisz PDF…", (_, __) => Run(SavePdf), false));
            actions.Children.Add(Button("Kartoteka…", (_, __) => OpenCatalog(null, null), false));
            actions.Children.Add(Button("O aplikacji", (_, __) => { var about = CreateAboutDialog(); about.Owner = this; about.ShowDialog(); }, false));
            DockPanel.SetDock(actions, Dock.Bottom); root.Children.Add(actions);

            var form = new StackPanel();
            var fields = new WrapPanel();
            foreach (var field in CmrFields.All) fields.Children.Add(FieldPanel(field));
            form.Children.Add(fields);
            goodsGrid = new DataGrid { ItemsSource = goods, AutoGenerateColumns = false, CanUserAddRows = true, CanUserDeleteRows = true, MinHeight = 120, HeadersVisibility = DataGridHeadersVisibility.Column };
            // Boxes 6 to 12 of the form, one column per CmrGoods property.
            string[,] columns = { { "6. Cechy i numery", nameof(CmrGoods.Marks) }, { "7. Ilość sztuk", nameof(CmrGoods.Count) }, { "8. Sposób opakowania", nameof(CmrGoods.Packaging) }, { "9. Rodzaj towaru", nameof(CmrGoods.Description) }, { "10. Numer statystyczny", nameof(CmrGoods.StatisticalCode) }, { "11. Waga brutto w kg", nameof(CmrGoods.Weight) }, { "12. Objętość w m³", nameof(CmrGoods.Volume) }, { "12. Inna miara", nameof(CmrGoods.OtherQuantity) } };
            for (int i = 0; i < columns.GetLength(0); i++) goodsGrid.Columns.Add(new DataGridTextColumn { Header = columns[i, 0], Binding = new Binding(columns[i, 1]) });
            form.Children.Add(new Label { Content = "Towary", Target = goodsGrid, Padding = new Thickness(0, 0, 0, 4) });
            form.Children.Add(goodsGrid);
            root.Children.Add(new ScrollViewer { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Content = root;
            RefreshDrafts();
        }

        /// <summary>
        /// Label, input and, beside the address boxes, the demo parties and the catalogue button.
        /// Pickup and destination take a demo party's Location and a catalogue location; sender,
        /// recipient and carrier take an Address and a company.
        /// </summary>
        FrameworkElement FieldPanel(CmrField field)
        {
            Control input = field.IsDate ? new CalendarDatePicker { Name = field.Key, SelectedDate = DateTime.Today, MinHeight = 28 }
                : field.Multiline ? new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 64, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
                : new TextBox { MinHeight = 28 };
            inputs[field.Key] = input;
            var panel = new StackPanel { Width = 345, Margin = new Thickness(0, 0, 16, 12) };
            panel.Children.Add(new Label { Content = field.Label, Target = input, Padding = new Thickness(0, 0, 0, 4) });
            panel.Children.Add(input);
            bool? locations = field.Key == "pickup" || field.Key == "destination" ? true : field.Key == "sender" || field.Key == "recipient" || field.Key == "carrier" ? false : (bool?)null;
            if (locations.HasValue)
            {
                var box = (TextBox)input;
                var parties = new ComboBox { ItemsSource = Samples.Companies, Width = 215, ToolTip = "Przykładowa firma", Margin = new Thickness(0, 4, 8, 0) };
                parties.SelectionChanged += (_, __) => { if (parties.SelectedItem is SampleCompany company) box.Text = locations.Value ? company.Location : company.Address; };
                var extras = new StackPanel { Orientation = Orientation.Horizontal };
                extras.Children.Add(parties);
                var pick = Button("Z kartoteki…", (_, __) => OpenCatalog(locations, box), false); pick.Margin = new Thickness(0, 4, 0, 0);
                extras.Children.Add(pick);
                panel.Children.Add(extras);
            }
            return panel;
        }

        public static Button Button(string text, RoutedEventHandler click, bool primary)
        {
            var button = new Button { Content = text, MinWidth = 90, Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 8, 8) };
            // The main action of a dialog stands out in the accent colour.
            if (primary) { button.Background = new SolidColorBrush(Color.FromRgb(0, 95, 135)); button.Foreground = Brushes.White; button.FontWeight = FontWeights.SemiBold; }
            button.Click += click;
            return button;
        }

        public static Window CreateAboutDialog()
        {
            var dialog = new Window { Title = "O aplikacji", SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false, FontSize = 14 };
            var panel = new StackPanel { Margin = new Thickness(24) };
            panel.Children.Add(new TextBlock { Text = "Autor aplikacji", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) });
            foreach (var line in new[] { "Przykładowa Firma Jan Nowak", "NIP 0000000000", "ul. Przykładowa 1", "00-000 Przykładowo", "tel. 000-000-000" }) panel.Children.Add(new TextBlock { Text = line });
            var link = new Hyperlink(new Run("author.example")) { NavigateUri = new Uri("https://author.example") };
            // A plain window does not navigate by itself, so the link opens in the browser.
            link.RequestNavigate += (_, e) => { Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); e.Handled = true; };
            panel.Children.Add(new TextBlock(link) { Margin = new Thickness(0, 0, 0, 16) });
            var close = Button("Zamknij", (_, __) => dialog.Close(), true); close.IsCancel = true; close.HorizontalAlignment = HorizontalAlignment.Right;
            panel.Children.Add(close);
            dialog.Content = panel;
            return dialog;
        }

        /// <summary>
        /// Dates go into the draft as CmrFields.DateFormat text, and rows without content are
        /// dropped from the goods.
        /// </summary>
        CmrDraft Gather()
        {
            goodsGrid.CommitEdit(DataGridEditingUnit.Row, true);
            foreach (var field in CmrFields.All)
                current.Fields[field.Key] = inputs[field.Key] is DatePicker picker ? picker.SelectedDate?.ToString(CmrFields.DateFormat, CultureInfo.InvariantCulture) ?? "" : ((TextBox)inputs[field.Key]).Text;
            current.Goods = goods.Where(row => row.HasContent()).ToList();
            return current;
        }

        /// <summary>
        /// Makes draft the current one and shows it; a date text that does not parse leaves its
        /// picker empty.
        /// </summary>
        void Fill(CmrDraft draft)
        {
            current = draft;
            foreach (var field in CmrFields.All)
            {
                if (inputs[field.Key] is DatePicker picker) picker.SelectedDate = CmrFields.TryParseDate(draft.Get(field.Key), out var date) ? date : (DateTime?)null;
                else ((TextBox)inputs[field.Key]).Text = draft.Get(field.Key);
            }
            goods.Clear();
            foreach (var row in draft.Goods) goods.Add(row);
        }

        /// <summary>
        /// Lists the saved drafts, newest first, and says how many files could not be read.
        /// </summary>
        void RefreshDrafts()
        {
            var saved = store.LoadAll(out int unavailable);
            drafts.ItemsSource = saved.Select(draft => new ComboBoxItem { Tag = draft, Content = draft.SavedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture) + " · " + draft.Get("order") + " · " + draft.Get("sender").Split('\n')[0] }).ToList();
            drafts.SelectedIndex = saved.Count > 0 ? 0 : -1;
            draftStatus.Text = unavailable > 0 ? "Nie udało się odczytać szkiców: " + unavailable + "." : "";
        }

        /// <summary>
        /// Returns the gathered draft, or null after showing its errors.
        /// </summary>
        CmrDraft Validated()
        {
            var draft = Gather();
            var errors = draft.Validate();
            if (errors.Count == 0) return draft;
            MessageBox.Show(this, string.Join("\n", errors), Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }

        void Preview()
        {
            var draft = Validated(); if (draft == null) return;
            var document = CmrPrint.AsFixedDocument(CmrPrint.Render(draft));
            new Window { Owner = this, Title = "Podgląd CMR", Width = 900, Height = 760, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = new DocumentViewer { Document = document } }.Show();
        }

        void Print()
        {
            var draft = Validated(); if (draft == null) return;
            var dialog = new PrintDialog();
            if (dialog.ShowDialog() == true) CmrPrint.Print(dialog, CmrPrint.Render(draft));
        }

        void SavePdf()
        {
            var draft = Validated(); if (draft == null) return;
            var dialog = new SaveFileDialog { FileName = "CMR.pdf", Filter = "Dokument PDF (*.pdf)|*.pdf", DefaultExt = ".pdf", AddExtension = true };
            if (dialog.ShowDialog(this) == true) CmrPrint.SavePdf(dialog.FileName, CmrPrint.Render(draft));
        }

        /// <summary>
        /// Null browses the whole catalogue; true or false picks a location or a company, whose
        /// text goes into box.
        /// </summary>
        void OpenCatalog(bool? locations, TextBox box)
        {
            Run(() => { var window = new CatalogWindow(this, catalog, locations); if (window.ShowDialog() == true) box.Text = window.SelectedEntry.CmrText; });
        }

        /// <summary>
        /// A text that does not fit the form, a file error or a catalogue that cannot be read is
        /// shown in a message box.
        /// </summary>
        void Run(Action action)
        {
            try { action(); }
            catch (Exception exception) { MessageBox.Show(this, exception.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error); }
        }
    }
}
