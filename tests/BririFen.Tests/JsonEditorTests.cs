using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using BririFen.Views.Editors;

namespace BririFen.Tests;

public class JsonEditorTests
{
    [Theory]
    [InlineData(true, "{ a: 1 }", 1)]
    [InlineData(false, "{ a: 1 }\n", 0)]
    public Task Enter_submits_a_single_line_editor_and_breaks_the_line_otherwise(bool singleLine, string expected, int submits) => Ui.Run(() =>
    {
        var editor = new JsonEditor { IsSingleLine = singleLine, Mode = QueryEditorMode.Filter };
        var window = new Window { Content = editor };
        window.Show();
        var submitted = 0;
        editor.Submitted += (_, _) => submitted++;

        editor.Json = "{ a: 1 }";
        editor.Editor.CaretOffset = editor.Json.Length;
        editor.Editor.TextArea.Focus();
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);

        Assert.Equal(expected, editor.Json.ReplaceLineEndings("\n"));
        Assert.Equal(submits, submitted);
        window.Close();
    });

    [Theory]
    [InlineData(QueryEditorMode.Sort, "{ a: ", "1 -1")]
    [InlineData(QueryEditorMode.Projection, "{ a: ", "1 0")]
    [InlineData(QueryEditorMode.Sort, "{ ", "\"address.city\" name")]
    [InlineData(QueryEditorMode.Filter, "{ a: { ", "\"address.city\" name $eq $ne $gt $gte $lt $lte $in $nin $exists $type $regex $and $or $nor $not $elemMatch $size $all")]
    public Task Suggests_what_fits_the_mode_and_place(QueryEditorMode mode, string text, string expected) => Ui.Run(() =>
    {
        var editor = new JsonEditor { Mode = mode, FieldNames = ["name", "address.city", "name"] };
        Assert.Equal(expected, string.Join(" ", editor.Suggestions(text, text.Length).Select(s => s.Text)));
    });
}
