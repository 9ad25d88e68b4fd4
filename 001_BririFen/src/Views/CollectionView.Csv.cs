using System.Text;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using BririFen.Services;
using BririFen.Services.Csv;
using MongoDB.Bson;
using MongoDB.Driver;

namespace BririFen.Views;

/// <summary>The collection tab's CSV export (every document of the query) and import (typed columns).</summary>
public partial class CollectionView
{
    static readonly FilePickerFileType CsvFiles = new("CSV files") { Patterns = ["*.csv"] };

    async void ExportCsv_Click(object? sender, RoutedEventArgs e)
    {
        var storage = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (storage is null) return;
        var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export to CSV",
            SuggestedFileName = Node.Name + ".csv",
            DefaultExtension = "csv",
            FileTypeChoices = [CsvFiles],
        });
        if (file?.TryGetLocalPath() is { } path) Do(() => ExportCsvAsync(path));
    }

    async void ImportCsv_Click(object? sender, RoutedEventArgs e)
    {
        if (await UiHelpers.PickFileAsync(this, "Import from CSV", CsvFiles) is { } path) Do(() => ImportCsvAsync(path));
    }

    /// <summary>
    /// Writes every document the filter and sort give (not only the page): one column per
    /// top-level field, in the order the fields first appear.
    /// </summary>
    internal async Task ExportCsvAsync(string path)
    {
        var filter = Filter();
        var sort = BsonFormat.ParseQueryDocument(SortBox.Json);
        var collection = Node.DatabaseNode.Database.GetCollection<RawBsonDocument>(Node.Name);
        BusyOverlay.IsVisible = true;
        try
        {
            var docs = await Task.Run(async () => await LoadedDocuments.ToListAsync(
                await collection.FindAsync(filter, new FindOptions<RawBsonDocument> { Sort = sort.ElementCount > 0 ? sort : null }), default));
            var fields = new List<string>();
            foreach (var name in docs.SelectMany(d => d.Names))
                if (!fields.Contains(name)) fields.Add(name);
            await using var writer = new StreamWriter(path, false, new UTF8Encoding(false));
            await writer.WriteAsync(Csv.FormatRecord(fields));
            foreach (var doc in docs)
                await writer.WriteAsync(Csv.FormatRecord(fields.Select(f => Csv.FormatValue(doc.GetValue(f, null)))));
            StatusLine.Text = $"Exported {docs.Count:N0} documents to {path}";
        }
        finally
        {
            BusyOverlay.IsVisible = false;
        }
    }

    /// <summary>
    /// Reads the file, lets the user choose the columns, field names and types, and inserts one
    /// document per row. Every row is converted before anything is inserted, so a value that
    /// does not read as its column's type stops the import with its row number.
    /// </summary>
    internal async Task ImportCsvAsync(string path)
    {
        List<string[]> records;
        using (var reader = new StreamReader(path, detectEncodingFromByteOrderMarks: true))
            records = Csv.Read(reader);
        if (records.Count == 0)
        {
            StatusLine.Text = $"{Path.GetFileName(path)} is empty";
            return;
        }
        var rows = records.Skip(1).ToList();
        var columns = records[0].Select((header, i) =>
        {
            var values = rows.Select(r => i < r.Length ? r[i] : "").ToList();
            var column = new CsvImportColumn { Index = i, Header = header, Field = header, Sample = values.FirstOrDefault(v => v.Length > 0) ?? "" };
            column.SetInferredType(CsvTypes.Infer(values.Take(100)));
            return column;
        }).ToList();
        if (!await CsvImportWindow.ShowAsync(Owner, path, columns, rows.Count)) return;

        var chosen = columns.Where(c => c.IsSelected).ToList();
        var docs = new List<BsonDocument>();
        for (var r = 0; r < rows.Count; r++)
        {
            var doc = new BsonDocument();
            foreach (var column in chosen)
            {
                var text = column.Index < rows[r].Length ? rows[r][column.Index] : "";
                if (text.Length == 0) continue;
                try
                {
                    doc[column.Field.Length > 0 ? column.Field : column.Header] = CsvTypes.Convert(text, column.Type);
                }
                catch (FormatException ex)
                {
                    // Row 1 is the header line, as a spreadsheet numbers it.
                    StatusLine.Text = $"Nothing imported: row {r + 2}, column \"{column.Header}\": {ex.Message}";
                    return;
                }
            }
            docs.Add(doc);
        }
        if (docs.Count > 0) await Node.Collection.InsertManyAsync(docs);
        await AfterEditAsync($"Imported {docs.Count:N0} documents from {Path.GetFileName(path)}");
    }
}
