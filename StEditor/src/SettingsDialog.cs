/*
 * Edits an LlmSettings object in a settings window that shows either the model page or the general
 * page. The constructor chooses the page, and ApplyPage hides grid rows to match it. The model
 * list box mirrors settings.Models by hand, so adds and deletes change both collections. Text
 * typed into the name, URL, model id and key boxes is written onto the selected entry as it
 * changes, and _loading stops this while the dialog fills the boxes itself. The scalar options
 * reach the settings only in the save handler, which validates them, writes them and calls Save
 * before closing with a true result.
 */
using Microsoft.Win32;
using StParser;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace StEditor;

public partial class SettingsDialog : Window
{
    private readonly LlmSettings _settings;
    private readonly SettingsPage _page;
    private LlmModelEntry? _selected;
    /// <summary>
    /// Set while code fills the boxes, so that the TextChanged and SelectionChanged handlers do not
    /// write half-loaded values back to the selected entry.
    /// </summary>
    private bool _loading;

    public SettingsDialog(LlmSettings settings, SettingsPage page = SettingsPage.Llm)
    {
        InitializeComponent();
        _settings = settings;
        _page = page;
        // The native window theme is applied on SourceInitialized, once the window has a native
        // handle, and ThemeMode.IsDark decides dark from the stored theme name.
        SourceInitialized += (_, _) => NativeWindowTheme.Apply(this, ThemeMode.IsDark(settings.Theme));
        ApplyPage();

        _loading = true;
        TimeoutBox.Text = settings.TimeoutSec.ToString();
        TokensBox.Text = settings.MaxTokens.ToString();
        AutosaveBox.IsChecked = settings.AutosaveEnabled;
        AutosaveIntervalBox.Text = settings.AutosaveIntervalMs.ToString();
        AutosaveIntervalBox.IsEnabled = settings.AutosaveEnabled;
        EditorFontSizeBox.Text = settings.EditorFontSize.ToString();
        AiPromptFontSizeBox.Text = settings.AiPromptFontSize.ToString();
        SessionBox.IsChecked = settings.SessionSaveEnabled;
        ShowLogBox.IsChecked = settings.ShowLogPanel;
        AutoHideErrorsBox.IsChecked = settings.AutoHideErrorsPanel;
        // Stored theme names are mapped onto the three choices in the box: "monokai-pro" shows as
        // "one-monokai", and any value other than those listed shows as "system".
        ThemeBox.SelectedValue = settings.Theme switch
        {
            "one-monokai" or "monokai-pro" => "one-monokai",
            "light" => "light",
            _ => "system"
        };

        foreach (var m in settings.Models)
        {
            ModelList.Items.Add(m);
        }

        // If the active entry is not in the list, IndexOf gives -1 and the first model is selected
        // instead.
        var idx = settings.Models.IndexOf(settings.ActiveEntry);
        ModelList.SelectedIndex = idx >= 0 ? idx : 0;
        // Setting the index above raised OnModelSelected while _loading was true, so that handler
        // did nothing and the entry is loaded explicitly here.
        _loading = false;
        LoadSelected();
        RefreshListDisplay();
    }

    /// <summary>Модель, открытая в диалоге (кнопка «Применить»).</summary>
    private void OnSetDefaultClick(object sender, RoutedEventArgs e)
    {
        // Committing first means the name checked below is the one currently in the box.
        CommitFields();
        if (_selected == null || string.IsNullOrWhiteSpace(_selected.Name))
        {
            MessageBox.Show(this, "Сначала выберите модель и укажите её название.",
                            "Настройки", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The default model is stored by name, not by reference, and RefreshListDisplay then flags
        // every entry whose name matches ignoring case.
        _settings.ActiveModel = _selected.Name;
        RefreshListDisplay();
    }

    /// <summary>Нейросеть — URL и ключ модели; общие — интерфейс, рабочее окно.</summary>
    private void ApplyPage()
    {
        foreach (UIElement child in SettingsForm.Children)
        {
            var row = Grid.GetRow(child);
            var general = row is 6 or 10;
            // The model page hides only row 6, and the general page shows only rows 6 and 10, so
            // row 10 appears on both pages.
            child.Visibility = _page == SettingsPage.Llm
                ? (row == 6 ? Visibility.Collapsed : Visibility.Visible)
                : (general ? Visibility.Visible : Visibility.Collapsed);
        }

        if (_page == SettingsPage.General)
        {
            Title = "Настройки — основные";
            Width = 620;
            MinWidth = 480;
            MinHeight = 240;
            SizeToContent = SizeToContent.Height;
        }
        else
        {
            Title = "Настройки — нейросеть";
            SizeToContent = SizeToContent.Height;
        }
    }

    private void LoadSelected()
    {
        _selected = ModelList.SelectedItem as LlmModelEntry;
        // The boxes are filled under _loading so their TextChanged events do not commit into the
        // entry being loaded; a null selection clears every box.
        _loading = true;
        NameBox.Text = _selected?.Name ?? "";
        UrlBox.Text = _selected?.BaseUrl ?? "";
        ModelIdBox.Text = _selected?.Model ?? "";
        // The key box shows the entry's mask, never the key itself, and _keyMaskShown records the
        // exact text shown so CommitFields can tell an untouched mask from a newly typed key.
        ApiKeyBox.Text = _selected?.KeyMask ?? "";
        _keyMaskShown = ApiKeyBox.Text;
        TestResult.Text = "";
        // A resource reference keeps the muted colour in step with the theme; OnTestClick replaces
        // it with fixed brushes, and the next load puts it back here.
        TestResult.SetResourceReference(TextBlock.ForegroundProperty, "AppMutedForegroundBrush");
        _loading = false;
        UpdateUsageLine();
    }

    /// <summary>
    /// Text that LoadSelected put into the key box, compared against the box in CommitFields.
    /// </summary>
    private string _keyMaskShown = "";

    private void OnModelSelected(object sender, SelectionChangedEventArgs e)
    {
        if (_loading)
        {
            return;
        }

        // _selected still points at the previously selected entry here, so committing before
        // LoadSelected keeps that entry's edits instead of losing them.
        CommitFields();
        LoadSelected();
    }

    private void OnFieldChanged(object sender, TextChangedEventArgs e)
    {
        if (_loading)
        {
            return;
        }

        CommitFields();
        // Any edit makes an earlier connection test result stale.
        TestResult.Text = "";
    }

    private void CommitFields()
    {
        if (_selected == null)
        {
            return;
        }

        // Values are trimmed on every commit, so leading or trailing spaces never reach the entry.
        _selected.Name = NameBox.Text.Trim();
        _selected.BaseUrl = UrlBox.Text.Trim();
        _selected.Model = ModelIdBox.Text.Trim();
        var key = ApiKeyBox.Text.Trim();
        // SetKey is called only when the trimmed text differs from the mask shown, so the mask is
        // never stored as a key; clearing the box passes an empty string.
        if (key != _keyMaskShown)
        {
            _selected.SetKey(key);
        }

        // The refresh runs on every commit, so a renamed entry shows its new name in the list at
        // once.
        RefreshListDisplay();
    }

    private void RefreshListDisplay()
    {
        foreach (LlmModelEntry m in ModelList.Items)
        {
            // The comparison ignores case, so two entries whose names differ only in case both get
            // IsDefault.
            m.IsDefault = string.Equals(m.Name, _settings.ActiveModel, StringComparison.OrdinalIgnoreCase);
        }
        // Items.Refresh can move the selection, so the index is saved first and put back when it
        // is still in range.
        var idx = ModelList.SelectedIndex;
        ModelList.Items.Refresh();
        if (idx >= 0 && idx < ModelList.Items.Count && ModelList.SelectedIndex != idx)
        {
            ModelList.SelectedIndex = idx;
        }
    }

    private void UpdateUsageLine()
    {
        if (UsageLine == null)
        {
            return;
        }

        if (_selected == null)
        {
            UsageLine.Text = "Статистика запросов: нет данных";
            return;
        }

        // With 3 requests and 1536 bytes the line reads "запросов: 3, данных: 1.5 КБ", using the
        // current culture's decimal separator.
        UsageLine.Text = $"Статистика «{_selected.Name}»: запросов: {_selected.UsageRequests}, " +
                         $"данных: {FormatBytes(_selected.UsageBytes)}";
    }

    private void OnResetUsageClick(object sender, RoutedEventArgs e)
    {
        if (_selected == null)
        {
            return;
        }

        _selected.UsageRequests = 0;
        _selected.UsageBytes = 0;
        UpdateUsageLine();
    }

    private static string FormatBytes(long bytes)
    {
        if (bytes < 0)
        {
            bytes = 0;
        }

        // Below 1024 the value is whole bytes, below 1024*1024 it is kilobytes to one decimal, and
        // above that megabytes to two: 1536 gives "1.5 КБ" and 1048576 gives "1 МБ".
        if (bytes < 1024)
        {
            return bytes + " Б";
        }

        if (bytes < 1024 * 1024)
        {
            return (bytes / 1024.0).ToString("0.#") + " КБ";
        }

        return (bytes / (1024.0 * 1024)).ToString("0.##") + " МБ";
    }

    private void OnAddModelClick(object sender, RoutedEventArgs e)
    {
        // The current entry is committed before adding, because selecting the new entry loads it
        // into the boxes.
        CommitFields();
        var entry = new LlmModelEntry { Name = "Новая модель", BaseUrl = "https://", Model = "" };
        // The entry goes into both the settings list and the list box, which are kept in the same
        // order by hand.
        _settings.Models.Add(entry);
        ModelList.Items.Add(entry);
        // Selecting raises OnModelSelected, which loads the new entry into the boxes before the
        // name box takes focus.
        ModelList.SelectedItem = entry;
        NameBox.Focus();
        NameBox.SelectAll();
        UpdateUsageLine();
    }

    private void OnDeleteModelClick(object sender, RoutedEventArgs e)
    {
        if (ModelList.SelectedItem is not LlmModelEntry entry)
        {
            return;
        }

        if (_settings.Models.Count <= 1)
        {
            MessageBox.Show(this, "Нужно оставить хотя бы одну модель.",
                            "Настройки", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (MessageBox.Show(this, "Удалить модель «" + entry.Name + "»?",
                            "Настройки", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        // The index is taken before removal so the selection stays at the same position: deleting
        // the third of three entries selects Math.Min(2, 1) = 1, the second.
        var idx = ModelList.Items.IndexOf(entry);
        _settings.Models.Remove(entry);
        ModelList.Items.Remove(entry);
        if (ModelList.Items.Count > 0)
        {
            ModelList.SelectedIndex = Math.Min(idx, ModelList.Items.Count - 1);
        }
    }

    private async void OnTestClick(object sender, RoutedEventArgs e)
    {
        // The test uses the values now in the boxes, so they are committed first.
        CommitFields();
        if (_selected == null || string.IsNullOrWhiteSpace(_selected.BaseUrl) || string.IsNullOrWhiteSpace(_selected.Model))
        {
            MessageBox.Show(this, "Укажите URL API и идентификатор модели.",
                            "Проверка", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var button = (Button)sender;
        // The button stays disabled for the whole request so a second click cannot start another
        // test.
        button.IsEnabled = false;
        TestResult.SetResourceReference(TextBlock.ForegroundProperty, "AppMutedForegroundBrush");
        TestResult.Text = "Проверка…";
        try
        {
            var reply = await LlmApi.MicroTestAsync(_selected, CancellationToken.None, 60);
            TestResult.Foreground = Brushes.ForestGreen;
            TestResult.Text = reply;
        }
        catch (Exception ex)
        {
            TestResult.Foreground = Brushes.OrangeRed;
            ErrorReport.Log(ex);
            TestResult.Text = "Ошибка: " + ErrorReport.UserText(ex);
        }
        finally
        {
            button.IsEnabled = true;
            // The usage counters are read again from the entry after the request.
            UpdateUsageLine();
            try
            {
                // Save writes the whole settings object, including model edits already committed
                // from the boxes, even if the dialog is later cancelled; a failed save here is
                // ignored and the result line is kept.
                _settings.Save();
            }
            catch (Exception)
            {
            }
        }
    }

    private void OnAutosaveToggle(object sender, RoutedEventArgs e)
    {
        // Guards against the handler running before the interval box exists.
        if (AutosaveIntervalBox == null)
        {
            return;
        }

        AutosaveIntervalBox.IsEnabled = AutosaveBox.IsChecked == true;
    }

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        var general = _page == SettingsPage.General;
        if (_page == SettingsPage.Llm)
        {
            // Timeout and token limit are checked and written only on the model page, and the
            // general page leaves them untouched.
            if (!int.TryParse(TimeoutBox.Text, out var timeout) || timeout <= 0)
            {
                MessageBox.Show(this, "Таймаут должен быть положительным числом секунд.",
                                "Настройки", MessageBoxButton.OK, MessageBoxImage.Warning);
                TimeoutBox.Focus();
                return;
            }

            if (!int.TryParse(TokensBox.Text, out var tokens) || tokens <= 0)
            {
                MessageBox.Show(this, "Контекст (max tokens) должен быть положительным числом.",
                                "Настройки", MessageBoxButton.OK, MessageBoxImage.Warning);
                TokensBox.Focus();
                return;
            }
        }

        var autosaveOn = AutosaveBox.IsChecked == true;
        var autosaveInterval = _settings.AutosaveIntervalMs;
        // The interval is parsed only while autosave is on; otherwise && short-circuits and the
        // stored interval is kept. "50" is rejected and "100" is accepted.
        if (autosaveOn && (!int.TryParse(AutosaveIntervalBox.Text, out autosaveInterval) || autosaveInterval < 100))
        {
            MessageBox.Show(this, "Интервал автосохранения должен быть числом не меньше 100 мс.",
                            "Настройки", MessageBoxButton.OK, MessageBoxImage.Warning);
            AutosaveIntervalBox.Focus();
            AutosaveIntervalBox.SelectAll();
            return;
        }

        var editorFont = _settings.EditorFontSize;
        var promptFont = _settings.AiPromptFontSize;
        // Font sizes are read only on the general page, and on the model page the stored sizes are
        // written back unchanged.
        if (general
            && (!TryReadFontSize(EditorFontSizeBox, "Размер шрифта редактора", out editorFont)
                || !TryReadFontSize(AiPromptFontSizeBox, "Размер текста запроса к ИИ", out promptFont)))
        {
            return;
        }
        // Entries with blank names get "Модель " plus their 1-based position, so a blank third
        // entry becomes "Модель 3".
        CommitFields();
        for (var i = 0; i < _settings.Models.Count; i++)
        {
            var entry = _settings.Models[i];
            if (string.IsNullOrWhiteSpace(entry.Name))
            {
                entry.Name = "Модель " + (i + 1);
            }
        }

        // Only the URL of the selected entry is checked, and by this point the commit and
        // auto-naming above have already changed the settings.
        if (_page == SettingsPage.Llm && string.IsNullOrWhiteSpace(UrlBox.Text))
        {
            MessageBox.Show(this, "Укажите URL API.", "Настройки", MessageBoxButton.OK, MessageBoxImage.Warning);
            UrlBox.Focus();
            return;
        }

        if (_page == SettingsPage.Llm)
        {
            // int.Parse cannot throw here, because both texts passed TryParse above on the same
            // page.
            _settings.TimeoutSec = int.Parse(TimeoutBox.Text);
            _settings.MaxTokens = int.Parse(TokensBox.Text);
        }

        _settings.AutosaveEnabled = autosaveOn;
        _settings.AutosaveIntervalMs = autosaveInterval;
        _settings.EditorFontSize = editorFont;
        _settings.AiPromptFontSize = promptFont;
        _settings.SessionSaveEnabled = SessionBox.IsChecked == true;
        _settings.ShowLogPanel = ShowLogBox.IsChecked == true;
        _settings.AutoHideErrorsPanel = AutoHideErrorsBox.IsChecked == true;
        // Any box value other than the two named themes is stored as "system".
        _settings.Theme = (ThemeBox.SelectedValue as string) switch
        {
            "one-monokai" => "one-monokai",
            "light" => "light",
            _ => "system"
        };
        try
        {
            _settings.Save();
        }
        catch (Exception ex)
        {
            // If saving fails the dialog stays open and reports the error, but the values assigned
            // above stay in the settings object.
            ErrorReport.Show(this, "Настройки", "Не удалось зашифровать и сохранить настройки.", ex);
            return;
        }

        // Setting DialogResult closes the dialog and makes ShowDialog return true.
        DialogResult = true;
    }

    /// <summary>Размер шрифта из поля 8–48 pt; при ошибке сообщает и ставит фокус.</summary>
    private bool TryReadFontSize(TextBox box, string label, out int fontSize)
    {
        // Text such as "12.5" fails TryParse, and 7 or 49 fall outside the range.
        if (int.TryParse(box.Text, out fontSize) && fontSize is >= 8 and <= 48)
        {
            return true;
        }

        MessageBox.Show(this, label + ": укажите целое число от 8 до 48 pt.",
                        "Настройки", MessageBoxButton.OK, MessageBoxImage.Warning);
        box.Focus();
        box.SelectAll();
        return false;
    }
}
