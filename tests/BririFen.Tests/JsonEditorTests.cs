/*
 * Drives JsonEditor in a headless window with simulated keys. The tests cover Enter in single-line
 * and multi-line editors, typing once focus is given to the control itself, Escape in the document
 * dialog, and the completions offered for each query mode. Keys are sent to the window, so they
 * reach whichever element holds focus.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using BririFen.Views;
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
        // With the caret at the end, Enter acts after the whole text instead of splitting it.
        editor.Editor.CaretOffset = editor.Json.Length;
        editor.Editor.TextArea.Focus();
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);

        // Line endings are normalized, so the inserted break compares the same on every platform.
        Assert.Equal(expected, editor.Json.ReplaceLineEndings("\n"));
        Assert.Equal(submits, submitted);
        window.Close();
    });

    [Fact]
    public Task Keys_edit_once_focus_is_given_to_the_editor_and_Escape_cancels_the_document_dialog() => Ui.Run(async () =>
    {
        var editor = new JsonEditor { Json = "{ a: 12 }" };
        var window = new Window { Content = editor };
        window.Show();
        // Focus given to the editor itself, as the document dialog gives it when it opens.
        editor.Focus();
        // Offset 7 is just after 12 in { a: 12 }: Backspace removes the 2, ArrowLeft moves the
        // caret before the 1, and x lands there, giving { a: x1 }.
        editor.Editor.CaretOffset = 7;
        window.KeyPressQwerty(PhysicalKey.Backspace, RawInputModifiers.None);
        window.KeyPressQwerty(PhysicalKey.ArrowLeft, RawInputModifiers.None);
        window.KeyTextInput("x");
        Assert.Equal("{ a: x1 }", editor.Json);

        var shown = DocumentWindow.ShowAsync(window, "Insert", "{ }", "Insert", _ => Task.CompletedTask);
        var dialog = await Ui.Until(() => window.OwnedWindows.FirstOrDefault());
        dialog.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
        // Escape makes the dialog return false, and the five-second bound turns a dialog that
        // stays open into a failure instead of a hang.
        Assert.False(await shown.WaitAsync(TimeSpan.FromSeconds(5)));
        window.Close();
    });

    [Theory]
    [InlineData(QueryEditorMode.Sort, "{ a: ", "1 -1")]
    [InlineData(QueryEditorMode.Projection, "{ a: ", "1 0")]
    [InlineData(QueryEditorMode.Sort, "{ ", "\"address.city\" name")]
    [InlineData(QueryEditorMode.Filter, "{ a: { ", "\"address.city\" name $eq $ne $gt $gte $lt $lte $in $nin $exists $type $regex $and $or $nor $not $elemMatch $size $all")]
    public Task Suggests_what_fits_the_mode_and_place(QueryEditorMode mode, string text, string expected) => Ui.Run(() =>
    {
        // name is listed twice but comes out once, after address.city, which is quoted because of
        // its dot.
        var editor = new JsonEditor { Mode = mode, FieldNames = ["name", "address.city", "name"] };
        Assert.Equal(expected, string.Join(" ", editor.Suggestions(text, text.Length).Select(s => s.Text)));
    });
}
