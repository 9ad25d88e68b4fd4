using Avalonia.Interactivity;
using BririFen.Services;
using MongoDB.Bson;
using MongoDB.Driver;

namespace BririFen.Views;

/// <summary>The collection tab's edits and copies: documents by their _id, cells by $set.</summary>
public partial class CollectionView
{
    /// <summary>The documents the user means: the table's selected rows (else the row pressed), the tree's selected documents.</summary>
    List<BsonDocument> SelectedDocuments()
    {
        if (_mode == TreeMode)
            return SelectedTreeNodes().Select(n => n.Document).Distinct().ToList();
        if (_mode != TableMode) return [];
        var selected = Table.SelectedItems.OfType<BsonDocument>().ToList();
        return selected.Count > 0 ? _docs.Where(selected.Contains).ToList()
            : _cellDoc is not null ? [_cellDoc] : [];
    }

    /// <summary>The one document an edit is for: the row pressed or current, else the first selected.</summary>
    BsonDocument? TargetDocument() =>
        _mode == TreeMode ? SelectedTreeNodes().FirstOrDefault()?.Document
        : _mode == TableMode ? _cellDoc ?? Table.SelectedItem as BsonDocument
        : null;

    static BsonValue IdOf(BsonDocument doc) =>
        doc.TryGetValue("_id", out var id) ? id : throw new InvalidOperationException("The document has no _id.");

    static FilterDefinition<BsonDocument> ById(BsonDocument doc) => new BsonDocument("_id", IdOf(doc));

    /// <summary>Reads a value written in shell JSON: a literal, ObjectId(…), ISODate(…), a document or an array.</summary>
    static BsonValue ParseValue(string text) => BsonFormat.ParseQueryDocument($"{{ \"v\": {text} }}")["v"];

    internal async Task InsertAsync()
    {
        if (await DocumentWindow.ShowAsync(Owner, $"Insert into {Node.Name}", "{\n  \n}", "Insert",
                doc => Node.Collection.InsertOneAsync(doc)))
            await AfterEditAsync("Inserted 1 document");
    }

    internal async Task EditAsync()
    {
        if (TargetDocument() is not { } shown) return;
        // The page may show a projection or only the top level of a large document: the dialog
        // edits the whole document as stored.
        var filter = ById(shown);
        var stored = await Node.Collection.Find(filter).FirstOrDefaultAsync()
            ?? throw new InvalidOperationException("The document is no longer in the collection.");
        if (await DocumentWindow.ShowAsync(Owner, $"Edit document of {Node.Name}", BsonFormat.ToJson(stored, pretty: true), "Save",
                doc => Node.Collection.ReplaceOneAsync(filter, doc)))
            await AfterEditAsync("Saved the document");
    }

    internal async Task EditCellAsync()
    {
        if (_cellField is not { } field || _cellDoc is not { } doc) return;
        var filter = ById(doc);
        var current = doc.TryGetValue(field, out var value) ? BsonFormat.ToJson(value, pretty: false) : "";
        var text = await InputWindow.AskAsync(Owner, "Edit cell", $"New value of \"{field}\" (shell JSON: \"text\", 5, ISODate(\"…\"), {{ … }}):", current);
        if (text is null) return;
        await Node.Collection.UpdateOneAsync(filter, new BsonDocument("$set", new BsonDocument(field, ParseValue(text))));
        await AfterEditAsync($"Updated \"{field}\"");
    }

    internal async Task DeleteAsync()
    {
        var docs = SelectedDocuments();
        if (docs.Count == 0) return;
        var ids = new BsonArray(docs.Select(IdOf));
        var what = docs.Count == 1 ? "1 document" : $"{docs.Count} documents";
        if (!await MessageDialog.ConfirmAsync(Owner, $"Delete {what} from {Node.Name}?", "Delete documents", "Delete"))
            return;
        var result = await Node.Collection.DeleteManyAsync(new BsonDocument("_id", new BsonDocument("$in", ids)));
        await AfterEditAsync($"Deleted {result.DeletedCount:N0} of {what}");
    }

    /// <summary>Inserts the clipboard's document, or each document of the clipboard's array.</summary>
    internal async Task PasteAsync()
    {
        var text = (await ClipboardHelper.GetTextAsync())?.Trim();
        if (string.IsNullOrEmpty(text)) return;
        var docs = text.StartsWith('[')
            ? ParseValue(text).AsBsonArray.Select(v => v as BsonDocument ?? throw new FormatException("The array holds something other than documents.")).ToList()
            : [BsonFormat.ParseQueryDocument(text)];
        if (docs.Count == 0) return;
        await Node.Collection.InsertManyAsync(docs);
        await AfterEditAsync(docs.Count == 1 ? "Pasted 1 document" : $"Pasted {docs.Count:N0} documents");
    }

    async Task AfterEditAsync(string done)
    {
        await ReloadAsync();
        StatusLine.Text = done;
    }

    internal async Task CopyValueAsync()
    {
        BsonValue? value = null;
        if (_mode == TreeMode) value = SelectedTreeNodes().FirstOrDefault()?.Value;
        else if (_mode == TableMode && _cellField is { } field) value = _cellDoc?.GetValue(field, null);
        if (value is null) return;
        await ClipboardHelper.SetTextAsync(value is BsonString s ? s.Value : BsonFormat.ToJson(value, pretty: true));
        StatusLine.Text = "Copied the value";
    }

    internal async Task CopySelectedAsync()
    {
        var docs = SelectedDocuments();
        if (docs.Count == 0) return;
        await ClipboardHelper.SetTextAsync(docs.Count == 1 ? BsonFormat.ToJson(docs[0], pretty: true) : BsonFormat.ToJson(new BsonArray(docs), pretty: true));
        StatusLine.Text = docs.Count == 1 ? "Copied 1 document" : $"Copied {docs.Count:N0} documents";
    }

    async Task CopyPageAsync()
    {
        await ClipboardHelper.SetTextAsync(BsonFormat.ToJson(new BsonArray(_docs), pretty: true));
        StatusLine.Text = $"Copied the {_docs.Count:N0} documents of the page";
    }

    async Task CopyKeyAsync()
    {
        if (SelectedTreeNodes().FirstOrDefault() is not { IsRoot: false } node) return;
        await ClipboardHelper.SetTextAsync(node.Path);
        StatusLine.Text = $"Copied \"{node.Path}\"";
    }

    void Insert_Click(object? sender, RoutedEventArgs e) => Do(InsertAsync);
    void Edit_Click(object? sender, RoutedEventArgs e) => Do(EditAsync);
    void EditCell_Click(object? sender, RoutedEventArgs e) => Do(EditCellAsync);
    void Delete_Click(object? sender, RoutedEventArgs e) => Do(DeleteAsync);
    void Paste_Click(object? sender, RoutedEventArgs e) => Do(PasteAsync);
    void CopyValue_Click(object? sender, RoutedEventArgs e) => Do(CopyValueAsync);
    void CopySelected_Click(object? sender, RoutedEventArgs e) => Do(CopySelectedAsync);
    void CopyPage_Click(object? sender, RoutedEventArgs e) => Do(CopyPageAsync);
    void CopyKey_Click(object? sender, RoutedEventArgs e) => Do(CopyKeyAsync);

    void CopyCollection_Click(object? sender, RoutedEventArgs e) =>
        Do(() => CopyCollectionWindow.ShowAsync(_shell ?? throw new InvalidOperationException("The tab has no main window."), Node, Filter()));
}
