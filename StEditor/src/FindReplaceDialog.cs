/*
 * Modeless find-and-replace window that acts on whichever editor the owner reports as active at
 * the moment of each action. Each search reads the search box and the case option and sends them
 * to the owner so it can highlight matches. It then scans the whole document text with an ordinal
 * comparison. Find next starts after the current selection or the caret and wraps to the start
 * once. Replace swaps the selection only when it equals the term, then moves on. Replace all
 * collects the match offsets first and rewrites them from last to first inside one document
 * update.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;

namespace StEditor;

/// <summary>
/// Немодальное окно «Найти и заменить»: окно остаётся открытым, пока
/// пользователь не нажмёт «Закрыть», и все действия выполняются по активной вкладке.
/// </summary>
public partial class FindReplaceDialog : Window
{
    /// <summary>
    /// Supplies the active editor and receives highlight updates; it is assigned once in the
    /// constructor and read by every handler.
    /// </summary>
    private readonly MainWindow _owner;

    public FindReplaceDialog(MainWindow owner)
    {
        // Events raised while the markup loads can arrive before _owner is assigned, which is why
        // the change handlers return early when it is null.
        InitializeComponent();
        _owner = owner;
    }

    /// <summary>
    /// A checked box means an exact ordinal match. Unchecked or indeterminate both mean ordinal
    /// ignoring case, so culture rules never apply.
    /// </summary>
    private StringComparison Comparison => CaseBox.IsChecked == true
        ? StringComparison.Ordinal
        : StringComparison.OrdinalIgnoreCase;

    /// <summary>Подставляет в поле поиска выделенный фрагмент и показывает окно.</summary>
    public void PrefillFromSelection(bool focusReplace = false)
    {
        var selection = _owner.ActiveEditor()?.SelectedText;
        // Only a non-empty single-line selection replaces the search term; a selection containing
        // CR or LF leaves the previous term in place.
        if (!string.IsNullOrEmpty(selection)
            && selection.IndexOf('\r') < 0
            && selection.IndexOf('\n') < 0)
        {
            FindBox.Text = selection;
            FindBox.SelectAll();
        }

        // Highlighting is refreshed even when the term was not replaced, so the active tab matches
        // what the box now holds.
        PushHighlight();

        if (focusReplace)
        {
            ReplaceBox.Focus();
        }
        else
        {
            FindBox.Focus();
            FindBox.SelectAll();
        }

        // Activate brings an already open window to the front, so this can be called again while
        // the dialog sits behind other windows.
        Activate();
    }

    /// <summary>Передаёт введённые условия поиска в главное окно для подсветки вхождений.</summary>
    private void PushHighlight() =>
        _owner.SetFindTerm(FindBox.Text, CaseBox.IsChecked == true);

    private void OnFindTextChanged(object sender, TextChangedEventArgs e)
    {
        if (!IsInitialized || _owner == null)
        {
            return;
        }

        PushHighlight();
        // Any earlier "not found" or line message referred to the old term, so it is cleared.
        StatusText.Text = "";
    }

    private void OnOptionsChanged(object sender, RoutedEventArgs e)
    {
        if (!IsInitialized || _owner == null)
        {
            return;
        }

        PushHighlight();
    }

    private void OnFindClick(object sender, RoutedEventArgs e) => FindNext();

    /// <summary>Ищет следующее вхождение после курсора с обходом конца файла.</summary>
    private bool FindNext()
    {
        var editor = _owner.ActiveEditor();
        if (editor == null)
        {
            StatusText.Text = "Нет открытого файла";
            return false;
        }

        var term = FindBox.Text;
        if (term.Length == 0)
        {
            StatusText.Text = "Введите текст для поиска";
            return false;
        }

        PushHighlight();

        var text = editor.Document.Text;
        var comparison = Comparison;
        // Starting right after a selection makes repeated Find step past the match it just
        // selected. For example, a match at 10 with length 3 makes the next search start at 13.
        // With no selection the search starts at the caret.
        var start = editor.SelectionLength > 0
            ? editor.SelectionStart + editor.SelectionLength
            : editor.CaretOffset;

        // The clamp keeps IndexOf from throwing if the start offset exceeds the snapshot length.
        if (start > text.Length)
        {
            start = text.Length;
        }

        var found = text.IndexOf(term, start, comparison);
        var wrapped = false;
        // Wraps once: if nothing lies after the start, the search restarts from 0. When the
        // selected match is the only occurrence, the same match is found again.
        if (found < 0)
        {
            found = text.IndexOf(term, 0, comparison);
            wrapped = true;
        }

        if (found < 0)
        {
            StatusText.Text = "Не найдено: " + term;
            return false;
        }

        editor.Select(found, term.Length);
        // Turns the offset into a line and column, used both for scrolling and for the status
        // line.
        var location = editor.Document.GetLocation(found);
        editor.ScrollTo(location.Line, location.Column);

        StatusText.Text = (wrapped ? "Поиск с начала, строка " : "Строка ") + location.Line;
        return true;
    }

    private void OnReplaceClick(object sender, RoutedEventArgs e)
    {
        var editor = _owner.ActiveEditor();
        if (editor == null)
        {
            StatusText.Text = "Нет открытого файла";
            return;
        }

        if (editor.IsReadOnly)
        {
            StatusText.Text = "Редактор временно доступен только для чтения";
            return;
        }

        var term = FindBox.Text;
        if (term.Length == 0)
        {
            StatusText.Text = "Введите текст для поиска";
            return;
        }

        // Replaces only when the selection equals the term under the current case rule. The first
        // click after a fresh search therefore just finds, and later clicks replace and then find.
        if (editor.SelectionLength > 0
            && string.Equals(editor.SelectedText, term, Comparison))
        {
            editor.Document.Replace(editor.SelectionStart, editor.SelectionLength, ReplaceBox.Text);
            _owner.RefreshHighlight();
        }

        // Moves on to the next match, wrapping if needed, so repeated clicks walk through the
        // document.
        FindNext();
    }

    private void OnReplaceAllClick(object sender, RoutedEventArgs e)
    {
        var editor = _owner.ActiveEditor();
        if (editor == null)
        {
            StatusText.Text = "Нет открытого файла";
            return;
        }

        if (editor.IsReadOnly)
        {
            StatusText.Text = "Редактор временно доступен только для чтения";
            return;
        }

        var term = FindBox.Text;
        if (term.Length == 0)
        {
            StatusText.Text = "Введите текст для поиска";
            return;
        }

        var text = editor.Document.Text;
        var comparison = Comparison;
        var replacement = ReplaceBox.Text;

        var offsets = new List<int>();
        var from = 0;
        // Matches do not overlap because each search resumes at the end of the previous hit: "aa"
        // in "aaaa" gives offsets 0 and 2. The loop stops once fewer characters than the term
        // remain.
        while (from <= text.Length - term.Length)
        {
            var index = text.IndexOf(term, from, comparison);
            if (index < 0)
            {
                break;
            }

            offsets.Add(index);
            from = index + term.Length;

            // Collection stops at 5000 matches; occurrences after that stay unchanged, and the
            // reported count is at most 5000.
            if (offsets.Count >= 5000)
            {
                break;
            }
        }

        if (offsets.Count == 0)
        {
            StatusText.Text = "Не найдено: " + term;
            return;
        }

        // От конца к началу: замены не сдвигают смещения ещё не обработанных вхождений.
        using (editor.Document.RunUpdate())
        {
            for (var i = offsets.Count - 1; i >= 0; i--)
            {
                // Every offset comes from the snapshot taken before any change, so each
                // replacement spans the original term length.
                editor.Document.Replace(offsets[i], term.Length, replacement);
            }
        }

        StatusText.Text = "Заменено: " + offsets.Count;
        _owner.RefreshHighlight();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
