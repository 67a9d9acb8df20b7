using System.Text;
using System.Windows.Threading;
using Jalmenex.STEditor.Infrastructure.Adapters;

namespace StEditor.Host;

/// <summary>Открытый файл: номер, имя без расширения, путь и кодировка, в которой он записывается.</summary>
public sealed class UnitInfo
{
    public UnitInfo(int id, string path, Encoding encoding)
    {
        Id = id;
        Path = path;
        Name = System.IO.Path.GetFileNameWithoutExtension(path);
        Encoding = encoding;
    }

    public int Id { get; }

    public string Name { get; set; }

    public string Path { get; set; }

    public Encoding Encoding { get; set; }
}

/// <summary>
/// Хозяин открытых файлов: читает их в исходной кодировке (<see cref="TextFileCodec"/>), создаёт
/// для каждого ведущего и вид, сообщает об открытии и сохранении и ведёт автосохранение.
/// </summary>
public sealed class EditorHost : IDisposable
{
    private readonly Dictionary<int, (UnitInfo Info, EditorPresenter Presenter)> _units = new();
    private readonly HashSet<int> _pending = new();
    private readonly DispatcherTimer _autosaveTimer = new();
    private bool _autosave;
    private int _nextId = 1;

    public EditorHost()
    {
        _autosaveTimer.Tick += (_, _) => FlushPendingSaves();
    }

    public Action<string>? Log { get; set; }

    /// <summary>Файл открыт; второй аргумент — вид вкладки (<see cref="HostedEditorView"/>).</summary>
    public event Action<UnitInfo, object>? UnitOpened;

    public event Action<UnitInfo>? UnitSaved;

    /// <summary>Автосохранение: файл записывается через <paramref name="intervalMs"/> мс после последней правки.</summary>
    public void ConfigureAutosave(bool enabled, int intervalMs)
    {
        _autosave = enabled;
        _autosaveTimer.Interval = TimeSpan.FromMilliseconds(intervalMs);
        if (!enabled)
        {
            _autosaveTimer.Stop();
            _pending.Clear();
        }
    }

    /// <summary>Открывает файлы; файл, который не удалось прочитать, пропускается с записью в журнал.</summary>
    public void OpenProject(IEnumerable<string> paths)
    {
        foreach (var path in paths)
        {
            DecodedText decoded;
            try
            {
                decoded = TextFileCodec.Read(path);
            }
            catch (Exception ex)
            {
                Log?.Invoke($"Не удалось открыть {path}: {ex.Message}");
                continue;
            }

            var info = new UnitInfo(_nextId++, path, decoded.Encoding);
            var presenter = new EditorPresenter(decoded.Text);
            presenter.TextChanged += () => OnUnitEdited(info.Id);
            _units.Add(info.Id, (info, presenter));
            UnitOpened?.Invoke(info, presenter.View);
        }
    }

    public EditorPresenter GetPresenter(int id) => _units[id].Presenter;

    public void CloseUnit(int id)
    {
        if (_units.Remove(id, out var unit)) unit.Presenter.Close();
        _pending.Remove(id);
    }

    /// <summary>Сразу записывает файлы, ждущие автосохранения.</summary>
    public void FlushPendingSaves()
    {
        _autosaveTimer.Stop();
        foreach (var id in _pending.ToList())
        {
            _pending.Remove(id);
            if (!_units.TryGetValue(id, out var unit)) continue;
            try
            {
                unit.Info.Encoding = TextFileCodec.Write(unit.Info.Path, unit.Presenter.EditorText.Text, unit.Info.Encoding);
                UnitSaved?.Invoke(unit.Info);
            }
            catch (Exception ex)
            {
                Log?.Invoke($"Автосохранение {unit.Info.Name} не удалось: {ex.Message}");
            }
        }
    }

    public void Dispose()
    {
        _autosaveTimer.Stop();
        foreach (var unit in _units.Values) unit.Presenter.Close();
        _units.Clear();
    }

    private void OnUnitEdited(int id)
    {
        if (!_autosave) return;
        _pending.Add(id);
        // Каждая правка откладывает запись: сохраняется пауза, а не каждое нажатие клавиши.
        _autosaveTimer.Stop();
        _autosaveTimer.Start();
    }
}
