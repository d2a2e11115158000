/*
 * Starts the desktop app or, given exactly "--self-test" and a folder, runs an end-to-end check
 * instead. In normal mode, drafts and the catalogue database live under the user's local
 * application data folder. The self-test exercises draft saving, form validation, print overflow,
 * the catalogue file and its relocation, and the main window's layout, buttons and date pickers.
 * It then writes a screenshot, three sample PDFs and test.log. Require throws on the first failed
 * check, and the catch in SelfTest writes that exception to the log and returns 1; otherwise the
 * result is 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ProgramCmr
{
    /// <summary>
    /// Makes the template's text box read-only, so a date can be picked only from the calendar. If
    /// the template has no part with that name, nothing changes.
    /// </summary>
    sealed class CalendarDatePicker :
DatePicker
    {
        public override void OnApplyTemplate()
        {
            // Runs first so DatePicker wires its own template parts before the text box is
            // altered.
            base.OnApplyTemplate();
            if(GetTemplateChild("PART_TextBox") is DatePickerTextBox textBox)textBox.IsReadOnly=true;
        }
    }

    static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            // Created in both modes so an Application exists while the self-test builds windows.
            var application=new Application();
            // Any other argument count or first argument starts the normal window.
            if(args.Length==2&&args[0]=="--self-test")return SelfTest(args[1]);
            var root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ProgramCMR");
            // Run blocks until the main window closes, and its exit code becomes the process
            // result.
            return application.Run(new MainWindow(new DraftStore(Path.Combine(root,"Szkice")),new CatalogStore(Path.Combine(root,"Kartoteka.mdb"))));
        }
        static int SelfTest(string output)
        {
            Directory.CreateDirectory(output);string log=Path.Combine(output,"test.log");
            try{
                // A fresh folder name per run keeps earlier drafts out, so the Single() calls
                // below see only this test's draft.
                var store=new DraftStore(Path.Combine(output,"draft-test-"+Guid.NewGuid().ToString("N")));
                // Saving the same draft twice must update it in place; a second copy would make
                // Single() throw.
                var sample=Samples.Create(2);store.Save(sample);sample.Fields["order"]="TEST-UPDATE";store.Save(sample);int errors;var back=store.LoadAll(out errors).Single();
                Require(errors==0&&back.Id==sample.Id&&back.Get("order")=="TEST-UPDATE"&&back.Get("sender")==sample.Get("sender")&&back.Goods.Single().Description==sample.Goods.Single().Description,"Odczyt i aktualizacja szkicu.");
                // Errors are matched by substrings of their message text, so rewording those
                // messages breaks these checks.
                Require(new CmrDraft().Validate().Count>0,"Walidacja pustego szkicu.");sample.Goods[0].Weight="-2";Require(sample.Validate().Any(error=>error.Contains("dodatnimi")),"Walidacja masy.");sample.Fields["issueDate"]="31.02.2026";Require(sample.Validate().Any(error=>error.Contains("datę wystawienia")),"Walidacja daty.");
                // An over-long sender must raise InvalidOperationException naming the field; any
                // other exception escapes to the outer catch and fails the run.
                sample=Samples.Create(0);sample.Fields["sender"]=new string('Ą',2500);bool overflow=false;try{CmrPrint.Render(sample);}catch(InvalidOperationException exception){overflow=exception.Message.Contains("Nadawca");}
                Require(overflow,"Odrzucenie tekstu, który nie mieści się na wydruku.");
                var catalog=new CatalogStore(Path.Combine(output,"Kartoteka.mdb"));CheckCatalog(catalog,output);CheckDatabaseLocation(catalog,output);

                var mainWindow=new MainWindow(store,catalog);Require(mainWindow.Icon!=null&&mainWindow.Icon.Width>0,"Ikona głównego okna.");
                var window=(FrameworkElement)mainWindow.Content;
                // The window is never shown, so layout is forced by hand at the same size as the
                // bitmap rendered below.
                window.Measure(new Size(1170,780));window.Arrange(new Rect(0,0,1170,780));window.UpdateLayout();
                CheckAuthorDetails(window);
                OpenTestExample(window,store);
                // At 96 DPI one pixel equals one device-independent unit, so the 1170×780 layout
                // fills the image exactly.
                var bitmap=new RenderTargetBitmap(1170,780,96,96,PixelFormats.Pbgra32);bitmap.Render(window);
                var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using(var stream=File.Create(Path.Combine(output,"okno-testowe.png")))encoder.Save(stream);
                // Both arrays are indexed alongside Samples.Create(index): sample 0 must print 4
                // pages, sample 1 must print 8 and sample 2 must print 4.
                string[] names={"01-Przewoz-standardowy.pdf","02-Wiele-pozycji.pdf","03-Dlugie-adresy.pdf"};int[] expectedPages={4,8,4};
                for(int index=0;index<names.Length;index++){var draft=Samples.Create(index);Require(draft.Validate().Count==0,"Walidacja przykładu "+(index+1)+".");var pages=CmrPrint.Render(draft);Require(pages.Count==expectedPages[index],"Liczba stron przykładu "+(index+1)+".");Require(CmrPrint.AsFixedDocument(pages).Pages.Count==pages.Count,"Strony podglądu.");CmrPrint.SavePdf(Path.Combine(output,names[index]),pages);}
                // Reached only when every check passed; the last lines record which runtime and
                // framework assemblies were loaded.
                File.WriteAllLines(log,new[]{"OK: informacje o autorze, kalendarze, zapis szkicu, walidacja, podgląd oraz komplet czterech wzorów w PDF.","OK: plik MDB, firmy, powiązane lokalizacje, edycja, duplikaty i eksport CSV.","OK: kopiowanie bazy, wybór istniejącego pliku i zachowanie ścieżki po ponownym uruchomieniu.","Runtime: "+Environment.Version,"Core: "+typeof(object).Assembly.Location,"WPF: "+typeof(Application).Assembly.Location});return 0;
            }
            catch(Exception exception){File.WriteAllText(log,exception.ToString());return 1;}
        }
        /// <summary>
        /// Save's second argument is true for locations and false for companies, as the Read
        /// results checked below show.
        /// </summary>
        static void CheckCatalog(CatalogStore catalog,string output)
        {
            // A database file that did not exist must come up empty.
            var initial=catalog.Read();Require(initial.Companies.Count==0&&initial.Locations.Count==0,"Utworzenie czystej bazy Access.");
            var company=new CatalogEntry{Name="Żuraw O'Connor",Address="Łąkowa 8\r\n44-100 Gliwice, PL"};Require(catalog.Save(company,false),"Dodanie firmy.");
            // Duplicate detection must ignore letter case, outer spaces and line-break or
            // indentation differences, and report the duplicate by returning false.
            Require(!catalog.Save(new CatalogEntry{Name=" żuraw O'Connor ",Address="Łąkowa 8\n 44-100 Gliwice, PL"},false),"Wykrycie duplikatu firmy.");
            company=catalog.Read().Companies.Single();var location=new CatalogEntry{Name="Magazyn północny",Address="Polna 12\n55-010 Siechnice, PL",CompanyId=company.Id};
            Require(catalog.Save(location,true),"Dodanie miejsca powiązanego z firmą.");Require(catalog.Save(new CatalogEntry{Name="Samodzielny punkt",Address="Długa 5\n62-800 Kalisz, PL"},true),"Dodanie miejsca bez firmy.");
            // Captured before the edit, so the check below confirms the text held for the document
            // still starts with the old name.
            string cmrCompany=company.CmrText;
            // A 350-character address line checks that long addresses are stored in full.
            company.Name="Żuraw, Sp. z o.o.";company.Address=new string('ą',350)+"\n45-001 Opole, PL";Require(catalog.Save(company,false),"Edycja firmy z zachowaniem identyfikatora.");
            var result=catalog.Read();Require(result.Companies.Single().Id==company.Id&&result.Companies.Single().Address==company.Address&&cmrCompany.StartsWith("Żuraw O'Connor",StringComparison.Ordinal),"Trwały zapis i kopia danych dla dokumentu.");
            // Linked locations must carry the company's current name, and an unlinked location
            // must keep a null CompanyId.
            Require(result.Locations.Any(entry=>entry.CompanyId==company.Id&&entry.CompanyName==company.Name)&&result.Locations.Any(entry=>entry.CompanyId==null),"Relacje kartoteki.");
            CatalogWindow.WriteExport(Path.Combine(output,"Eksport-Kartoteka-CMR.zip"),result);
        }
        static void CheckDatabaseLocation(CatalogStore catalog,string output)
        {
            string originalPath=catalog.DatabasePath;
            string newFolder=Directory.CreateDirectory(Path.Combine(output,"Nowa lokalizacja Łódź")).FullName;
            string targetPath=Path.Combine(newFolder,"Firmy i magazyny.mdb");
            string missingPath=Path.Combine(newFolder,"Brak.mdb");
            string invalidPath=Path.Combine(newFolder,"Nieprawidłowa.mdb");
            File.WriteAllText(invalidPath,"Przykładowy plik bez bazy.");
            // A missing file and a non-database file must both throw IOException without switching
            // the path, and the missing file must not be created.
            foreach(string invalid in new[]{missingPath,invalidPath}){
                bool invalidRejected=false;
                try{catalog.UseExistingDatabase(invalid);}catch(IOException){invalidRejected=true;}
                Require(invalidRejected&&catalog.DatabasePath==originalPath&&!File.Exists(missingPath),"Odrzucenie niedostępnej lub nieprawidłowej bazy bez zmiany ścieżki.");
            }
            var copied=catalog.CopyDatabase(targetPath);
            // The copy must be byte-identical and must already report the one company and two
            // locations.
            Require(copied.Companies.Count==1&&copied.Locations.Count==2&&File.ReadAllBytes(originalPath).AsSpan().SequenceEqual(File.ReadAllBytes(targetPath)),"Kopia całej bazy wraz z jej wpisami.");
            // Copying onto an existing file must throw rather than overwrite it.
            bool overwriteRejected=false;try{catalog.CopyDatabase(targetPath);}catch(IOException){overwriteRejected=true;}
            Require(overwriteRejected,"Ochrona istniejącego pliku przed nadpisaniem podczas kopiowania.");
            // A new store given the old path must report the chosen target, so the selected
            // location is persisted and overrides the constructor argument.
            var selectedStore=new CatalogStore(originalPath);
            Require(selectedStore.DatabasePath==targetPath,"Trwałość ustawienia ścieżki.");
            Require(selectedStore.Save(new CatalogEntry{Name="Firma po zmianie",Address="Centrum 1, Łódź"},false),"Zapis do wybranej lokalizacji.");
            string disconnected=targetPath+".offline";
            // Renaming the file simulates a lost drive; the finally block puts it back.
            File.Move(targetPath,disconnected);
            try{
                // Reading an unreachable database must fail rather than silently create an empty
                // one.
                bool unavailableRejected=false;try{selectedStore.Read();}catch(IOException){unavailableRejected=true;}
                Require(unavailableRejected&&!File.Exists(targetPath),"Brak tworzenia pustej bazy po utracie dostępu.");
                // Switching back must succeed and persist again, since a further new store reports
                // the original path.
                Require(selectedStore.UseExistingDatabase(originalPath).Companies.Count==1&&new CatalogStore(originalPath).DatabasePath==originalPath,"Powrót do istniejącej bazy.");
            }finally{File.Move(disconnected,targetPath);}
        }
        /// <summary>
        /// Looks for the button by its exact label, builds the about dialog without showing it, and
        /// checks its combined text plus exactly one hyperlink target.
        /// </summary>
        static void CheckAuthorDetails(DependencyObject mainContent)
        {
            Require(Descendants<Button>(mainContent).Any(button=>Equals(button.Content,"O aplikacji")),"Przycisk O aplikacji w oknie głównym.");
            var dialog=(DependencyObject)MainWindow.CreateAboutDialog().Content;
            string text=string.Join("\n",Descendants<TextBlock>(dialog).Select(block=>block.Text));
            Require(text.Contains("Autor aplikacji")&&text.Contains("Przykładowa Firma Jan Nowak")&&text.Contains("NIP 0000000000")&&text.Contains("ul. Przykładowa 1")&&text.Contains("00-000 Przykładowo")&&text.Contains("000-000-000"),"Dane autora w oknie O aplikacji.");
            Require(Descendants<TextBlock>(dialog).SelectMany(block=>block.Inlines.OfType<Hyperlink>()).Single().NavigateUri==new Uri("https://author.example"),"Link do strony autora.");
        }
        /// <summary>
        /// Pickers are keyed by Name, so two pickers with the same name would make ToDictionary
        /// throw.
        /// </summary>
        static void OpenTestExample(DependencyObject content,DraftStore store)
        {
            var datePickers=Descendants<DatePicker>(content).ToDictionary(picker=>picker.Name);
            Require(datePickers.Count==2&&datePickers["pickupDate"].SelectedDate==DateTime.Today&&datePickers["issueDate"].SelectedDate==DateTime.Today,"Daty nowego formularza.");
            foreach(var picker in datePickers.Values)
            {
                // Forces the template so FindName can resolve the named parts.
                picker.ApplyTemplate();
                var field=picker.Template.FindName("PART_TextBox",picker) as DatePickerTextBox;
                Require(field!=null&&field.IsReadOnly&&picker.Template.FindName("PART_Button",picker) is Button,"Przycisk otwierania kalendarza i pole tylko do odczytu.");
            }
            // Loading the example must set both pickers to the sample's date.
            ClickButton(content,"Wczytaj przykład");
            var sampleDate=new DateTime(2026,11,20);
            Require(datePickers.Values.All(picker=>picker.SelectedDate==sampleDate),"Daty przykładu w kalendarzach.");
            datePickers["pickupDate"].SelectedDate=new DateTime(2026,11,25);datePickers["issueDate"].SelectedDate=new DateTime(2026,11,24);
            ClickButton(content,"Zapisz szkic");
            // The error count is discarded; Single fails if the save created two drafts with this
            // order number.
            var saved=store.LoadAll(out _).Single(item=>item.Get("order")=="TEST-001");
            // Calendar choices must be stored as day.month.year text with two-digit day and month,
            // matching drafts typed before.
            Require(saved.Get("pickupDate")=="25.11.2026"&&saved.Get("issueDate")=="24.11.2026","Zapis dat wybranych z kalendarzy w formacie wcześniejszych szkiców.");
        }
        /// <summary>
        /// Raising ClickEvent directly runs the Click handlers without input. Only buttons whose
        /// content is exactly this string count, and there must be exactly one.
        /// </summary>
        static void ClickButton(DependencyObject root,string label)=>Descendants<Button>(root).Single(item=>string.Equals(item.Content as string,label,StringComparison.Ordinal)).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        /// <summary>
        /// The thrown message is the check's description, which is what test.log shows on failure.
        /// </summary>
        static void Require(bool result,string description){if(!result)throw new InvalidOperationException(description);}
        /// <summary>
        /// Walks the visual tree lazily, depth first, and keeps descending into matched elements.
        /// Elements exist there only after templates and layout are applied, so callers lay out the
        /// window first.
        /// </summary>
        static IEnumerable<T> Descendants<T>(DependencyObject parent) where T : DependencyObject
        {
            for(int index=0;index<VisualTreeHelper.GetChildrenCount(parent);index++)
            {
                var child=VisualTreeHelper.GetChild(parent,index);
                if(child is T typed)yield return typed;
                foreach(var nested in Descendants<T>(child))yield return nested;
            }
        }
    }
}
