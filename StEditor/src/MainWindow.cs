/*
 * A main window for editing .st files that opens files through an EditorHost, puts each hosted
 * editor view it gets back into a tab, and adds behaviour to that view by reading its private
 * fields through reflection and searching its visual tree. The handlers it attaches are recorded
 * in ConditionalWeakTables keyed by control, and ReleaseTabResources uses those records to detach
 * them when a tab closes. Edits, caret moves and tab changes mark the session dirty; a five-second
 * timer and window closing then write open files, caret positions, task text and chat history. The
 * AI button builds prompts from the task box and the file's errors and code, can test that the
 * model is reachable first, and replaces the editor text with the code block from the reply.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using Microsoft.Win32;
using StParser;
using StEditor.Host;
using Jalmenex.STEditor.Editor.Errors;
using Jalmenex.STEditor.Infrastructure.Adapters;
using Jalmenex.STEditor.Infrastructure.Details;
using Jalmenex.STLanguage.Application.BoundaryObjects;

namespace StEditor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Upper bound for the log panel; TrimVisibleLogEntries removes the oldest entries until no
    /// more than this many remain.
    /// </summary>
    private const int MaxVisibleLogEntries = 100;
    /// <summary>
    /// One turn is a user message followed by an assistant message, so TrimChatHistory keeps at
    /// most ten messages.
    /// </summary>
    private const int MaxChatHistoryTurns = 5;
    /// <summary>
    /// Size cap for the prompt dump file (8 MiB). A single record is cut to this size, and a file
    /// that grows past it is rewritten to hold only its last half.
    /// </summary>
    private const int MaxPromptDumpBytes = 8388608;

    private readonly EditorHost _host;
    private readonly LlmSettings _settings;
    private readonly List<ChatMessage> _chat = new();
    /// <summary>
    /// Holds availability keys built by GetModelAvailabilityKey for models whose test call
    /// succeeded, so each model is tested once. It is cleared after the model settings page is
    /// saved, so a changed model is tested again.
    /// </summary>
    private readonly HashSet<string> _availableModels = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<VisibleLogEntry> _visibleLogEntries = new();
    /// <summary>
    /// Each table records that a control already has a hook, so repeated Loaded events do not
    /// subscribe twice. Because the tables are weak, they do not keep closed views or editors
    /// alive.
    /// </summary>
    private readonly ConditionalWeakTable<TextEditor, HighlightingHolder> _baseHighlightings = new();
    private readonly ConditionalWeakTable<TextEditor, EditorSessionHandlers> _sessionEditorHandlers = new();
    private readonly ConditionalWeakTable<HostedEditorView, HostedViewHandlers> _hostedViewHandlers = new();
    private readonly ConditionalWeakTable<DataGrid, SelectionChangedEventHandler> _hookedErrorGrids = new();
    /// <summary>
    /// For this table and the next, only the presence of a key matters; the stored object is a
    /// placeholder.
    /// </summary>
    private readonly ConditionalWeakTable<TextBlock, object> _hookedErrorIndicators = new();
    private readonly ConditionalWeakTable<object, object> _hookedErrorFilters = new();
    /// <summary>
    /// Keeps every PropertyChanged handler added to a view model so RemovePropertyChangedHandlers
    /// can unsubscribe all of them together.
    /// </summary>
    private readonly ConditionalWeakTable<INotifyPropertyChanged, List<PropertyChangedEventHandler>> _propertyChangedHandlers = new();
    /// <summary>
    /// Saves the height an error-panel row had before it was collapsed, so the row can be restored
    /// when errors appear or the tab closes.
    /// </summary>
    private readonly ConditionalWeakTable<ErrorsListView, ErrorPanelRowState> _errorPanelRows = new();
    /// <summary>
    /// Not null while an AI request runs. OnAiClick checks it to decide whether a click starts a
    /// request or cancels the running one.
    /// </summary>
    private CancellationTokenSource? _aiRequestCancellation;
    private readonly DispatcherTimer _sessionTimer;
    /// <summary>
    /// Starts as true, so the first timer tick writes the session even when nothing has changed
    /// yet.
    /// </summary>
    private bool _sessionDirty = true;
    /// <summary>
    /// Filter index last chosen in any tab's error list. It stays null until the first hosted view
    /// is read, then HookErrorVisibility applies it to every other tab.
    /// </summary>
    private int? _errorFilteringIndex;
    /// <summary>
    /// Loaded can fire more than once, and this flag makes sure command-line handling or session
    /// restore runs only once.
    /// </summary>
    private bool _startupHandled;
    /// <summary>
    /// Set only by CloseForRegistrationReset so that OnClosing skips the save prompt, which the
    /// caller has already shown through ConfirmCloseForRegistrationReset.
    /// </summary>
    private bool _closeAfterRegistrationReset;
    private FindReplaceDialog? _findDialog;
    /// <summary>
    /// Term and case flag from the find dialog. ApplyHighlight uses them only while the dialog is
    /// open.
    /// </summary>
    private string? _findTerm;
    private bool _findCase;

    public MainWindow()
    {
        InitializeComponent();
        // Settings have to be loaded before ApplyTheme and the host's autosave setup, because both
        // read them.
        _settings = LlmSettings.Load();
        LlmSettingsMenuItem.IsEnabled = AppEdition.HasModelSettings;
        Loaded += (_, _) => StartAirUpdateCheck();
        SourceInitialized += (_, _) => NativeWindowTheme.Apply(this, IsDarkTheme);
        // The theme is applied before any tab exists, so the per-tab part of ApplyTheme has
        // nothing to do at this point.
        ApplyTheme();
        // AddLog posts each message to the dispatcher, so host messages reach the log panel on the
        // UI thread.
        _host = new EditorHost { Log = AddLog };
        _host.UnitOpened += OnUnitOpened;
        _host.UnitSaved += OnUnitSaved;
        _host.ConfigureAutosave(_settings.AutosaveEnabled, _settings.AutosaveIntervalMs);

        Loaded += OnLoaded;
        Closing += OnClosing;
        Closed += (_, _) => _host.Dispose();

        // The tick writes the session only when something has marked it dirty, so an idle window
        // causes no writes.
        _sessionTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _sessionTimer.Tick += (_, _) => { if (_sessionDirty) SaveSession(); };
        _sessionTimer.Start();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // A command-line argument takes priority over the previous session. If the argument is
        // neither a folder nor an existing file, nothing opens and the session is not restored.
        if (_startupHandled) return;
        _startupHandled = true;
        // Element 0 is the program path, so the first user argument is at index 1.
        var args = Environment.GetCommandLineArgs();
        if (args.Length >= 2)
        {
            var arg = args[1];
            if (Directory.Exists(arg))
            {
                // Takes only top-level .st files, sorted without case, so tab order is the same on
                // every run. An empty folder ends at the "no files" log in OpenProject.
                var stFiles = Directory.EnumerateFiles(arg, "*.st").OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
                OpenProject(stFiles);
            }
            else if (File.Exists(arg))
            {
                OpenProject(new List<string> { arg });
            }
            return;
        }
        RestoreSession();
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Pending autosaves are written first, so files they save are no longer reported as
        // modified in the prompt that follows.
        _host.FlushPendingSaves();
        if (!_closeAfterRegistrationReset && !ConfirmModifiedTabs(Tabs.Items.OfType<TabItem>()))
        {
            // Cancelling the prompt for any tab keeps the window open. Tabs saved before that
            // point stay saved.
            e.Cancel = true;
            return;
        }
        // After the user confirms, a running AI request is cancelled and the timer is stopped, so
        // the final SaveSession is the last write of the session.
        _aiRequestCancellation?.Cancel();
        _sessionTimer.Stop();
        SaveSession();
    }

    /// <summary>
    /// Asks the same save questions as closing does, but keeps the window open. A positive answer
    /// is meant to be followed by CloseForRegistrationReset.
    /// </summary>
    public bool ConfirmCloseForRegistrationReset()
    {
        _host.FlushPendingSaves();
        return ConfirmModifiedTabs(Tabs.Items.OfType<TabItem>());
    }

    public void CloseForRegistrationReset()
    {
        _closeAfterRegistrationReset = true;
        Close();
    }

    private void OnUnitSaved(UnitInfo info)
    {
        // Модификацию снимаем, чтобы вкладка только что записанного файла не считалась несохранённой.
        var editor = FindEditorOf(info);
        if (editor != null) editor.IsModified = false;
    }

    /// <summary>Возвращает рабочий набор предыдущей сессии, если настройка включена.</summary>
    private void RestoreSession()
    {
        if (!_settings.SessionSaveEnabled) return;
        var state = SessionStore.Load();
        if (state == null) return;

        if (state.Files.Count > 0)
        {
            // All saved paths open together as one project. If opening throws, the error is logged
            // and the loop below finds no matching tabs.
            try { OpenProject(state.Files.Select(f => f.Path).ToList()); }
            catch (Exception ex) { AddLog(ErrorReport.Brief(ex)); }

            foreach (var file in state.Files)
            {
                // Tabs are matched to saved entries by path, ignoring case. Files that did not
                // open are skipped, so their saved caret positions are discarded.
                var info = Tabs.Items.OfType<TabItem>().Select(t => t.Tag as UnitInfo)
                    .FirstOrDefault(u => u != null && string.Equals(u.Path, file.Path, StringComparison.OrdinalIgnoreCase));
                if (info == null) continue;
                try
                {
                    // Puts each restored file's caret back at the saved line and column. A failure
                    // affects only that file.
                    _host.GetPresenter(info.Id).NavigateTo(NavigationData.FromCaretPosition(file.Line, file.Column));
                }
                catch (Exception ex) { ErrorReport.Log(ex); }
            }
            // The saved active index is applied only when it is still in range, because fewer
            // files may have opened this time.
            if (state.ActiveIndex >= 0 && state.ActiveIndex < Tabs.Items.Count)
                Tabs.SelectedIndex = state.ActiveIndex;
        }

        TaskBox.Text = state.TaskText ?? "";
        _chat.Clear();
        // Only non-blank user and assistant messages are restored; any other role is dropped.
        _chat.AddRange(state.Chat.Where(m => !string.IsNullOrWhiteSpace(m.Text)
                                             && m.Role is "user" or "assistant"));
        var chatBefore = _chat.Count;
        TrimChatHistory();
        // When trimming removed messages, the session is marked dirty so the shorter history is
        // written on the next timer tick.
        if (_chat.Count != chatBefore) MarkSessionDirty();

        StatusText.Text = _chat.Count > 0
            ? $"Сессия восстановлена (переписка: {_chat.Count} сообщ.)"
            : "Сессия восстановлена";
    }

    /// <summary>Сохраняет открытые вкладки и текст задания для следующего запуска.</summary>
    private void SaveSession()
    {
        if (!_settings.SessionSaveEnabled) return;
        try
        {
            // Trims the chat first, so the saved history follows the same limits as the history
            // sent to the model.
            TrimChatHistory();
            var state = new SessionState { TaskText = TaskBox.Text, ActiveIndex = Tabs.SelectedIndex };
            foreach (TabItem tab in Tabs.Items)
            {
                if (tab.Tag is not UnitInfo info) continue;
                var file = new SessionFile { Path = info.Path };
                var editor = FindEditorOf(info);
                if (editor?.Document != null)
                {
                    // The caret offset is clamped to the range from 0 to the text length before it
                    // is turned into a line and column.
                    var loc = editor.Document.GetLocation(Math.Min(Math.Max(editor.CaretOffset, 0), editor.Document.TextLength));
                    file.Line = loc.Line;
                    file.Column = loc.Column;
                }
                state.Files.Add(file);
            }
            state.Chat.AddRange(_chat);
            // The dirty flag is cleared only when the store reports success. After a failed or
            // throwing save the flag stays set and the timer tries again.
            if (SessionStore.Save(state)) _sessionDirty = false;
        }
        catch (Exception ex) { ErrorReport.Log(ex); }
    }

    private void OnNewFileClick(object sender, RoutedEventArgs e)
    {
        var dlg = new SaveFileDialog
        {
            Filter = "ST файлы (*.st)|*.st|Текстовые файлы (*.txt)|*.txt|Все файлы (*.*)|*.*",
            DefaultExt = ".st",
            FileName = "NewBlock.st"
        };
        if (dlg.ShowDialog(this) != true) return;

        string path = dlg.FileName;
        try
        {
            // An existing file is never overwritten. Choosing one only opens it together with the
            // current files.
            if (!File.Exists(path))
                File.WriteAllText(path, BuildNewFileTemplate(path));
        }
        catch (Exception ex)
        {
            AddLog(ErrorReport.Brief(ex));
            ErrorReport.Show(this, "Создание файла", ex);
            return;
        }

        // OpenProject replaces every tab, so the paths of the current tabs are collected and the
        // new path is added once, compared without case.
        var files = Tabs.Items.OfType<TabItem>()
            .Select(tab => (tab.Tag as UnitInfo)?.Path)
            .Where(p => !string.IsNullOrEmpty(p))
            .ToList();
        if (!files.Contains(path, StringComparer.OrdinalIgnoreCase)) files.Add(path);
        OpenProject(files!);
        StatusText.Text = $"Создано: {Path.GetFileName(path)}";
    }

    private static string BuildNewFileTemplate(string path)
    {
        // Files that are not .st start empty. A .st file gets a function block whose name is the
        // file name with every character other than a letter, digit or underscore replaced by "_".
        if (!path.EndsWith(".st", StringComparison.OrdinalIgnoreCase)) return "";
        var name = new string(Path.GetFileNameWithoutExtension(path)
            .Select(c => char.IsLetterOrDigit(c) || c == '_' ? c : '_').ToArray());
        // A name that is empty or starts with a digit gets a prefix. For example, "1 motor.st"
        // becomes "1_motor" and then "NewBlock1_motor", and ".st" becomes "NewBlock".
        if (name.Length == 0 || char.IsDigit(name[0])) name = "NewBlock" + name;
        return $"FUNCTION_BLOCK {name}\nVAR\nEND_VAR\n\nEND_FUNCTION_BLOCK";
    }

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        if (Tabs.SelectedItem is not TabItem { Tag: UnitInfo info })
        {
            MessageBox.Show(this, "Сначала откройте файл.", "Сохранить", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Pending autosaves are written before the explicit save.
        _host.FlushPendingSaves();
        SaveTab(info, info.Path);
    }

    private void OnSaveAsClick(object sender, RoutedEventArgs e)
    {
        if (Tabs.SelectedItem is not TabItem { Tag: UnitInfo info })
        {
            MessageBox.Show(this, "Сначала откройте файл.", "Сохранить как", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        SaveAsFor(info);
    }

    /// <summary>
    /// Returns false when the dialog is cancelled. ConfirmModifiedTab treats that as abandoning the
    /// close.
    /// </summary>
    private bool SaveAsFor(UnitInfo info)
    {
        var dlg = new SaveFileDialog
        {
            Filter = "ST файлы (*.st)|*.st|Текстовые файлы (*.txt)|*.txt|Все файлы (*.*)|*.*",
            DefaultExt = ".st",
            FileName = info.Name + ".st"
        };
        if (dlg.ShowDialog(this) != true) return false;
        return SaveTab(info, dlg.FileName);
    }

    /// <summary>
    /// Writes the presenter's current text. It returns false and shows the error when the write
    /// throws, and then leaves the path, header and modified flag unchanged.
    /// </summary>
    private bool SaveTab(UnitInfo info, string path)
    {
        try
        {
            var presenter = _host.GetPresenter(info.Id);
            // The previous encoding is passed to the write, and the encoding it returns is stored
            // for the next save.
            info.Encoding = TextFileCodec.Write(path, presenter.EditorText.Text, info.Encoding);
        }
        catch (Exception ex)
        {
            AddLog(ErrorReport.Brief(ex));
            ErrorReport.Show(this, "Сохранение", ex);
            return false;
        }
        // The path and name change only when the target differs without case. Every tab header
        // tied to this UnitInfo then shows the new name.
        if (!string.Equals(info.Path, path, StringComparison.OrdinalIgnoreCase))
        {
            info.Path = path;
            info.Name = Path.GetFileNameWithoutExtension(path);
        }
        foreach (var tab in Tabs.Items.OfType<TabItem>().Where(t => t.Tag == info))
            tab.Header = info.Name;
        var editor = FindEditorOf(info);
        if (editor != null) editor.IsModified = false;
        StatusText.Text = "Сохранено: " + path;
        return true;
    }

    private void OnOpenFilesClick(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Multiselect = true,
            Filter = "ST файлы (*.st)|*.st|Все файлы (*.*)|*.*"
        };
        if (dlg.ShowDialog(this) != true) return;
        // Selected files are sorted without case, the same way as folder opening, so tabs appear
        // in name order.
        OpenProject(dlg.FileNames.OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList());
    }

    private void OnOpenFolderClick(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog();
        if (dlg.ShowDialog(this) != true) return;
        var stFiles = Directory.EnumerateFiles(dlg.FolderName, "*.st")
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .ToList();
        OpenProject(stFiles);
    }

    private void OpenProject(List<string> paths)
    {
        // An empty list is only logged; open tabs are not touched.
        if (paths.Count == 0)
        {
            AddLog("Нет файлов .st для открытия");
            return;
        }

        _host.FlushPendingSaves();
        // All modified tabs must be confirmed before anything closes. After that every tab is
        // closed, and new tabs arrive through the host's UnitOpened event, not from this method.
        if (!ConfirmModifiedTabs(Tabs.Items.OfType<TabItem>())) return;

        CloseAllTabs();
        try
        {
            _host.OpenProject(paths);
            StatusText.Text = $"Открыто файлов: {paths.Count}";
        }
        catch (Exception ex)
        {
            // If the host throws, the tabs closed above stay closed and the window is left with no
            // tabs.
            AddLog(ErrorReport.Brief(ex));
            ErrorReport.Show(this, "Ошибка открытия", ex);
        }
    }

    private void OnUnitOpened(UnitInfo info, object editor)
    {
        // Views of any other type are ignored and no tab is created for them.
        if (editor is not HostedEditorView hosted) return;
        // Remembers the last non-null DataContext of the view. When it is cleared, the old value
        // is kept so the Loaded handler can put it back.
        object? retainedDataContext = hosted.DataContext;
        void OnDataContextChanged(object _, DependencyPropertyChangedEventArgs args)
        {
            if (args.NewValue != null) retainedDataContext = args.NewValue;
            else if (args.OldValue != null) retainedDataContext = args.OldValue;
        }
        hosted.DataContextChanged += OnDataContextChanged;
        var tab = new TabItem
        {
            Header = info.Name,
            Content = hosted,
            Tag = info,
            Style = Application.Current.TryFindResource(typeof(TabItem)) as Style
        };
        var closeMenu = new MenuItem { Header = "Закрыть" };
        closeMenu.Click += (_, _) => CloseTabInteractive(tab);
        tab.ContextMenu = new ContextMenu { ItemsSource = new object[] { closeMenu } };
        // Runs on every Loaded event of the view, such as when its tab is shown again. Each hook
        // it calls checks its weak table, so repeated calls do not subscribe twice.
        RoutedEventHandler onHostedLoaded = (_, _) =>
        {
            if (hosted.DataContext == null && retainedDataContext != null) hosted.DataContext = retainedDataContext;
            else if (hosted.DataContext != null) retainedDataContext = hosted.DataContext;
            HookErrorNavigation(hosted, info);
            HookErrorIndicator(hosted);
            HookErrorVisibility(hosted);
            AttachEditorFeatures(hosted);
            ApplyHostedEditorTheme(hosted);
        };
        hosted.Loaded += onHostedLoaded;
        // Both handlers are stored so ReleaseTabResources can unsubscribe the exact delegate
        // instances when the tab closes.
        _hostedViewHandlers.Add(hosted, new HostedViewHandlers(OnDataContextChanged, onHostedLoaded));
        Tabs.Items.Add(tab);
        Tabs.SelectedItem = tab;
        MarkSessionDirty();
    }

    /// <summary>Подписывает обработчик и запоминает его для последующей отписки.</summary>
    private void AddPropertyChangedHandler(INotifyPropertyChanged source, PropertyChangedEventHandler handler)
    {
        source.PropertyChanged += handler;
        // The first handler for a source creates its list; later ones are appended to it.
        if (!_propertyChangedHandlers.TryGetValue(source, out var handlers))
        {
            handlers = new List<PropertyChangedEventHandler>();
            _propertyChangedHandlers.Add(source, handlers);
        }
        handlers.Add(handler);
    }

    /// <summary>Отписывает все обработчики, добавленные приложением.</summary>
    private void RemovePropertyChangedHandlers(INotifyPropertyChanged source)
    {
        // Unsubscribes every recorded handler and then forgets the source. A source with nothing
        // recorded is left alone, so a second call for the same object does nothing.
        if (!_propertyChangedHandlers.TryGetValue(source, out var handlers)) return;
        foreach (var handler in handlers) source.PropertyChanged -= handler;
        _propertyChangedHandlers.Remove(source);
    }

    /// <summary>Подключает переход к месту ошибки при выборе строки в панели ошибок.</summary>
    private void HookErrorNavigation(HostedEditorView hosted, UnitInfo info)
    {
        try
        {
            var errorsView = GetErrorListView(hosted);
            if (errorsView is null) return;
            var grid = FindDescendant<DataGrid>(errorsView);
            // A grid that is already hooked is skipped. The handler captures this tab's UnitInfo,
            // so a selected error moves the caret in the right file.
            if (grid is null || _hookedErrorGrids.TryGetValue(grid, out _)) return;
            void OnSelectionChanged(object _, SelectionChangedEventArgs args) => NavigateToSelectedError(info, args);
            _hookedErrorGrids.Add(grid, OnSelectionChanged);
            grid.SelectionChanged += OnSelectionChanged;
        }
        catch (Exception ex)
        {
            ErrorReport.Log(ex);
            AddLog("Навигация по ошибкам недоступна. Код: " + ErrorReport.Code(ex));
        }
    }

    private void NavigateToSelectedError(UnitInfo info, SelectionChangedEventArgs args)
    {
        // Deselections, which add no items, are ignored. The row object is read by reflection, so
        // only rows with int properties named Line and Column can move the caret.
        if (args.AddedItems.Count == 0 || args.AddedItems[0] is not { } error) return;
        var type = error.GetType();
        var lineProperty = type.GetProperty("Line");
        var columnProperty = type.GetProperty("Column");
        if (lineProperty is null || columnProperty is null) return;
        if (lineProperty.GetValue(error) is not int line || columnProperty.GetValue(error) is not int column) return;
        try
        {
            _host.GetPresenter(info.Id).NavigateTo(NavigationData.FromCaretPosition(line, column));
            StatusText.Text = $"Ошибка: строка {line}, колонка {column} — {info.Name}";
        }
        catch (Exception ex) { AddLog(ErrorReport.Brief(ex)); }
    }

    /// <summary>Показывает метку ошибок у счётчика, пока в файле есть ошибки.</summary>
    private void HookErrorIndicator(HostedEditorView hosted)
    {
        try
        {
            // Finds the TextBlock bound to the error count message. Its DataContext is the view
            // model that holds the count.
            var countBlock = FindCountTextBlock(hosted, "CurrentErrorsCountMessage");
            if (countBlock is null || _hookedErrorIndicators.TryGetValue(countBlock, out _)) return;
            var viewModel = countBlock.DataContext;
            if (viewModel is null) return;
            // TotalErrorsCount is a non-public property read through reflection. Without it or
            // without the "!" mark, nothing is hooked.
            var countProperty = viewModel.GetType().GetProperty("TotalErrorsCount", BindingFlags.Instance | BindingFlags.NonPublic);
            var mark = FindErrorMark(countBlock);
            if (countProperty == null || mark == null) return;
            // The text block is marked as hooked before subscribing, so a later Loaded cannot add
            // a second handler.
            _hookedErrorIndicators.Add(countBlock, new object());

            void Update()
            {
                int count;
                // If the count cannot be converted to int, the error is logged and both the mark
                // and the panel keep their current state.
                try { count = Convert.ToInt32(countProperty.GetValue(viewModel)); }
                catch (Exception ex) { AddLog(ErrorReport.Brief(ex)); return; }
                mark.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
                UpdateErrorPanelVisibility(hosted, viewModel, countProperty, count);
            }

            if (viewModel is INotifyPropertyChanged notifying)
            {
                // Any property change on the view model triggers a recount. Update is posted
                // through BeginInvoke so it runs on the dispatcher thread.
                void OnErrorsChanged(object? sender, PropertyChangedEventArgs args) =>
                    Dispatcher.BeginInvoke((Action)Update);
                AddPropertyChangedHandler(notifying, OnErrorsChanged);
            }
            Update();
        }
        catch (Exception ex)
        {
            ErrorReport.Log(ex);
            AddLog("Индикатор ошибок недоступен. Код: " + ErrorReport.Code(ex));
        }
    }

    private void UpdateErrorPanelVisibility(HostedEditorView hosted, object viewModel,
        PropertyInfo countProperty, int? errorCount = null)
    {
        // Скрывается сам список ошибок, а строка разметки под ним освобождается, чтобы не оставалось пустого места.
        var errorsView = GetErrorListView(hosted);
        if (errorsView is null) return;
        // The panel is shown when auto-hide is off or the count is above zero. A count passed in
        // by the caller is used instead of reading the property again.
        bool visible = !_settings.AutoHideErrorsPanel ||
                       (errorCount ?? Convert.ToInt32(countProperty.GetValue(viewModel))) is > 0;
        // Освобождается только строка найденного списка ошибок; ширина и вид окна не меняются.
        if (!visible && !_errorPanelRows.TryGetValue(errorsView, out _)
            && FindErrorPanelRow(hosted, errorsView) is { } collapsedRow)
        {
            _errorPanelRows.Add(errorsView,
                new ErrorPanelRowState(collapsedRow.Grid, collapsedRow.Row, collapsedRow.Row.Height));
            collapsedRow.Row.Height = new GridLength(0);
        }
        else if (visible && _errorPanelRows.TryGetValue(errorsView, out var visibleRow))
        {
            _errorPanelRows.Remove(errorsView);
            visibleRow.Row.Height = visibleRow.OriginalHeight;
        }
        // If no separate row was found, only the list's visibility changes and its layout space
        // stays in place.
        errorsView.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    private static (Grid Grid, RowDefinition Row, GridLength OriginalHeight)? FindErrorPanelRow(HostedEditorView hosted,
        ErrorsListView errorsList)
    {
        var editor = FindEditor(hosted);
        if (editor is null) return null;

        // Ищется ближайший Grid, в котором список ошибок и редактор лежат в разных строках;
        // возвращается строка списка ошибок.
        DependencyObject? child = errorsList;
        DependencyObject? parent;
        // Walks up from the error list. At each grid with more than one row, child is the direct
        // child of that grid that contains the list, and it is compared with the branch that
        // contains the editor.
        while ((parent = VisualTreeHelper.GetParent(child)) != null)
        {
            if (parent is Grid { RowDefinitions.Count: > 1 } grid)
            {
                DependencyObject? editorBranch = FindDirectVisualChild(grid, editor);
                // The editor must be under this grid in a different direct child and a different
                // row. The row index is checked against RowDefinitions because Grid.GetRow can be
                // larger than the number of defined rows.
                if (editorBranch is UIElement editorElement && child is UIElement errorElement &&
                    !ReferenceEquals(child, editorBranch))
                {
                    int errorRow = Grid.GetRow(errorElement);
                    int editorRow = Grid.GetRow(editorElement);
                    if (errorRow != editorRow && errorRow < grid.RowDefinitions.Count)
                    {
                        var row = grid.RowDefinitions[errorRow];
                        return (grid, row, row.Height);
                    }
                }
            }
            child = parent;
        }
        return null;
    }

    private static DependencyObject? FindDirectVisualChild(DependencyObject ancestor, DependencyObject descendant)
    {
        DependencyObject? current = descendant;
        // Returns the direct child of ancestor that lies on the path up from descendant. It
        // returns null when descendant is not below ancestor, including when the two are the same
        // object.
        while (current != null && !ReferenceEquals(current, ancestor))
        {
            var parent = VisualTreeHelper.GetParent(current);
            if (parent == null) return null;
            if (ReferenceEquals(parent, ancestor)) return current;
            current = parent;
        }
        return null;
    }

    /// <summary>Пересчитывает видимость панели ошибок для всех открытых вкладок.</summary>
    private void RefreshErrorPanelVisibility()
    {
        // Runs after settings change. No count is passed, so each view model's count is read
        // again; tabs without the needed view model or property are skipped.
        foreach (var tab in Tabs.Items.OfType<TabItem>())
            if (tab.Content is HostedEditorView { } hosted)
            {
                var list = GetErrorListView(hosted);
                var viewModel = list is null ? null : FindCountTextBlock(list, "CurrentErrorsCountMessage")?.DataContext ?? list.DataContext;
                var property = viewModel?.GetType().GetProperty("TotalErrorsCount", BindingFlags.Instance | BindingFlags.NonPublic);
                if (viewModel != null && property != null) UpdateErrorPanelVisibility(hosted, viewModel, property);
            }
    }

    /// <summary>Запоминает пользовательский выбор фильтра и восстанавливает его в других файлах.</summary>
    private void HookErrorVisibility(HostedEditorView hosted)
    {
        try
        {
            var list = GetErrorListView(hosted);
            var viewModel = list is null ? null : FindCountTextBlock(list, "CurrentErrorsCountMessage")?.DataContext ?? list.DataContext;
            // Only a public, readable and writable int property named SelectedFilteringIndex is
            // used; otherwise the method returns.
            var filterProperty = viewModel?.GetType().GetProperty("SelectedFilteringIndex", BindingFlags.Instance | BindingFlags.Public);
            if (viewModel is null || filterProperty?.CanRead != true || !filterProperty.CanWrite || filterProperty.PropertyType != typeof(int)) return;
            // The first view that has the property sets the shared value from its current filter.
            if (_errorFilteringIndex is null && filterProperty.GetValue(viewModel) is int initial) _errorFilteringIndex = initial;
            if (!_hookedErrorFilters.TryGetValue(viewModel, out _) && viewModel is INotifyPropertyChanged notifying)
            {
                _hookedErrorFilters.Add(viewModel, new object());
                PropertyChangedEventHandler onFilteringIndexChanged = (_, args) =>
                {
                    // A null or empty property name means any property may have changed, so the
                    // filter is read again in that case too.
                    if (!string.IsNullOrEmpty(args.PropertyName) && !string.Equals(args.PropertyName, "SelectedFilteringIndex", StringComparison.Ordinal)) return;
                    if (filterProperty.GetValue(viewModel) is int userSelection) _errorFilteringIndex = userSelection;
                };
                AddPropertyChangedHandler(notifying, onFilteringIndexChanged);
            }
            // Applies the remembered filter to this view if it differs. Setting it raises
            // PropertyChanged, and the handler above then stores the same value.
            if (_errorFilteringIndex is { } selected && filterProperty.GetValue(viewModel) is int current && current != selected)
                filterProperty.SetValue(viewModel, selected);
        }
        catch (Exception ex)
        {
            ErrorReport.Log(ex);
            AddLog("Не удалось сохранить фильтр ошибок между вкладками. Код: " + ErrorReport.Code(ex));
        }
    }

    private void OnTabSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged also bubbles up from inner selectors such as the error DataGrid or
        // filter ComboBox, so only changes raised by the tab control itself are handled.
        if (e.OriginalSource != Tabs) return;
        MarkSessionDirty();
        if (Tabs.SelectedItem is TabItem { Content: HostedEditorView hosted })
            HookErrorVisibility(hosted);
    }

    private static ErrorsListView? GetErrorListView(HostedEditorView hosted)
    {
        // Reads the private field _errorListView. It returns null when the field is missing or
        // holds another type.
        var field = typeof(HostedEditorView).GetField("_errorListView", BindingFlags.NonPublic | BindingFlags.Instance);
        return field?.GetValue(hosted) as ErrorsListView;
    }

    /// <summary>Находит TextBlock, текст которого привязан к указанному пути.</summary>
    private static TextBlock? FindCountTextBlock(DependencyObject root, string path)
    {
        // Depth-first search that matches the Text binding's path exactly, case included. The
        // first match in visual order is returned.
        if (root is TextBlock tb &&
            tb.GetBindingExpression(TextBlock.TextProperty)?.ParentBinding is { } binding &&
            string.Equals(binding.Path?.Path, path, StringComparison.Ordinal))
            return tb;
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
            if (FindCountTextBlock(VisualTreeHelper.GetChild(root, i), path) is { } match) return match;
        return null;
    }

    /// <summary>Находит знак «!», стоящий перед счётчиком ошибок.</summary>
    private static FrameworkElement? FindErrorMark(TextBlock countBlock)
    {
        // The mark must be the sibling directly before the count block in the same Panel. A block
        // at index 0 or outside a panel has no mark.
        if (VisualTreeHelper.GetParent(countBlock) is not Panel parent) return null;
        int index = parent.Children.IndexOf(countBlock);
        if (index <= 0) return null;
        return parent.Children[index - 1] is FrameworkElement mark && IsErrorMark(mark) ? mark : null;
    }

    private static bool IsErrorMark(DependencyObject element)
    {
        // Matches an element that is, or contains anywhere below it, a TextBlock whose text is
        // exactly "!".
        if (element is TextBlock { Text: "!" }) return true;
        int count = VisualTreeHelper.GetChildrenCount(element);
        for (int i = 0; i < count; i++) if (IsErrorMark(VisualTreeHelper.GetChild(element, i))) return true;
        return false;
    }

    private void CloseAllTabs()
    {
        // Iterates over a copy of the items, because the loop releases each tab before the host
        // closes its unit. This method does not ask to save; its callers do that first.
        foreach (var tab in Tabs.Items.OfType<TabItem>().ToList())
        {
            ReleaseTabResources(tab);
            if (tab.Tag is UnitInfo info) _host.CloseUnit(info.Id);
        }
        Tabs.Items.Clear();
        MarkSessionDirty();
    }

    private void CloseTab(TabItem tab)
    {
        // The UnitInfo is read before the tab is removed. A tab without one is removed and its
        // status line shows no name.
        var info = tab.Tag as UnitInfo;
        ReleaseTabResources(tab);
        if (info != null) _host.CloseUnit(info.Id);
        Tabs.Items.Remove(tab);
        MarkSessionDirty();
        StatusText.Text = "Закрыто: " + info?.Name;
    }

    /// <summary>Отключает обработчики закрытого файла, не трогая остальные вкладки.</summary>
    private void ReleaseTabResources(TabItem tab)
    {
        if (tab.Content is not HostedEditorView hosted) return;
        // Undoes each hook in turn: view handlers, collapsed row height, grid selection handler,
        // PropertyChanged handlers, and then the editor hooks.
        if (_hostedViewHandlers.TryGetValue(hosted, out var handlers))
        {
            hosted.DataContextChanged -= handlers.DataContextChanged;
            hosted.Loaded -= handlers.Loaded;
            _hostedViewHandlers.Remove(hosted);
        }
        if (GetErrorListView(hosted) is { } errorsList)
        {
            if (_errorPanelRows.TryGetValue(errorsList, out var row))
            {
                // The row's original height is restored before the entry is dropped, so the grid
                // does not stay collapsed.
                row.Row.Height = row.OriginalHeight;
                _errorPanelRows.Remove(errorsList);
            }
            var grid = FindDescendant<DataGrid>(errorsList);
            if (grid != null && _hookedErrorGrids.TryGetValue(grid, out var handler))
            {
                grid.SelectionChanged -= handler;
                _hookedErrorGrids.Remove(grid);
            }

            var countBlock = FindCountTextBlock(hosted, "CurrentErrorsCountMessage");
            if (countBlock != null)
            {
                _hookedErrorIndicators.Remove(countBlock);
                if (countBlock.DataContext is INotifyPropertyChanged viewModel)
                {
                    // The count block's and the list's view models may be the same object. In that
                    // case the second call to RemovePropertyChangedHandlers finds nothing and
                    // returns.
                    RemovePropertyChangedHandlers(viewModel);
                    _hookedErrorFilters.Remove(viewModel);
                }
            }

            if ((FindCountTextBlock(errorsList, "CurrentErrorsCountMessage")?.DataContext ?? errorsList.DataContext) is INotifyPropertyChanged listViewModel)
            {
                RemovePropertyChangedHandlers(listViewModel);
                _hookedErrorFilters.Remove(listViewModel);
            }
        }
        var editor = FindEditor(hosted);
        if (editor == null) return;
        if (_sessionEditorHandlers.TryGetValue(editor, out var session))
        {
            editor.Document.TextChanged -= session.TextChanged;
            editor.TextArea.Caret.PositionChanged -= session.CaretChanged;
            _sessionEditorHandlers.Remove(editor);
        }
        // The match renderer is taken out of the text view and disposed, and Tag is cleared so it
        // is not found again.
        if (editor.Tag is MatchHighlightRenderer renderer)
        {
            editor.TextArea.TextView.BackgroundRenderers.Remove(renderer);
            renderer.Dispose();
            editor.Tag = null;
        }
        _baseHighlightings.Remove(editor);
    }

    private void CloseTabInteractive(TabItem tab)
    {
        // A tab without a unit has nothing to save and closes straight away.
        if (tab.Tag is not UnitInfo info)
        {
            CloseTab(tab);
            return;
        }
        // A failing autosave flush is only logged, so the save prompt is still shown.
        try { _host.FlushPendingSaves(); }
        catch (Exception ex) { AddLog(ErrorReport.Brief(ex)); }
        if (!ConfirmModifiedTab(info)) return;
        CloseTab(tab);
    }

    private bool ConfirmModifiedTabs(IEnumerable<TabItem> tabs)
    {
        // Stops at the first tab the user declines. Tabs saved before that point stay saved.
        foreach (var tab in tabs.ToList())
        {
            if (tab.Tag is not UnitInfo info) continue;
            if (!ConfirmModifiedTab(info)) return false;
        }
        return true;
    }

    private bool ConfirmModifiedTab(UnitInfo info)
    {
        var editor = FindEditorOf(info);
        // A tab with no editor found, or an unmodified one, counts as confirmed.
        if (editor?.IsModified != true) return true;

        var dialog = new SavePromptDialog(this, $"Файл «{info.Name}» изменён.\nСохранить изменения?");
        dialog.ShowDialog();
        // Save and Save As return whether the write happened, and Discard confirms. Any other
        // result, such as closing the dialog, cancels the operation.
        return dialog.Result switch
        {
            SavePromptResult.Save => SaveTab(info, info.Path),
            SavePromptResult.SaveAs => SaveAsFor(info),
            SavePromptResult.Discard => true,
            _ => false
        };
    }

    private void CloseActiveTab()
    {
        if (Tabs.SelectedItem is TabItem tab) CloseTabInteractive(tab);
    }

    private void OnAppPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Runs in the preview phase at window level, so shortcuts work wherever focus is. Keys
        // already handled and IME processing are skipped.
        if (e.Handled || e.Key == Key.ImeProcessed) return;
        var mods = Keyboard.Modifiers;
        // With Ctrl and Shift together only S is used, as Save As; every other Ctrl+Shift key
        // passes through unhandled.
        if (mods == (ModifierKeys.Control | ModifierKeys.Shift))
        {
            if (e.Key == Key.S)
            {
                e.Handled = true;
                OnSaveAsClick(sender, e);
            }
            return;
        }
        // Requires Ctrl alone, so Ctrl+Alt and other combinations are not treated as shortcuts.
        if (mods != ModifierKeys.Control) return;

        switch (e.Key)
        {
            case Key.N:
                e.Handled = true;
                OnNewFileClick(sender, e);
                return;
            case Key.O:
                e.Handled = true;
                OnOpenFilesClick(sender, e);
                return;
            case Key.S:
                e.Handled = true;
                OnSaveClick(sender, e);
                return;
            case Key.F:
                e.Handled = true;
                OnFindClick(sender, e);
                return;
            case Key.H:
                e.Handled = true;
                OnReplaceClick(sender, e);
                return;
            case Key.W:
                e.Handled = true;
                CloseActiveTab();
                return;
        }

        var editor = ActiveEditor();
        // Editing keys are routed only while the active editor's text area has keyboard focus.
        if (editor is null || !editor.TextArea.IsKeyboardFocusWithin) return;
        // In a read-only editor, such as during an AI request, paste, cut, undo and redo are
        // swallowed, while copy and select-all still work.
        if (editor.IsReadOnly && e.Key is (Key.V or Key.X or Key.Y or Key.Z)) { e.Handled = true; return; }

        // ApplicationCommands.* сами проверяют доступность действия.
        try
        {
            switch (e.Key)
            {
                case Key.C: e.Handled = true; ApplicationCommands.Copy.Execute(null, editor.TextArea); break;
                case Key.X: e.Handled = true; ApplicationCommands.Cut.Execute(null, editor.TextArea); break;
                case Key.V: e.Handled = true; ApplicationCommands.Paste.Execute(null, editor.TextArea); break;
                case Key.Z: e.Handled = true; ApplicationCommands.Undo.Execute(null, editor.TextArea); break;
                case Key.Y: e.Handled = true; ApplicationCommands.Redo.Execute(null, editor.TextArea); break;
                // Select-all selects the whole document, from 0 to its length.
                case Key.A: e.Handled = true; editor.Select(0, editor.Document.TextLength); break;
            }
        }
        catch (Exception ex) { AddLog(ErrorReport.Brief(ex)); }
    }

    private void OnUndoClick(object sender, RoutedEventArgs e)
    {
        var editor = ActiveEditor();
        if (editor == null || editor.IsReadOnly || !editor.CanUndo) return;
        editor.Undo();
        // Undo can change the selection, so match highlighting is recalculated.
        RefreshHighlight();
    }

    private void OnRedoClick(object sender, RoutedEventArgs e)
    {
        var editor = ActiveEditor();
        if (editor == null || editor.IsReadOnly || !editor.CanRedo) return;
        editor.Redo();
        RefreshHighlight();
    }

    private void OnFindClick(object sender, RoutedEventArgs e) => OpenFindDialog(false);

    private void OnReplaceClick(object sender, RoutedEventArgs e) => OpenFindDialog(true);

    private void OpenFindDialog(bool focusReplace)
    {
        if (Tabs.SelectedItem == null)
        {
            MessageBox.Show(this, "Сначала откройте файл.", "Поиск", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Keeps one modeless dialog. Closing it clears the reference and removes search
        // highlighting; each call fills it again from the current selection.
        if (_findDialog == null)
        {
            _findDialog = new FindReplaceDialog(this);
            _findDialog.Closed += (_, _) => { _findDialog = null; ClearFindTerm(); };
            _findDialog.Show();
        }
        _findDialog.PrefillFromSelection(focusReplace);
    }

    internal TextEditor? ActiveEditor()
    {
        if (Tabs.SelectedItem is not TabItem { Content: HostedEditorView hosted }) return null;
        return FindEditor(hosted);
    }

    private TextEditor? FindEditorOf(UnitInfo info)
    {
        var tab = Tabs.Items.OfType<TabItem>().FirstOrDefault(t => t.Tag == info);
        return tab?.Content is HostedEditorView hosted ? FindEditor(hosted) : null;
    }

    private static TextEditor? FindEditor(HostedEditorView? hosted)
    {
        if (hosted == null) return null;
        // First tries the private fields EditorView and then Editor. If they are missing, it falls
        // back to searching the visual tree, which finds nothing before the view has built its
        // tree.
        var viewField = typeof(HostedEditorView).GetField("EditorView", BindingFlags.Instance | BindingFlags.NonPublic);
        if (viewField?.GetValue(hosted) is EditorView ev)
        {
            var editorField = typeof(EditorView).GetField("Editor", BindingFlags.Instance | BindingFlags.NonPublic);
            if (editorField?.GetValue(ev) is TextEditor te) return te;
        }
        return FindDescendant<TextEditor>(hosted);
    }

    /// <summary>Первый элемент типа T в визуальном дереве под root (обход в глубину).</summary>
    private static T? FindDescendant<T>(DependencyObject root) where T : DependencyObject
    {
        // Depth-first pre-order search: each child is checked before its own subtree, so the first
        // match found is the nearest in document order.
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is T match) return match;
            if (FindDescendant<T>(child) is { } nested) return nested;
        }
        return null;
    }

    /// <summary>
    /// Built on first use in the dark theme. A null definition leaves the editor's current
    /// highlighting in place.
    /// </summary>
    private static readonly Lazy<ICSharpCode.AvalonEdit.Highlighting.IHighlightingDefinition?> OneMonokaiHighlighting =
        new(OneMonokaiSyntaxHighlighting.Create);

    private void AttachEditorFeatures(HostedEditorView hosted)
    {
        var editor = FindEditor(hosted);
        if (editor == null) return;
        // Runs on every Loaded event and on every ApplyTheme call, so font size and colours follow
        // the current settings.
        editor.FontSize = _settings.EditorFontSize;

        if (!_sessionEditorHandlers.TryGetValue(editor, out _))
        {
            void OnEditorChanged(object? sender, EventArgs args) => MarkSessionDirty();
            editor.Document.TextChanged += OnEditorChanged;
            editor.TextArea.Caret.PositionChanged += OnEditorChanged;
            _sessionEditorHandlers.Add(editor, new EditorSessionHandlers(OnEditorChanged, OnEditorChanged));
        }

        // The editor's own highlighting is recorded before any dark definition is set, which lets
        // the light theme restore it later.
        if (!_baseHighlightings.TryGetValue(editor, out _))
            _baseHighlightings.Add(editor, new HighlightingHolder(editor.SyntaxHighlighting));

        // Рендерер совпадений создаётся один раз на редактор.
        var renderer = editor.Tag as MatchHighlightRenderer;
        if (renderer == null)
        {
            // The renderer is created with ApplyHighlight as its callback and stored in Tag.
            // ApplyHighlight and ReleaseTabResources look for it there.
            renderer = new MatchHighlightRenderer(editor, ApplyHighlight);
            editor.Tag = renderer;
            editor.TextArea.TextView.BackgroundRenderers.Add(renderer);
        }

        bool dark = IsDarkTheme;
        editor.Background = ThemeBrush(dark ? "#282C34" : "#FFFFFF");
        editor.Foreground = ThemeBrush(dark ? "#ABB2BF" : "#202020");
        editor.TextArea.SelectionBrush = ThemeBrush(dark ? "#3E4451" : "#D6E8FF");
        editor.TextArea.SelectionForeground = ThemeBrush(dark ? "#ABB2BF" : "#202020");
        if (dark)
        {
            editor.SyntaxHighlighting = OneMonokaiHighlighting.Value ?? editor.SyntaxHighlighting;
        }
        else if (_baseHighlightings.TryGetValue(editor, out var holder))
        {
            editor.SyntaxHighlighting = holder.Definition;
        }
    }

    /// <summary>
    /// Creates a new brush from the colour string on every call.
    /// </summary>
    private static System.Windows.Media.SolidColorBrush ThemeBrush(string color) =>
        new((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color));

    private bool IsDarkTheme => ThemeMode.IsDark(_settings.Theme);

    private void ApplyTheme()
    {
        TaskBox.FontSize = _settings.AiPromptFontSize;
        // Limits the task box to about six text lines plus 8 units of padding, but never below its
        // minimum. With font size 14 that is 14 × 6 + 8 = 92.
        TaskBox.MaxHeight = Math.Max(TaskBox.MinHeight, TaskBox.FontSize * 6 + 8);
        bool dark = IsDarkTheme;
        var resources = Application.Current.Resources;
        // В светлой теме удерживаем нейтральные Windows-цвета.
        var window = ThemeBrush(dark ? "#282C34" : "#F5F5F5");
        var text = ThemeBrush(dark ? "#ABB2BF" : "#202020");
        var muted = ThemeBrush(dark ? "#6B717D" : "#666666");
        var control = ThemeBrush(dark ? "#282C34" : "#FFFFFF");
        var input = ThemeBrush(dark ? "#1D1F23" : "#FFFFFF");
        var panel = ThemeBrush(dark ? "#21252B" : "#EEEEEE");
        var header = ThemeBrush(dark ? "#2F333D" : "#E4E4E4");
        var border = ThemeBrush(dark ? "#181A1F" : "#D0D0D0");
        var menuSeparator = ThemeBrush(dark ? "#3E4451" : "#D0D0D0");
        var selection = ThemeBrush(dark ? "#3E4451" : "#D6E8FF");
        var hover = ThemeBrush(dark ? "#292D35" : "#E8E8E8");
        var accent = ThemeBrush(dark ? "#528BFF" : "#4778B8");

        // Setting the keys replaces the application-wide values, so everything that refers to them
        // through DynamicResource updates immediately.
        resources["AppBackgroundBrush"] = window;
        resources["AppThemeIsDark"] = dark;
        resources["AppForegroundBrush"] = text;
        resources["AppMutedForegroundBrush"] = muted;
        resources["AppControlBrush"] = control;
        resources["AppInputBrush"] = input;
        resources["AppPanelBrush"] = panel;
        resources["AppHeaderBrush"] = header;
        resources["AppBorderBrush"] = border;
        resources["AppMenuSeparatorBrush"] = menuSeparator;
        resources["AppSelectionBrush"] = selection;
        resources["AppHoverBrush"] = hover;
        resources["AppAccentBrush"] = accent;

        // Системные кисти WPF тоже переводятся на цвета активной темы.
        resources[SystemColors.WindowBrushKey] = control;
        resources[SystemColors.WindowTextBrushKey] = text;
        resources[SystemColors.ControlBrushKey] = panel;
        resources[SystemColors.ControlTextBrushKey] = text;
        resources[SystemColors.ControlDarkBrushKey] = border;
        resources[SystemColors.ControlDarkDarkBrushKey] = window;
        resources[SystemColors.ControlLightBrushKey] = panel;
        resources[SystemColors.ControlLightLightBrushKey] = header;
        resources[SystemColors.ScrollBarBrushKey] = panel;
        resources[SystemColors.MenuBrushKey] = window;
        resources[SystemColors.MenuTextBrushKey] = text;
        resources[SystemColors.InfoBrushKey] = panel;
        resources[SystemColors.InfoTextBrushKey] = text;
        resources[SystemColors.HighlightBrushKey] = selection;
        resources[SystemColors.HighlightTextBrushKey] = text;
        resources[SystemColors.InactiveSelectionHighlightBrushKey] = selection;
        resources[SystemColors.InactiveSelectionHighlightTextBrushKey] = text;
        resources[SystemColors.GrayTextBrushKey] = muted;
        resources[SystemColors.ActiveBorderBrushKey] = border;
        resources[SystemColors.ActiveCaptionBrushKey] = window;
        resources[SystemColors.ActiveCaptionTextBrushKey] = text;
        resources[SystemColors.AppWorkspaceBrushKey] = window;
        resources[SystemColors.DesktopBrushKey] = window;
        resources[SystemColors.HotTrackBrushKey] = accent;
        resources[SystemColors.InactiveBorderBrushKey] = border;
        resources[SystemColors.InactiveCaptionBrushKey] = panel;
        resources[SystemColors.InactiveCaptionTextBrushKey] = muted;
        resources[SystemColors.WindowFrameBrushKey] = border;

        Tabs.Style = resources[typeof(TabControl)] as Style;
        Tabs.SetResourceReference(BackgroundProperty, "AppBackgroundBrush");
        Tabs.SetResourceReference(ForegroundProperty, "AppForegroundBrush");

        // Open tabs get their style, editor colours and highlighting again, because they were
        // created under the previous theme.
        foreach (var tab in Tabs.Items.OfType<TabItem>())
        {
            tab.Style = resources[typeof(TabItem)] as Style;
            if (tab.Content is HostedEditorView hosted)
            {
                AttachEditorFeatures(hosted);
                ApplyHostedEditorTheme(hosted);
            }
        }

        NativeWindowTheme.Apply(this, dark);
    }

    /// <summary>Темизирует дочерние элементы плагина без трогания их логики и цветов состояния.</summary>
    private static void ApplyHostedEditorTheme(HostedEditorView hosted)
    {
        hosted.SetResourceReference(Control.BackgroundProperty, "AppBackgroundBrush");
        hosted.SetResourceReference(Control.ForegroundProperty, "AppForegroundBrush");
        // Without an error list field of the expected kind, only the view's own background and
        // foreground are themed.
        if (typeof(HostedEditorView).GetField("_errorListView", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(hosted) is not FrameworkElement errorsView) return;

        // Список ошибок и его родительские панели получают фон активной темы через DynamicResource.
        if (errorsView is Control errorsControl)
        {
            errorsControl.SetResourceReference(Control.BackgroundProperty, "AppBackgroundBrush");
            errorsControl.SetResourceReference(Control.ForegroundProperty, "AppForegroundBrush");
        }
        // Every Panel and Border between the error list and the hosted view gets the window
        // background, so no old background shows around the list.
        for (DependencyObject? current = errorsView; current != null && !ReferenceEquals(current, hosted); current = VisualTreeHelper.GetParent(current))
        {
            if (current is Panel panel) panel.SetResourceReference(Panel.BackgroundProperty, "AppBackgroundBrush");
            else if (current is Border border) border.SetResourceReference(Border.BackgroundProperty, "AppBackgroundBrush");
        }
        ApplyControlTheme(errorsView);
    }

    /// <summary>Рекурсивно применяет стили темы к ComboBox и DataGrid в дереве элементов.</summary>
    private static void ApplyControlTheme(DependencyObject root)
    {
        // Recurses through the whole subtree and themes every ComboBox and DataGrid it finds;
        // other controls are only walked through.
        if (root is ComboBox combo)
        {
            combo.Style = Application.Current.TryFindResource(typeof(ComboBox)) as Style;
            combo.ItemContainerStyle = Application.Current.TryFindResource(typeof(ComboBoxItem)) as Style;
            combo.SetResourceReference(Control.BackgroundProperty, "AppInputBrush");
            combo.SetResourceReference(Control.ForegroundProperty, "AppForegroundBrush");
            combo.SetResourceReference(Control.BorderBrushProperty, "AppBorderBrush");
        }
        else if (root is DataGrid grid)
        {
            grid.Style = Application.Current.TryFindResource(typeof(DataGrid)) as Style;
            grid.RowStyle = Application.Current.TryFindResource(typeof(DataGridRow)) as Style;
            grid.CellStyle = Application.Current.TryFindResource(typeof(DataGridCell)) as Style;
            grid.ColumnHeaderStyle = Application.Current.TryFindResource(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader)) as Style;
            grid.SetResourceReference(Control.BackgroundProperty, "AppControlBrush");
            grid.SetResourceReference(Control.ForegroundProperty, "AppForegroundBrush");
            grid.SetResourceReference(Control.BorderBrushProperty, "AppBorderBrush");
            grid.SetResourceReference(DataGrid.RowBackgroundProperty, "AppControlBrush");
            grid.SetResourceReference(DataGrid.AlternatingRowBackgroundProperty, "AppPanelBrush");
            grid.SetResourceReference(DataGrid.HorizontalGridLinesBrushProperty, "AppBorderBrush");
            grid.SetResourceReference(DataGrid.VerticalGridLinesBrushProperty, "AppBorderBrush");
        }
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++) ApplyControlTheme(VisualTreeHelper.GetChild(root, i));
    }

    // Перекрашивает совпадения в активном редакторе.
    internal void RefreshHighlight() => ApplyHighlight();

    /// <summary>Красит совпадения поискового запроса, пока открыт диалог поиска, иначе — выделенное слово.</summary>
    private void ApplyHighlight(TextEditor? editor = null)
    {
        editor ??= ActiveEditor();
        if (editor?.Tag is not MatchHighlightRenderer renderer) return;
        // While the find dialog is open with a non-empty term, matches of that term are
        // highlighted using the dialog's case setting.
        if (_findDialog != null && !string.IsNullOrEmpty(_findTerm))
        {
            renderer.SetTerm(_findTerm, _findCase);
            return;
        }
        var selected = editor.SelectedText;
        // Otherwise the selection is used, without case, if it is at least two characters on a
        // single line. For example, selecting "x" or two lines clears highlighting, while
        // selecting "Motor" highlights every occurrence.
        if (string.IsNullOrEmpty(selected) || selected.Length < 2 || selected.IndexOfAny(new[] { '\r', '\n' }) >= 0)
            renderer.SetTerm(null, false);
        else
            renderer.SetTerm(selected, false);
    }

    /// <summary>Задаёт строку поиска для подсветки совпадений; null и "" — убрать подсветку.</summary>
    internal void SetFindTerm(string? term, bool caseSensitive)
    {
        // Replaces the term and case flag and repaints the active editor at once.
        _findTerm = term;
        _findCase = caseSensitive;
        RefreshHighlight();
    }

    /// <summary>Убирает подсветку совпадений поиска (диалог поиска закрыт).</summary>
    internal void ClearFindTerm()
    {
        _findTerm = null;
        RefreshHighlight();
    }

    private void OnLlmSettingsClick(object sender, RoutedEventArgs e)
    {
        ShowSettings(SettingsPage.Llm);
    }

    private void OnGeneralSettingsClick(object sender, RoutedEventArgs e)
    {
        ShowSettings(SettingsPage.General);
    }

    /// <summary>
    /// Тихо проверяет наличие обновлений при запуске окна. Если обновлений нет или проверка
    /// не удалась, работе с нейросетью и редактированию это не мешает.
    /// </summary>
    private async void StartAirUpdateCheck()
    {
        // Returns without checking unless the edition supports it, updates are configured and the
        // license is activated.
        if (!AppEdition.HasAirUpdates || !UpdateConfig.Configured || !LicenseGateway.Activated) return;
        try
        {
            var update = await UpdateChecker.CheckAsync();
            if (update == null) return;
            var message = $"Доступно обновление {update.Version} (установлена {UpdateChecker.CurrentVersion}).\n\n" +
                (string.IsNullOrWhiteSpace(update.Notes) ? "" : update.Notes + "\n\n") +
                "Обновления предоставляются при технической возможности.\nОткрыть страницу загрузки?";
            // A browser opens only after the user answers Yes and the URL is an absolute http or
            // https address.
            if (MessageBox.Show(this, message, "Обновления", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes
                && !string.IsNullOrWhiteSpace(update.Url)
                && Uri.TryCreate(update.Url, UriKind.Absolute, out var updateUri)
                && (updateUri.Scheme == Uri.UriSchemeHttps || updateUri.Scheme == Uri.UriSchemeHttp))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(updateUri.AbsoluteUri) { UseShellExecute = true });
            }
        }
        catch (Exception) { }
    }

    private void ShowSettings(SettingsPage page)
    {
        if (page == SettingsPage.Llm && !AppEdition.HasModelSettings)
        {
            MessageBox.Show(this,
                "В этой сборке используются предустановленная модель и параметры по умолчанию — настройки нейросети недоступны.",
                "Настройки", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Параметры правятся на копии: «Отмена» и закрытие окна их не трогают.
        var settings = _settings.Clone();
        var dialog = new SettingsDialog(settings, page) { Owner = this };
        if (dialog.ShowDialog() == true)
        {
            // Whether session saving was just switched off is worked out before the copy
            // overwrites the current settings.
            bool sessionSaveDisabled = _settings.SessionSaveEnabled && !settings.SessionSaveEnabled;
            _settings.CopyFrom(settings);

            if (page == SettingsPage.Llm) _availableModels.Clear();
            if (sessionSaveDisabled)
            {
                // Switching session saving off deletes the stored session and clears the dirty
                // flag, so nothing is written again.
                SessionStore.Clear();
                _sessionDirty = false;
            }
            else if (_settings.SessionSaveEnabled) MarkSessionDirty();
            // After settings are applied, autosave, theme, error-panel visibility and the log
            // panel are updated to match them.
            _host.ConfigureAutosave(_settings.AutosaveEnabled, _settings.AutosaveIntervalMs);

            ApplyTheme();
            RefreshErrorPanelVisibility();
            RefreshVisibleLog();
            StatusText.Text = page == SettingsPage.General
                ? (_settings.Theme == "system"
                    ? "Тема: Windows (" + (IsDarkTheme ? "One Monokai" : "светлая") + ")"
                    : (IsDarkTheme ? "Тема: One Monokai" : "Тема: светлая"))
                : "Модель: " + _settings.ActiveEntry.Name;
        }
    }

    private void OnTaskBoxTextChanged(object sender, TextChangedEventArgs e) => MarkSessionDirty();

    private void MarkSessionDirty() => _sessionDirty = true;

    private void OnTaskBoxKeyDown(object sender, KeyEventArgs e)
    {
        // Отправка запроса по Ctrl+Enter, как и обещает подсказка поля «Задание».
        if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Control)
        {
            e.Handled = true;
            OnAiClick(sender, e);
        }
    }

    private async void OnAiClick(object sender, RoutedEventArgs e)
    {
        if (_aiRequestCancellation is { } activeRequest)
        {
            // A click while a request is running only cancels it; a new request is not started.
            if (!activeRequest.IsCancellationRequested) activeRequest.Cancel();
            return;
        }

        if (Tabs.SelectedItem is not TabItem { Tag: UnitInfo info })
        {
            MessageBox.Show(this, "Сначала откройте файл.", "Нейросеть", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        EditorPresenter presenter;
        try
        {
            presenter = _host.GetPresenter(info.Id);
        }
        catch (Exception ex)
        {
            AddLog(ErrorReport.Brief(ex));
            ErrorReport.Show(this, "Нейросеть", "Не удалось выполнить запрос к модели.", ex);
            return;
        }

        var errors = presenter.EditorViewModel.Errors;
        string requestTitle = BuildRequestTitle(TaskBox.Text, info.Name, errors.Count);
        // Each error is listed with its line, column, runtime type name and message; an empty list
        // becomes a single "no errors" status line.
        string errorList = errors.Count == 0
            ? "Статус проверки: ошибок нет."
            : string.Join("\n", errors.Select(err => $"строка {err.Line}, колонка {err.Column}, тип: {err.GetType().Name}: {err.Message}"));
        string code = presenter.EditorText.Text;
        // Placeholders are replaced in order and {code} is replaced last, so text inside the code
        // that looks like a placeholder is left unchanged.
        string userPrompt = _settings.UserPromptTemplate
            .Replace("{task}", TaskBox.Text)
            .Replace("{file}", info.Name)
            .Replace("{errors}", errorList)
            .Replace("{code}", code);
        // The fixed format instruction requires a summary line and a single st code block, which
        // is the layout ExtractRequestSummary and ExtractCode read.
        string systemPrompt = _settings.SystemPrompt + Environment.NewLine + Environment.NewLine +
            "ОБЯЗАТЕЛЬНЫЙ ФОРМАТ ЭТОГО ОТВЕТА: первой строкой верни «Суть запроса: <краткое описание до 80 символов>». " +
            "Далее верни полный код в одном блоке ```st ... ```. Не добавляй другой текст вне первой строки и блока кода.";
        var model = _settings.ActiveEntry;
        string availabilityKey = GetModelAvailabilityKey(model);
        bool needsAvailabilityCheck = !_availableModels.Contains(availabilityKey);

        // Assumes about four characters per token. For example, 4096 tokens give 16384 characters,
        // and a longer prompt is refused before any demo call is spent.
        long maxChars = (long)_settings.MaxTokens * 4;
        if (systemPrompt.Length + (long)userPrompt.Length > maxChars)
        {
            AddVisibleLogEntry($"Запрос «{requestTitle}» — не отправлен: текст запроса превышает лимит контекста ({_settings.MaxTokens} токенов)");
            StatusText.Text = "Запрос превышает лимит контекста модели";
            return;
        }

        // Демо-версия: каждый вызов расходует одну попытку, в том числе неудачный;
        // после исчерпания лимита вызовы заблокированы до ввода ключа лицензии.
        if (!LicenseGateway.Activated)
        {
            // Each demo request uses one call, including requests that fail. When calls run out
            // the license window opens, and the request continues only if activation succeeded.
            if (!DemoUsage.TryConsume())
            {
                StatusText.Text = "Демо-версия: лимит вызовов ИИ исчерпан";
                AddVisibleLogEntry($"Демо-версия: использованы все {DemoUsage.Limit} вызовов ИИ — требуется лицензия");
                var licenseWindow = new LicenseWindow { Owner = this };
                licenseWindow.ShowDialog();
                if (!LicenseGateway.Activated) return;
            }
            else
            {
                int left = DemoUsage.Remaining;
                // Warns once two or fewer demo calls remain.
                if (left <= 2)
                    AddVisibleLogEntry($"Демо-версия: осталось вызовов ИИ — {left} из {DemoUsage.Limit}");
            }
        }

        DumpPrompt(userPrompt);
        // Building the history can shorten the stored chat and save the session straight away.
        var history = BuildChatHistory(systemPrompt, userPrompt);

        var editor = FindEditorOf(info);
        // The editor is made read-only during the request, so the reply does not overwrite edits
        // typed meanwhile. Its earlier state is restored in finally.
        bool editorWasReadOnly = editor?.IsReadOnly ?? false;
        object? oldButtonContent = AiButton.Content;
        object? oldButtonToolTip = AiButton.ToolTip;
        var availabilityLogEntry = needsAvailabilityCheck ? AddVisibleLogEntry("Проверка доступности модели — подготовка") : null;
        var requestLogEntry = needsAvailabilityCheck ? null : AddVisibleLogEntry($"Запрос «{requestTitle}» — подготовка");
        // The entry the timer updates every second. It starts as the availability-check entry when
        // a check is needed, otherwise as the request entry.
        var activeLogEntry = availabilityLogEntry ?? requestLogEntry;
        string phaseText = needsAvailabilityCheck ? "Проверка доступности модели" : $"Запрос «{requestTitle}»";
        var elapsed = new System.Diagnostics.Stopwatch();
        var requestTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        void UpdateElapsedProgress()
        {
            long seconds = (long)elapsed.Elapsed.TotalSeconds;
            StatusText.Text = $"Вызов ИИ выполняется… {seconds} с";
            UpdateVisibleLogEntry(activeLogEntry!, $"{phaseText} — выполняется, {seconds} с");
        }
        var requestCancellation = new CancellationTokenSource();
        _aiRequestCancellation = requestCancellation;

        AiButton.Content = "Отменить";
        AiButton.ToolTip = "Отменить";
        AiProgress.Visibility = Visibility.Visible;
        requestTimer.Tick += (_, _) => UpdateElapsedProgress();
        try
        {
            if (editor != null) editor.IsReadOnly = true;
            StatusText.Text = "Вызов ИИ выполняется";
            elapsed.Start();
            requestTimer.Start();
            UpdateElapsedProgress();
            if (needsAvailabilityCheck)
            {
                await LlmApi.MicroTestAsync(model, requestCancellation.Token, _settings.TimeoutSec);
                long availabilitySeconds = (long)elapsed.Elapsed.TotalSeconds;
                // The stopwatch is reset after a successful check, so the request time shown next
                // covers only the chat call.
                elapsed.Reset();
                UpdateVisibleLogEntry(availabilityLogEntry!, $"Проверка доступности модели — успешно, {availabilitySeconds} с", completed: true);
                // The model's key is recorded only after the test call succeeds, so a failed check
                // is run again on the next request.
                _availableModels.Add(availabilityKey);
                requestLogEntry = AddVisibleLogEntry($"Запрос «{requestTitle}» — подготовка");
                activeLogEntry = requestLogEntry;
                phaseText = $"Запрос «{requestTitle}»";
                elapsed.Start();
                UpdateElapsedProgress();
            }
            string response = await LlmApi.ChatAsync(model, systemPrompt, userPrompt, _settings.TimeoutSec, _settings.MaxTokens, history, requestCancellation.Token);
            string summary = ExtractRequestSummary(response, requestTitle);
            long requestSeconds = (long)elapsed.Elapsed.TotalSeconds;
            UpdateVisibleLogEntry(requestLogEntry!, $"Суть запроса: {summary} — ответ за {requestSeconds} с", completed: true);
            string newCode = ExtractCode(response);
            // A reply with no usable code leaves the editor, chat history and task text unchanged.
            if (string.IsNullOrWhiteSpace(newCode))
            {
                StatusText.Text = "Вызов ИИ завершён";
                AddLog("Пустой ответ модели");
                return;
            }
            // The new code replaces the whole editor text, and only then is the exchange added to
            // the chat and the task box cleared.
            presenter.EditorText.Text = newCode;
            AppendChat(userPrompt, response);
            TaskBox.Clear();
            StatusText.Text = "Вызов ИИ завершён";
        }
        catch (OperationCanceledException) when (requestCancellation.IsCancellationRequested)
        {
            long cancelledSeconds = (long)elapsed.Elapsed.TotalSeconds;
            // If the key is still missing from the available set, the failure happened during the
            // availability check rather than the chat call.
            bool cancelledAvailability = needsAvailabilityCheck && !_availableModels.Contains(availabilityKey);
            UpdateVisibleLogEntry(activeLogEntry!, cancelledAvailability
                ? $"Проверка доступности модели — отменена пользователем, {cancelledSeconds} с"
                : $"Запрос «{requestTitle}» — отменён пользователем, {cancelledSeconds} с", completed: true);
            StatusText.Text = "Запрос к ИИ отменён";
        }
        catch (Exception ex)
        {
            long failedSeconds = (long)elapsed.Elapsed.TotalSeconds;
            string errorCode = ErrorReport.Code(ex);
            bool failedAvailability = needsAvailabilityCheck && !_availableModels.Contains(availabilityKey);
            UpdateVisibleLogEntry(activeLogEntry!, failedAvailability
                ? $"Проверка доступности модели — неудачно (модель недоступна, код {errorCode}): {ErrorReport.Brief(ex)}, {failedSeconds} с"
                : $"Запрос «{requestTitle}» — неудачно (код {errorCode}): {ErrorReport.Brief(ex)}, {failedSeconds} с", completed: true);
            StatusText.Text = "Вызов ИИ завершился с ошибкой";
            ErrorReport.Show(this, "Нейросеть — ошибка", ex);
        }
        finally
        {
            requestTimer.Stop();
            elapsed.Stop();
            AiProgress.Visibility = Visibility.Collapsed;
            AiButton.Content = oldButtonContent;
            AiButton.ToolTip = oldButtonToolTip;
            if (editor != null) editor.IsReadOnly = editorWasReadOnly;
            // The field is cleared only if it still holds this request's source. Settings are
            // saved at the end, and any error while saving is ignored.
            if (ReferenceEquals(_aiRequestCancellation, requestCancellation)) _aiRequestCancellation = null;
            requestCancellation.Dispose();
            try { _settings.Save(); } catch (Exception) { }
        }
    }

    private static string BuildRequestTitle(string task, string fileName, int errorCount)
    {
        // Collapses whitespace runs to single spaces and removes an optional task prefix. An empty
        // result falls back to a title built from the file name and error count.
        string title = string.Join(' ', (task ?? "").Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));
        const string prefix = "Техническое задание:";
        if (title.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) title = title[prefix.Length..].Trim();
        if (string.IsNullOrWhiteSpace(title))
            title = errorCount > 0 ? "Исправить ошибки: " + fileName : "Задание: " + fileName;
        int sentenceEnd = title.IndexOfAny(new[] { '.', '!', '?' });
        // Cuts at the first '.', '!' or '?', but only when it is at index 12 or later, so short
        // leading fragments are not cut off.
        if (sentenceEnd >= 12) title = title[..sentenceEnd];
        if (title.Length <= 56) return title.TrimEnd('.', ';', ':');
        // Longer titles are cut at the last space at or before index 56 if that is at index 28 or
        // later, otherwise at exactly 56, and "…" is added. For example, 70 characters with a
        // space at 50 give the first 50 characters plus "…".
        int cut = title.LastIndexOf(' ', 56);
        if (cut < 28) cut = 56;
        return title[..cut].TrimEnd('.', ',', ';', ':', ' ') + "…";
    }

    private static string GetModelAvailabilityKey(LlmModelEntry model) =>
        string.Join("\n", model.Name ?? "", (model.BaseUrl ?? "").Trim().TrimEnd('/'), model.Model ?? "",
            model.ProtectedResource ?? "", model.KeyEnc ?? "");

    /// <summary>
    /// Подбирает переписку для модели: последние обмены, которые целиком (вызов+ответ)
    /// умещаются в окно контекста вместе с текущим запросом; запас под ответ = maxTokens.
    /// </summary>
    private List<ChatMessage>? BuildChatHistory(string systemPrompt, string currentPrompt)
    {
        TrimChatHistory();
        if (_chat.Count == 0) return null;

        long maxChars = (long)_settings.MaxTokens * 4;
        // Starts with the length of both prompts. If they already reach the limit, no history is
        // sent and the stored chat is emptied.
        long budget = (systemPrompt?.Length ?? 0) + (currentPrompt?.Length ?? 0);
        var picked = new List<ChatMessage>();
        if (budget < maxChars)
        {
            // Идём с конца: пары user/assistant — последовательные элементы.
            for (int i = _chat.Count - 2; i >= 0; i -= 2)
            {
                if (_chat[i].Role != "user" || _chat[i + 1].Role != "assistant") continue;
                int pairLen = (_chat[i].Text?.Length ?? 0) + (_chat[i + 1].Text?.Length ?? 0);
                // Stops at the first pair that does not fit, so only an unbroken run of the newest
                // pairs is kept. For example, with a limit of 16000, prompts of 10000, a newest
                // pair of 4000 and an older one of 3000, only the newest is kept.
                if (budget + pairLen > maxChars) break;
                budget += pairLen;
                picked.Insert(0, _chat[i + 1]);
                picked.Insert(0, _chat[i]);
            }
        }

        // Pairs that did not fit are removed from the stored chat for good, and the shorter
        // history is saved at once.
        bool changed = picked.Count != _chat.Count;
        _chat.Clear();
        _chat.AddRange(picked);
        if (changed) { MarkSessionDirty(); SaveSession(); }
        return picked.Count == 0 ? null : picked;
    }

    private void AppendChat(string prompt, string reply)
    {
        // The exchange is added as a user/assistant pair, the order TrimChatHistory and
        // BuildChatHistory rely on.
        _chat.Add(new ChatMessage { Role = "user", Text = prompt });
        _chat.Add(new ChatMessage { Role = "assistant", Text = reply });
        TrimChatHistory();
        MarkSessionDirty();
    }

    /// <summary>
    /// Bounds the live conversation and session history: keeps at most five previous
    /// exchanges, and only as many as fit the model context.
    /// </summary>
    private void TrimChatHistory()
    {
        var retained = new List<ChatMessage>();
        // Keeps only a user message that is directly followed by an assistant message; single
        // messages and other orderings are dropped.
        for (int index = 0; index + 1 < _chat.Count; index++)
        {
            if (_chat[index].Role == "user" && _chat[index + 1].Role == "assistant")
            {
                retained.Add(_chat[index]);
                retained.Add(_chat[index + 1]);
                index++;
            }
        }

        const int maxMessages = MaxChatHistoryTurns * 2;
        if (retained.Count > maxMessages)
            retained.RemoveRange(0, retained.Count - maxMessages);

        // The character limit is the token limit times four minus the system prompt length, but
        // not below zero. For example, 1000 tokens and a 1000-character system prompt leave 3000.
        long maxChars = Math.Max(0, (long)_settings.MaxTokens * 4 - (_settings.SystemPrompt?.Length ?? 0));
        long total = retained.Sum(message => (long)(message.Text?.Length ?? 0));
        // The oldest pairs are dropped until the total fits. The loop stops when fewer than two
        // messages remain.
        while (retained.Count >= 2 && total > maxChars)
        {
            total -= (retained[0].Text?.Length ?? 0) + (retained[1].Text?.Length ?? 0);
            retained.RemoveRange(0, 2);
        }

        _chat.Clear();
        _chat.AddRange(retained);
    }

    /// <summary>Возвращает код из блока ```st ... ```; без блока — ответ целиком.</summary>
    private static string ExtractCode(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        int start = text.IndexOf("```", StringComparison.Ordinal);
        // Without a fence, the whole trimmed reply is used, minus a leading summary line if there
        // is one.
        if (start < 0)
        {
            var unfenced = text.Trim().Split('\n');
            return unfenced.Length > 0 && IsRequestSummaryLine(unfenced[0])
                ? string.Join('\n', unfenced.Skip(1)).Trim()
                : text.Trim();
        }
        // The text after the opening fence up to its line end, such as a language tag, is skipped.
        // A fence with no line break after it returns the whole trimmed reply.
        int headerEnd = text.IndexOf('\n', start);
        if (headerEnd < 0) return text.Trim();
        int end = text.IndexOf("```", headerEnd + 1, StringComparison.Ordinal);
        // The body runs to the next fence, or to the end if none follows. Only trailing line
        // breaks are trimmed, so leading indentation stays.
        var body = end < 0 ? text[(headerEnd + 1)..] : text[(headerEnd + 1)..end];
        return body.TrimEnd('\r', '\n');
    }

    /// <summary>Берёт строку «Суть запроса:» из текста до блока кода либо использует краткое задание.</summary>
    private static string ExtractRequestSummary(string response, string fallback)
    {
        if (!string.IsNullOrWhiteSpace(response))
        {
            int before = response.IndexOf("```", StringComparison.Ordinal);
            // Only the text before the first fence is searched, so a matching line inside the code
            // is never taken as the summary.
            var head = before >= 0 ? response[..before] : response;
            foreach (var raw in head.Split('\n'))
            {
                // Markdown marks are stripped from both ends. For example, "**Суть запроса:** Fix
                // timer" becomes "Суть запроса:** Fix timer", and the text after its first colon,
                // trimmed, is "Fix timer".
                var line = raw.Trim().Trim('*', '`', '#', ' ', '\r');
                if (!IsRequestSummaryLine(line)) continue;
                int colon = line.IndexOf(':');
                if (colon < 0) continue;
                var text = string.Join(' ', line[(colon + 1)..].Trim('*', '`', ' ', '\r')
                    .Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));
                if (!string.IsNullOrWhiteSpace(text)) return LimitRequestSummary(text);
            }
        }
        return LimitRequestSummary(fallback);
    }

    private static bool IsRequestSummaryLine(string line) =>
        line.StartsWith("Суть запроса:", StringComparison.OrdinalIgnoreCase)
        || line.StartsWith("Суть:", StringComparison.OrdinalIgnoreCase);

    private static string LimitRequestSummary(string text)
    {
        var value = string.Join(' ', (text ?? "").Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));
        // Summaries up to 80 characters are kept. Longer ones are cut at the last space at or
        // before index 80 if it is at index 40 or later, otherwise at 80, and "…" is added.
        if (value.Length <= 80) return value;
        int cut = value.LastIndexOf(' ', 80);
        if (cut < 40) cut = 80;
        return value[..cut].TrimEnd() + "…";
    }

    /// <summary>Дописывает полный текст запроса в файл, заданный переменной SYLARIA_DUMP_PROMPT.</summary>
    private static void DumpPrompt(string userPrompt)
    {
        // Dumping happens only when the environment variable read here names a file. Every failure
        // while writing is ignored.
        string? path = Environment.GetEnvironmentVariable("SYLARIA_DUMP_PROMPT");
        if (string.IsNullOrEmpty(path)) return;
        try
        {
            // Each record is a header line with a round-trip timestamp, then the full user prompt.
            byte[] newRecord = System.Text.Encoding.UTF8.GetBytes("===== " + DateTime.Now.ToString("O") + "\r\n" +
                userPrompt + "\r\n");
            if (newRecord.Length > MaxPromptDumpBytes)
                newRecord = DropLeadingUtf8ContinuationBytes(newRecord, newRecord.Length - MaxPromptDumpBytes);
            using (var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read))
                stream.Write(newRecord);

            var info = new FileInfo(path);
            // Once the file exceeds the cap, its last half is written to a temporary file, which
            // then replaces the original.
            if (info.Length > MaxPromptDumpBytes)
            {
                byte[] retainedTail = ReadLastBytes(path, MaxPromptDumpBytes / 2);
                string temporary = path + ".tmp";
                File.WriteAllBytes(temporary, retainedTail);
                File.Move(temporary, path, overwrite: true);
            }
        }
        catch { }
    }

    private static byte[] ReadLastBytes(string path, int maximumBytes)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // Reads at most the requested number of bytes from the end; a shorter file is read in
        // full.
        int count = (int)Math.Min(maximumBytes, stream.Length);
        stream.Position = stream.Length - count;
        var retained = new byte[count];
        stream.ReadExactly(retained);
        return DropLeadingUtf8ContinuationBytes(retained, 0);
    }

    private static byte[] DropLeadingUtf8ContinuationBytes(byte[] bytes, int offset)
    {
        while (offset < bytes.Length && (bytes[offset] & 0xC0) == 0x80) offset++;
        return offset == 0 ? bytes : bytes[offset..];
    }

    private void AddLog(string message)
    {
        // Collapses the message to one line and posts it to the dispatcher, so it can be called
        // from any thread.
        var oneLine = string.Join(' ', (message ?? "").Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));
        Dispatcher.BeginInvoke(() => AddVisibleLogEntry(oneLine));
    }

    private VisibleLogEntry AddVisibleLogEntry(string message)
    {
        // Returns the entry so the caller can update its text in place later.
        var entry = new VisibleLogEntry(DateTime.Now, message);
        _visibleLogEntries.Add(entry);
        TrimVisibleLogEntries();
        RefreshVisibleLog();
        return entry;
    }

    private void UpdateVisibleLogEntry(VisibleLogEntry entry, string message, bool completed = false)
    {
        // The timestamp changes only when a step finishes, so a running entry keeps its start
        // time. An entry trimmed out of the list is added again.
        if (completed) entry.Timestamp = DateTime.Now;
        entry.Message = string.Join(' ', (message ?? "").Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));
        if (!_visibleLogEntries.Contains(entry)) _visibleLogEntries.Add(entry);
        TrimVisibleLogEntries();
        RefreshVisibleLog();
    }

    private void TrimVisibleLogEntries()
    {
        while (_visibleLogEntries.Count > MaxVisibleLogEntries)
            _visibleLogEntries.RemoveAt(0);
    }

    private void RefreshVisibleLog()
    {
        // Rebuilds the whole panel text. The panel is shown only when the setting allows it and
        // there is at least one entry, and it then scrolls to the newest line.
        LogBox.Text = string.Join(Environment.NewLine,
            _visibleLogEntries.Select(entry => $"[{entry.Timestamp:yyyy-MM-dd HH:mm:ss}] {entry.Message}"));
        LogBox.Visibility = _settings.ShowLogPanel && _visibleLogEntries.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (LogBox.Visibility == Visibility.Visible) LogBox.ScrollToEnd();
    }

    private void OnExitClick(object sender, RoutedEventArgs e) => Close();

    private void OnAboutClick(object sender, RoutedEventArgs e)
    {
        new AboutWindow { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Mutable so that progress entries can be updated in place while a request runs.
    /// </summary>
    private sealed class VisibleLogEntry
    {
        public VisibleLogEntry(DateTime timestamp, string message)
        {
            Timestamp = timestamp;
            Message = message;
        }

        public DateTime Timestamp { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Grid, row and height saved before a row is collapsed, used to restore it.
    /// </summary>
    private sealed record ErrorPanelRowState(Grid Grid, RowDefinition Row, GridLength OriginalHeight);

    /// <summary>
    /// The delegates attached to an editor's document and caret, kept so they can be removed.
    /// </summary>
    private sealed record EditorSessionHandlers(EventHandler TextChanged, EventHandler CaretChanged);

    private sealed record HostedViewHandlers(DependencyPropertyChangedEventHandler DataContextChanged, RoutedEventHandler Loaded);

    private sealed record HighlightingHolder(ICSharpCode.AvalonEdit.Highlighting.IHighlightingDefinition Definition);
}
