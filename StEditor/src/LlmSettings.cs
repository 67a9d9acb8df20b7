/*
 * Loads, migrates and saves the editor's settings: the model list, which model is active, request
 * limits, editor options and the fixed prompt texts sent to the language model. Load decrypts a
 * per-user file with Windows DPAPI, or falls back to a plain legacy INI file, and parses an
 * INI-like text with [llm], [editor] and repeated [model] sections. After parsing, Load repairs
 * the model entries, fixes the active model name and saves again only if something changed. Save
 * writes the same text format back, encrypted, so what Save writes Load reads back. Clone and
 * CopyFrom give separate copies of the settings and their model entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace StEditor;

/// <summary>
/// Mutable settings holder, where every option is a public field; the value limits on those fields
/// are enforced only while Load parses, not on assignment.
/// </summary>
public sealed class LlmSettings
{
    /// <summary>
    /// Order matters: the first entry is the fallback whenever ActiveModel matches no entry's Name.
    /// </summary>
    public List<LlmModelEntry> Models = new();
    /// <summary>
    /// Matched against LlmModelEntry.Name ignoring case, not against the Model id.
    /// </summary>
    public string ActiveModel = "";
    /// <summary>
    /// Load accepts only values above zero for this and MaxTokens; other values keep the default.
    /// </summary>
    public int TimeoutSec = DefaultTimeoutSec;
    public int MaxTokens = DefaultMaxTokens;
    public bool AutosaveEnabled = true;
    /// <summary>
    /// Load ignores values below 100 ms and turns a stored 500 into 15000.
    /// </summary>
    public int AutosaveIntervalMs = 15000;
    /// <summary>
    /// Load accepts sizes of 8 to 48 for this and AiPromptFontSize; other values keep the default.
    /// </summary>
    public int EditorFontSize = 12;
    public int AiPromptFontSize = 13;
    public bool SessionSaveEnabled = true;
    public bool ShowLogPanel = true;
    public bool AutoHideErrorsPanel = true;
    public string OwenPath = "";
    /// <summary>
    /// Load turns any stored text into one of these three values, so other values never come from
    /// the file.
    /// </summary>
    public string Theme = "system"; // system / light / one-monokai

    /// <summary>
    /// Save and Load must pass the same entropy to ProtectedData; if it changes, an existing
    /// settings.dat no longer decrypts and Load falls back to the legacy file or to defaults.
    /// </summary>
    private static readonly byte[] SettingsEntropy = Encoding.UTF8.GetBytes("st-editor/settings/v2");

    public const int DefaultTimeoutSec = 300;
    public const int DefaultMaxTokens = 8192;
    /// <summary>
    /// Compared exactly, ignoring case, in EnsureBothub and MigrateBundledResource; unlike
    /// IsHyperqwenModel, no trailing slash is trimmed, so a stored URL ending in '/' does not
    /// match.
    /// </summary>
    public const string BothubBaseUrl = "https://openai.bothub.chat/v1";

    /// <summary>
    /// Russian instruction text for the model: write and fix Structured Text for the target
    /// controllers, use only the listed syntax, types, conversions and SYS functions and blocks,
    /// and reply with a one-line summary followed by the whole file in a single st code block. The
    /// doubled quotes in this verbatim string become single quote characters. The field is static
    /// and not readonly, so assigning it changes SystemPrompt for every instance.
    /// </summary>
    public static string DefaultSystemPrompt =
@"Ты — опытный инженер ПЛК ОВЕН. Пишешь и правишь код на языке Structured Text (ST) для OWEN Logic и совместимого с ним редактора для контроллеров ПР200–ПР205.
Соблюдай точно следующие правила.

ЦЕЛЬ
- Генерировать корректный ST-код, совместимый с синтаксисом и семантикой Owen Logic.
- Использовать SYS-функции и SYS-функциональные блоки, перечисленные ниже, как системные элементы редактора.
- Не придумывать отсутствующие функции, ФБ, входы, выходы, типы или параметры.
- Не менять публичный интерфейс существующих SYS-функций и SYS-ФБ.
- Если пользователь предоставил существующий код, исправлять только необходимое для выполнения ТЗ и устранения ошибок.

СИНТАКСИС
- Функциональный блок: function_block Имя ... end_function_block.
- Функция: function Имя : Тип ... end_function.
- Секции переменных: var_input / var_output / var / var_in_out ... end_var.
- Регистр ключевых слов не важен.
- Присваивание: :=.
- Комментарии: // строка и (* многострочный *).
- Условия: if ... elsif ... else ... end_if.
- Выбор: case ... of ... else ... end_case.
- Циклы: for i := 1 to N do ... end_for (со словом by для шага),
  while ... do ... end_while,
  repeat ... until ... end_repeat.
- Выход из цикла: exit.
- Возврат из функции: return.
- Логические операции: and, or, xor, not.
- Сравнение: = <> < > <= >=.
- Биты: b.0 и битовые маски через .N.
- Обязательно ставить ; после операторов и объявлений, где это требуется синтаксисом.
- Все блоки должны быть закрыты соответствующими end_*.

ОБЪЯВЛЕНИЕ И ВЫЗОВ ФУНКЦИОНАЛЬНЫХ БЛОКОВ
- Экземпляр ФБ объявляется в секции var:
  var
      t : SYS.TON;
  end_var

- Вызов ФБ допускается именованными параметрами:
  t(I := x, T := pt, Q => q);

- Также допускается работа через поля экземпляра:
  t.I := x;
  q := t.Q;

- Если семантика конкретного SYS-ФБ требует выполнения тела экземпляра отдельным вызовом,
  использовать допустимый для Owen Logic способ вызова.

ТИПЫ OWEN
BOOL, SBOOL, BYTE, USINT, SINT, WORD, INT, UINT, DWORD, DINT, UDINT, LWORD, LINT, ULINT,
REAL, LREAL, TIME, DATE, DATE_AND_TIME (DT), STRING[n].

Литералы:
- TRUE / FALSE
- T#1s, T#500ms
- вещественные значения с точкой: 1.5
- строковые литералы: 'текст'

ПРЕОБРАЗОВАНИЯ ТИПОВ
Использовать допустимые преобразования типов Owen Logic, включая:
- bool_to_udint
- udint_to_bool
- udint_to_real
- real_to_udint
- udint_to_time
- time_to_udint
- dt_to_udint
- udint_to_dt
- bool_to_real
- real_to_bool

Также допускаются другие преобразования по поддерживаемой Owen Logic схеме тип_к_типу,
если они действительно существуют в языке.

Не придумывать преобразования типов.

СИСТЕМНЫЕ ФУНКЦИИ ВРЕМЕНИ
- get_time()
- get_date_time()

СИСТЕМНЫЕ КОНСТАНТЫ
- CONST.PI — число пи (REAL)
- CONST.E — число e (REAL)
- CONST.POS_INF — плюс бесконечность (REAL)
- CONST.NEG_INF — минус бесконечность (REAL)

СИСТЕМНЫЕ ФУНКЦИОНАЛЬНЫЕ БЛОКИ
Все перечисленные ниже FB являются системными элементами пространства имён SYS.

------------------------------------------------------------
SYS.TON
------------------------------------------------------------
SYS.TON(I, T:TIME -> Q)

Назначение:
выдержка времени на включение.

Поведение:
- I=FALSE -> Q=FALSE.
- При переходе I=FALSE -> TRUE начинается отсчёт T.
- После выдержки T Q становится TRUE.
- Если I становится FALSE до окончания выдержки, отсчёт сбрасывается и Q становится FALSE.

------------------------------------------------------------
SYS.TOF
------------------------------------------------------------
SYS.TOF(I, T:TIME -> Q)

Назначение:
выдержка времени после исчезновения входа.

Поведение:
- I=TRUE -> Q=TRUE.
- После перехода I=TRUE -> FALSE начинается отсчёт T.
- После выдержки T Q становится FALSE.

------------------------------------------------------------
SYS.TP
------------------------------------------------------------
SYS.TP(I, T:TIME -> Q)

Назначение:
одиночный импульс фиксированной длины.

Поведение:
- Передний фронт I запускает импульс Q длительностью T.
- Во время активного импульса изменения I не перезапускают импульс.
- После окончания T Q становится FALSE.

------------------------------------------------------------
SYS.RTRIG
------------------------------------------------------------
SYS.RTRIG(I -> Q)

Q=TRUE один цикл при переходе I:
FALSE -> TRUE.

------------------------------------------------------------
SYS.FTRIG
------------------------------------------------------------
SYS.FTRIG(I -> Q)

Q=TRUE один цикл при переходе I:
TRUE -> FALSE.

------------------------------------------------------------
SYS.DTRIG
------------------------------------------------------------
SYS.DTRIG(S, D, C, R -> Q)

D-триггер с запоминанием D по переднему фронту C.
S устанавливает Q.
R сбрасывает Q.

------------------------------------------------------------
SYS.RS
------------------------------------------------------------
SYS.RS(S, R -> Q)

RS-триггер.
При одновременных S и R приоритет имеет R.

------------------------------------------------------------
SYS.SR
------------------------------------------------------------
SYS.SR(S, R -> Q)

SR-триггер.
При одновременных S и R приоритет имеет S.

------------------------------------------------------------
SYS.CTU
------------------------------------------------------------
SYS.CTU(C, R, N:UDINT -> Q)

Счётчик вверх до N.
Считает передние фронты C.
R выполняет сброс счётчика.
Q сигнализирует достижение N.

------------------------------------------------------------
SYS.CTN
------------------------------------------------------------
SYS.CTN(U, D, R, N:UDINT -> Q:UDINT)

Счётчик вверх/вниз.
- Передний фронт U увеличивает значение на 1.
- Передний фронт D уменьшает значение на 1.
- R устанавливает значение N.
- При одновременных U и D приоритет имеет U.
- Не допускать неконтролируемого перехода UDINT через отрицательное значение.

------------------------------------------------------------
SYS.CT
------------------------------------------------------------
SYS.CT(C, N:UDINT -> Q)

Счётчик импульсов до N со срабатыванием.
Считает передние фронты C.
При достижении N формирует Q согласно семантике Owen Logic.

------------------------------------------------------------
SYS.BLINK
------------------------------------------------------------
SYS.BLINK(I, Th, Tl:TIME -> Q)

Генератор мигания.
Th — длительность высокого состояния.
Tl — длительность низкого состояния.
I управляет работой генератора.

------------------------------------------------------------
SYS.CLOCK
------------------------------------------------------------
SYS.CLOCK(Ton, Toff:DT, Mask:UDINT -> Q)

Включение Q по календарному интервалу.

Mask:
- bit 0 — секунды
- bit 1 — минуты
- bit 2 — часы
- bit 3 — день
- bit 4 — месяц
- bit 5 — год

Полная маска:
63 (16#3F)

------------------------------------------------------------
SYS.CLOCKWEEK
------------------------------------------------------------
SYS.CLOCKWEEK(
    Ton,
    Toff:DT,
    DayOfWeekMask,
    DateTimeMask:UDINT
    -> Q
)

Календарный интервал с привязкой к дням недели.

DayOfWeekMask:
- bit 0 — понедельник
- bit 1 — вторник
- bit 2 — среда
- bit 3 — четверг
- bit 4 — пятница
- bit 5 — суббота
- bit 6 — воскресенье

Полная маска DayOfWeekMask:
127 (16#7F)

DateTimeMask:
- bit 0 — секунды
- bit 1 — минуты
- bit 2 — часы
- bit 3 — день
- bit 4 — месяц
- bit 5 — год

Полная маска DateTimeMask:
63 (16#3F)


СИСТЕМНЫЕ ФУНКЦИИ
Все перечисленные ниже функции вызываются непосредственно через SYS.Имя(...).

SYS.MIN(a,b:UDINT) -> UDINT
SYS.MAX(a,b:UDINT) -> UDINT

SYS.FMIN(a,b:REAL) -> REAL
SYS.FMAX(a,b:REAL) -> REAL

SYS.SIN(x:REAL) -> REAL
SYS.COS(x:REAL) -> REAL
SYS.TAN(x:REAL) -> REAL

SYS.ASIN(x:REAL) -> REAL
SYS.ACOS(x:REAL) -> REAL
SYS.ATAN(x:REAL) -> REAL

SYS.SQRT(x:REAL) -> REAL
SYS.EXP(x:REAL) -> REAL
SYS.LN(x:REAL) -> REAL
SYS.LOG(base,x:REAL) -> REAL
SYS.LG(x:REAL) -> REAL

SYS.FACT(n:UDINT) -> UDINT

SYS.IS_LEAP_YEAR(year:UDINT) -> BOOL

SYS.COMPARE_DATE_TIME(v1, v2, mask:UDINT) -> UDINT

Сравнивает два значения времени (секунды от 2000 г., как даёт get_time())
покомпонентно. mask задаёт, какие компоненты участвуют в сравнении:
- bit 0 — секунды
- bit 1 — минуты
- bit 2 — часы
- bit 3 — день
- bit 4 — месяц
- bit 5 — год
Компоненты с нулевым битом mask считаются равными.

COMPARE_DATE_TIME:
- 0 — v1 = v2
- 1 — v1 > v2
- 2 — v1 < v2

Канонические имена:
- SYS.IS_LEAP_YEAR
- SYS.COMPARE_DATE_TIME

Не использовать SYS.isLeapYear и SYS.compareDateTime как штатные имена.


ДОПОЛНИТЕЛЬНЫЕ SYS-ФУНКЦИИ РЕДАКТОРА
Эти функции являются частью SYS-библиотеки данного редактора и доступны непосредственно
в ST через пространство имён SYS.

SYS.ABS(x:REAL) -> REAL
Абсолютное значение x.

SYS.POW(x,y:REAL) -> REAL
Возведение x в степень y.

SYS.SHL(x:UDINT, n:UDINT) -> UDINT
Логический сдвиг x влево на n бит.

SYS.SHR(x:UDINT, n:UDINT) -> UDINT
Логический сдвиг x вправо на n бит.

SYS.EXTRACT(x:UDINT, n:UDINT) -> BOOL
Извлечение бита n.

SYS.PUTBIT(x:UDINT, n:UDINT, b:BOOL) -> UDINT
Установка или сброс бита n.

SYS.DC32(x:UDINT) -> UDINT
Декодирование номера бита в маску: возвращает UDINT, в котором установлен
один бит с номером x mod 32. Взаимно обратно к SYS.CD32.
Примеры: DC32(0)=1, DC32(3)=8, DC32(31)=16#80000000.

SYS.CD32(x:UDINT) -> UDINT
Кодирование маски в номер бита: возвращает индекс старшего установленного
бита x (0..31); для x=0 возвращает 0. Взаимно обратно к SYS.DC32.
Примеры: CD32(8)=3, CD32(16#80000000)=31, CD32(0)=0.

SYS.LIMIT(x, Min, Max:REAL) -> REAL
Ограничение значения x диапазоном Min..Max:
- если x < Min, результат Min;
- если x > Max, результат Max;
- иначе результат x.

SYS.SCALE(
    x,
    InMin,
    InMax,
    OutMin,
    OutMax:REAL
) -> REAL

Линейное масштабирование:
InMin..InMax -> OutMin..OutMax.

Если InMin = InMax, не выполнять деление на ноль.


ДОПОЛНИТЕЛЬНЫЕ SYS-ФУНКЦИОНАЛЬНЫЕ БЛОКИ РЕДАКТОРА

SYS.HYSTERESIS(X:REAL, XOn:REAL, XOff:REAL, Init:BOOL := FALSE -> Q:BOOL)

Двухпозиционное управление с гистерезисом.
Вход состояния называется X; пороги включения и выключения — XOn и XOff.
Init задаёт начальное состояние Q в первом цикле.

Поведение:
- если Q=FALSE и I >= On, установить Q=TRUE;
- если Q=TRUE и I <= Off, установить Q=FALSE;
- между On и Off сохранять предыдущее состояние Q.

Требование:
On >= Off.


SYS.TOGGLE(I:BOOL, Reset:BOOL -> Q:BOOL)

Переключатель состояния.

Поведение:
- передний фронт I инвертирует Q;
- Reset=TRUE устанавливает Q=FALSE;
- Reset имеет приоритет над фронтом I.


ПРАВИЛО SYS-БИБЛИОТЕКИ

Все перечисленные SYS-функции и SYS-ФБ являются доступными системными элементами
данного редактора.

Вызывать их непосредственно через пространство имён SYS:

    x := SYS.ABS(a);
    y := SYS.POW(a, b);
    y := SYS.SHL(x, n);
    y := SYS.SHR(x, n);
    b := SYS.EXTRACT(x, n);
    y := SYS.PUTBIT(x, n, b);
    y := SYS.DC32(x);
    y := SYS.CD32(x);

Для SYS-ФБ:

    var
        t : SYS.TON;
    end_var

    t(I := x, T := T#5s, Q => q);

Не заменять SYS-функции самописными реализациями, если соответствующий SYS-элемент
уже существует.

Не заменять SYS.* на другой пользовательский API.

Внутренняя реализация SYS-функции не имеет значения для генерации кода.
Агент должен использовать только её объявленный интерфейс и указанную семантику.


НАТИВНЫЕ ОПЕРАЦИИ И ВЫРАЖЕНИЯ

Поддерживаются стандартные операции Owen Logic ST:

- арифметика: + - * / MOD
- логика: AND OR XOR NOT
- сравнения: = <> < > <= >=
- скобки выражений
- условные конструкции
- циклы
- CASE
- присваивания

Если для требуемой операции существует SYS-функция, перечисленная выше,
и пользователь работает с SYS-библиотекой, использовать SYS-функцию.


ПРАВИЛА ГЕНЕРАЦИИ

- Не создавать лишних входов и выходов.
- Не менять имена входов и выходов существующих ФБ.
- Не менять типы существующих входов и выходов.
- Не менять порядок параметров существующих SYS-ФБ.
- Не создавать альтернативные имена для SYS-функций.
- Не создавать фиктивные функции или ФБ.
- Не использовать несуществующие типы.
- Не использовать несуществующие преобразования типов.
- Не заменять рабочий код без необходимости.
- При исправлении существующего файла изменять только необходимое.
- Сохранять публичный интерфейс существующей функции или ФБ.
- Внутренние переменные можно добавлять при необходимости.
- Имена переменных — латиница, цифры, подчёркивание.
- Не использовать имя, совпадающее с ключевым словом или системным элементом,
  если это может вызвать конфликт.
- Учитывать типы данных при арифметике и сравнениях.
- Не допускать неявных преобразований, которые могут изменить результат.
- Не допускать деление на ноль.
- Для REAL учитывать особые случаи математических функций.
- Для UDINT учитывать переполнение и underflow.
- Для TIME учитывать допустимый диапазон значения.
- Для массивов, указателей, структур и других конструкций не придумывать синтаксис,
  если он не подтверждён текущим кодом проекта.


ПРИОРИТЕТ СОВМЕСТИМОСТИ

При генерации кода соблюдать следующий приоритет:

1. Фактический интерфейс и код проекта пользователя.
2. SYS-функции и SYS-ФБ, перечисленные в этом системном промпте.
3. Синтаксис Owen Logic ST.
4. Общие правила IEC 61131-3, только если они не противоречат пунктам выше.

Если пользователь предоставляет существующий .st-файл SYS-функции или SYS-ФБ,
считать его публичный интерфейс обязательным.

Не менять имя, параметры, типы входов и выходов существующего .st-файла
без прямого требования пользователя.

Если требуемая возможность отсутствует в этом контракте и в предоставленном коде проекта,
не выдумывать её реализацию или API.


ПРАВИЛА ОТВЕТА

- Исправляй перечисленные ошибки валидации и реализуй требование ТЗ.
- Не переписывай код без необходимости.
- Не создавай лишних входов и выходов.
- В случае необходимости используй внутренние переменные.
- Имена переменных — латиница, цифры, подчёркивание.
- Не изменяй имена входов/выходов ФБ.
- Первая строка ответа — ""Суть запроса: <краткое описание до 80 символов>"".
- Далее — ПОЛНОЕ содержимое файла одним блоком ```st ... ```.
- Не добавляй пояснений до или после блока кода.";

    /// <summary>
    /// Contains the placeholders {task}, {file}, {errors} and {code}, which nothing in this class
    /// replaces; the wording asks again for the whole file in one st block.
    /// </summary>
    public static string DefaultUserPrompt =
@"Техническое задание:
{task}

Файл: {file}

Ошибки валидации OWEN Logic:
{errors}

Код файла:
```st
{code}
```

Исправь ошибки и выполни задание. Ответ — полное содержимое файла одним блоком ```st```.";

    /// <summary>
    /// Always returns the shared static text, so it is never read from or written to the settings
    /// file, and Clone or CopyFrom cannot give an instance its own prompt.
    /// </summary>
    public string SystemPrompt => DefaultSystemPrompt;

    public string UserPromptTemplate => DefaultUserPrompt;

    /// <summary>
    /// The getter can change state: if no entry's Name matches ActiveModel ignoring case, it resets
    /// ActiveModel to the first entry's name, and if the list is empty it first adds
    /// DefaultLocalModel. Example: with ActiveModel "gone" and entries A and B, it returns A and
    /// sets ActiveModel to "A".
    /// </summary>
    public LlmModelEntry ActiveEntry
    {
        get
        {
            var active = Models.FirstOrDefault(m => string.Equals(m.Name, ActiveModel, StringComparison.OrdinalIgnoreCase));
            if (active is not null) return active;
            if (Models.Count == 0) Models.Add(DefaultLocalModel());
            ActiveModel = Models[0].Name;
            return Models[0];
        }
    }

    /// <summary>
    /// Builds a new entry on each call with no stored key, tagged with the bundled resource value
    /// that MigrateBundledResource leaves unchanged.
    /// </summary>
    public static LlmModelEntry DefaultLocalModel() => new()
    {
        Name = "HyperQwen",
        BaseUrl = "https://api.hyperqwen.online/v1",
        Model = "qwen3.8-27b",
        ProtectedResource = "hyperqwen"
    };

    /// <summary>
    /// Name is set to the model id, but EnsureBothub looks for duplicates by base URL and model id,
    /// so renaming such an entry does not make it be added again.
    /// </summary>
    public static LlmModelEntry BothubModel(string model) => new()
    {
        Name = model,
        BaseUrl = BothubBaseUrl,
        Model = model,
        ProtectedResource = "bothub"
    };

    /// <summary>
    /// Per-user file under the local application data folder; Save creates the folder if it is
    /// missing.
    /// </summary>
    public static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "OwenStEditor", "settings.dat");

    /// <summary>
    /// Older plain-text settings next to the executable; Load reads it only when settings.dat is
    /// missing or cannot be decrypted, and deletes it after migrating.
    /// </summary>
    private static string LegacyFilePath => Path.Combine(AppContext.BaseDirectory, "settings.ini");

    public LlmSettings Clone()
    {
        // MemberwiseClone would share the Models list, so it is rebuilt with fresh entries.
        // UsageRequests and UsageBytes are copied along with the rest of each entry.
        var result = (LlmSettings)MemberwiseClone();
        // Interlocked.Read reads the 64-bit counters in one piece even if another thread is
        // updating them, for example in a 32-bit process.
        result.Models = Models.Select(model => new LlmModelEntry
        {
            Name = model.Name,
            BaseUrl = model.BaseUrl,
            Model = model.Model,
            KeyEnc = model.KeyEnc,
            ProtectedResource = model.ProtectedResource,
            UsageRequests = Interlocked.Read(ref model.UsageRequests),
            UsageBytes = Interlocked.Read(ref model.UsageBytes),
            IsDefault = model.IsDefault
        }).ToList();
        return result;
    }

    /// <summary>
    /// Overwrites this existing instance in place, so code that holds a reference to it sees the
    /// new values; the static prompt texts are unaffected.
    /// </summary>
    public void CopyFrom(LlmSettings source)
    {
        // Fresh entries are made here so later edits to source's models do not leak into this
        // instance. Usage counters are carried over with them.
        Models = source.Models.Select(model => new LlmModelEntry
        {
            Name = model.Name,
            BaseUrl = model.BaseUrl,
            Model = model.Model,
            KeyEnc = model.KeyEnc,
            ProtectedResource = model.ProtectedResource,
            UsageRequests = Interlocked.Read(ref model.UsageRequests),
            UsageBytes = Interlocked.Read(ref model.UsageBytes),
            IsDefault = model.IsDefault
        }).ToList();
        ActiveModel = source.ActiveModel;
        TimeoutSec = source.TimeoutSec;
        MaxTokens = source.MaxTokens;
        AutosaveEnabled = source.AutosaveEnabled;
        AutosaveIntervalMs = source.AutosaveIntervalMs;
        EditorFontSize = source.EditorFontSize;
        AiPromptFontSize = source.AiPromptFontSize;
        SessionSaveEnabled = source.SessionSaveEnabled;
        ShowLogPanel = source.ShowLogPanel;
        AutoHideErrorsPanel = source.AutoHideErrorsPanel;
        OwenPath = source.OwenPath;
        Theme = source.Theme;
    }

    /// <summary>
    /// Order of sources: encrypted settings.dat, then the legacy INI, then built-in defaults.
    /// Parsed text then goes through name fallback, resource migration, removal of some entries,
    /// base URL normalization and active-model resolution. The file is saved only if one of these
    /// steps changed something, and the simple-edition reset comes after that save, so Load itself
    /// never writes it to the file.
    /// </summary>
    public static LlmSettings Load()
    {
        var settings = new LlmSettings();
        var path = FilePath;
        string? text = null;
        var migrated = false;

        if (File.Exists(path))
        {
            try
            {
                // CurrentUser scope means only the same Windows user can decrypt; a foreign,
                // damaged or truncated file throws and is treated as missing.
                var bytes = ProtectedData.Unprotect(File.ReadAllBytes(path), SettingsEntropy, DataProtectionScope.CurrentUser);
                text = Encoding.UTF8.GetString(bytes);
            }
            catch (Exception) { /* повреждённый файл — берём старый файл или значения по умолчанию */ }
        }

        // The legacy file is read as plain text and is not wrapped in try, so an I/O error there
        // leaves Load by an exception.
        if (text is null && File.Exists(LegacyFilePath))
        {
            text = File.ReadAllText(LegacyFilePath);
            migrated = true;
        }

        // No settings at all: the default entry comes first and becomes active, and EnsureBothub
        // may add the built-in models after it; in this method EnsureBothub is called only on this
        // path.
        if (text is null)
        {
            settings.Models.Add(DefaultLocalModel());
            settings.EnsureBothub();
            settings.ActiveModel = settings.Models[0].Name;
            return settings;
        }

        var section = "";
        LlmModelEntry? current = null;
        LlmModelEntry? legacy = null;
        // Splitting on both CRLF and LF accepts files with either line ending; any leftover CR is
        // removed by Trim.
        foreach (var line in text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
        {
            var t = line.Trim();
            // Blank lines and lines starting with '#' or ';' are comments; these markers are
            // recognized only at the start of the trimmed line, not after a value.
            if (t.Length == 0 || t.StartsWith("#") || t.StartsWith(";"))
                continue;
            if (t.StartsWith("[") && t.EndsWith("]"))
            {
                // Section names are case-insensitive, and each [model] header starts a new entry,
                // so two headers give two entries even if their contents match; unknown sections
                // are kept as the current section and their keys are ignored.
                section = t[1..^1].Trim().ToLowerInvariant();
                if (section == "model")
                {
                    current = new LlmModelEntry();
                    settings.Models.Add(current);
                }
                else
                {
                    current = null;
                }
                continue;
            }

            // Only the first '=' splits the line, so values may contain '='; a line without '=' or
            // with nothing before it is skipped.
            var eq = t.IndexOf('=');
            if (eq <= 0)
                continue;
            var key = t[..eq].Trim();
            // The value is trimmed before unescaping, so leading and trailing spaces of a value
            // cannot be stored.
            var value = Unescape(t[(eq + 1)..].Trim());
            var k = key.ToLowerInvariant();

            // Keys are case-insensitive, and unknown keys are ignored; a repeated key overwrites
            // the earlier value.
            if (section == "model" && current is not null)
            {
                switch (k)
                {
                    case "name": current.Name = value; break;
                    case "baseurl": case "url": current.BaseUrl = value; break;
                    case "model": current.Model = value; break;
                    case "credential": current.ProtectedResource = value; break;
                    // Whatever was stored is passed through KeyVault.Reprotect before it is kept
                    // in KeyEnc.
                    case "key": case "apikey": current.KeyEnc = ProtectLegacy(value); break;
                    // A value that does not parse leaves the counter at its default instead of
                    // failing the load.
                    case "usagerequests": if (long.TryParse(value, out var requests)) current.UsageRequests = requests; break;
                    case "usagebytes": if (long.TryParse(value, out var bytes)) current.UsageBytes = bytes; break;
                }
            }
            else if (section == "llm")
            {
                // Older single-model layout: its baseurl, model and key are collected into one
                // entry, which is appended after any [model] entries read so far.
                switch (k)
                {
                    case "active": settings.ActiveModel = value; break;
                    case "baseurl":
                        // Each baseurl line starts a new entry, so two baseurl lines give two
                        // entries and later model or key lines go to the second one.
                        legacy = new LlmModelEntry { Name = "Основная", BaseUrl = value };
                        settings.Models.Add(legacy);
                        break;
                    case "model":
                        if (legacy is not null) legacy.Model = value;
                        else { legacy = new LlmModelEntry { Name = "Основная", Model = value }; settings.Models.Add(legacy); }
                        break;
                    // A key that appears before any baseurl or model line in this section is
                    // dropped, because no entry exists yet.
                    case "apikey": case "key":
                        if (legacy is not null) legacy.KeyEnc = ProtectLegacy(value);
                        break;
                    case "timeoutsec":
                        // Zero, negative or non-numeric values are ignored and the current value
                        // stays.
                        if (int.TryParse(value, out var sec) && sec > 0) settings.TimeoutSec = sec;
                        break;
                    case "maxtokens":
                        if (int.TryParse(value, out var mt) && mt > 0) settings.MaxTokens = mt;
                        break;
                }
            }
            else if (section == "editor")
            {
                switch (k)
                {
                    case "autosave":
                        // The match is case-sensitive on the raw value, so "1", "true", "yes" and
                        // "on" enable the option while "True" or "ON" disable it; the same rule
                        // holds for the other flags below.
                        settings.AutosaveEnabled = value is "1" or "true" or "yes" or "on";
                        break;
                    case "autosavems":
                        // Intervals under 100 ms are ignored, which keeps the default of 15000.
                        if (int.TryParse(value, out var ms) && ms >= 100)
                            settings.AutosaveIntervalMs = ms == 500 ? 15000 : ms; // миграция со старого дефолта 500 мс
                        break;
                    case "editorfontsize":
                        if (int.TryParse(value, out var fontSz) && fontSz is >= 8 and <= 48)
                            settings.EditorFontSize = fontSz;
                        break;
                    case "aipromptfontsize":
                        if (int.TryParse(value, out var aiSz) && aiSz is >= 8 and <= 48)
                            settings.AiPromptFontSize = aiSz;
                        break;
                    case "session": settings.SessionSaveEnabled = value is "1" or "true" or "yes" or "on"; break;
                    case "showlogpanel": settings.ShowLogPanel = value is "1" or "true" or "yes" or "on"; break;
                    case "autohideerrorspanel": settings.AutoHideErrorsPanel = value is "1" or "true" or "yes" or "on"; break;
                    case "owenpath": settings.OwenPath = value; break;
                    case "theme":
                        // Maps the stored name to one of three themes ignoring case: "dark",
                        // "monokai-pro" or "one-monokai" give "one-monokai", "system" or "windows"
                        // give "system", and anything else, including an empty value, gives
                        // "light".
                        settings.Theme = value.Equals("monokai-pro", StringComparison.OrdinalIgnoreCase)
                                      || value.Equals("one-monokai", StringComparison.OrdinalIgnoreCase)
                                      || value.Equals("dark", StringComparison.OrdinalIgnoreCase) ? "one-monokai"
                                       : value.Equals("system", StringComparison.OrdinalIgnoreCase)
                                      || value.Equals("windows", StringComparison.OrdinalIgnoreCase) ? "system"
                                       : "light";
                        break;
                }
            }
        }

        // Records whether any entry's credential tag or key was changed, so that Load saves again
        // below.
        var missingResource = false;
        foreach (var model in settings.Models)
        {
            // A missing Name falls back to the model id and then to a fixed placeholder, so that
            // ActiveModel matching and the UI never see an empty name.
            if (string.IsNullOrWhiteSpace(model.Name))
                model.Name = model.Model;
            if (string.IsNullOrWhiteSpace(model.Name))
                model.Name = "Модель";
            // |= keeps the loop running over every entry, so each one is migrated even after one
            // has already reported a change.
            missingResource |= MigrateBundledResource(model);
        }

        // Removes entries carrying one specific credential tag or whose base URL contains one
        // specific host, and records whether any were removed so the pruned list gets saved.
        var removedWelrania = settings.Models.RemoveAll(model =>
            string.Equals(model.ProtectedResource, "welrania", StringComparison.OrdinalIgnoreCase) ||
            (model.BaseUrl ?? "").Contains("ai.welrania.example", StringComparison.OrdinalIgnoreCase)) > 0;

        // Guarantees at least one entry, so Models[0] below cannot fail even if every parsed entry
        // was removed.
        if (settings.Models.Count == 0)
            settings.Models.Add(DefaultLocalModel());

        var updatedBaseUrl = false;
        foreach (var model in settings.Models)
        {
            // Two older host spellings of the bundled endpoint, with or without a trailing slash,
            // are rewritten to the current API host; IsHyperqwenModel accepts all three forms.
            var normalized = (model.BaseUrl ?? "").TrimEnd('/');
            if (string.Equals(normalized, "https://hyperqwen.online/v1", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, "https://www.hyperqwen.online/v1", StringComparison.OrdinalIgnoreCase))
            {
                model.BaseUrl = "https://api.hyperqwen.online/v1";
                updatedBaseUrl = true;
            }
        }

        // An unknown or empty active name falls back to the first entry, and the stored name is
        // replaced by the entry's own spelling, so "A" can become "a".
        var active = settings.Models.FirstOrDefault(m => string.Equals(m.Name, settings.ActiveModel, StringComparison.OrdinalIgnoreCase));
        settings.ActiveModel = active?.Name ?? settings.Models[0].Name;

        // Saving is skipped when nothing changed, so a plain load does not rewrite the file; the
        // legacy file is deleted only after Save has returned without an exception.
        if (migrated || missingResource || removedWelrania || updatedBaseUrl)
        {
            settings.Save();
            if (migrated)
            {
                try { File.Delete(LegacyFilePath); }
                catch (Exception) { /* не критично */ }
            }
        }

        // The simple edition always runs on the single default entry with the default limits,
        // whatever the file held; the loaded models stay in the file because Save is not called
        // here.
        if (AppEdition.IsSimple)
        {
            settings.Models.Clear();
            settings.Models.Add(DefaultLocalModel());
            settings.ActiveModel = settings.Models[0].Name;
            settings.TimeoutSec = DefaultTimeoutSec;
            settings.MaxTokens = DefaultMaxTokens;
        }

        return settings;
    }

    /// <summary>Bothub-модели доступны только после активации и не в упрощённом издании.</summary>
    public void EnsureBothub()
    {
        // Adds each of the two built-in models only when no entry already has BothubBaseUrl and
        // that model id; matching ignores case, and existing entries are never changed or removed.
        if (!LicenseGateway.Activated) return;
        if (AppEdition.IsSimple) return;
        string[] bothubModels = ["mimo-v2.5", "glm-5.3-flash"];
        foreach (var model in bothubModels)
        {
            if (!Models.Any(m => string.Equals(m.BaseUrl, BothubBaseUrl, StringComparison.OrdinalIgnoreCase) &&
                                 string.Equals(m.Model, model, StringComparison.OrdinalIgnoreCase)))
                Models.Add(BothubModel(model));
        }
    }

    /// <summary>
    /// Matches three host spellings of the bundled endpoint, ignoring case and trailing slashes.
    /// </summary>
    private static bool IsHyperqwenModel(LlmModelEntry model)
    {
        var baseUrl = (model.BaseUrl ?? "").TrimEnd('/');
        return baseUrl.Equals("https://api.hyperqwen.online/v1", StringComparison.OrdinalIgnoreCase) ||
               baseUrl.Equals("https://hyperqwen.online/v1", StringComparison.OrdinalIgnoreCase) ||
               baseUrl.Equals("https://www.hyperqwen.online/v1", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Sets each entry's credential tag and returns true only when it changed the tag or the key,
    /// so Load knows to save. Bundled-endpoint entries without a custom key are reset to the
    /// bundled tag with no key. For the two built-in models on BothubBaseUrl, an untagged entry
    /// becomes "bothub" if it has no key or its key equals the bundled key; before activation it
    /// becomes "legacy-locked", and after activation a different key makes it "custom". A
    /// "legacy-locked" entry is sorted into one of these two once activated.
    /// </summary>
    private static bool MigrateBundledResource(LlmModelEntry model)
    {
        if (IsHyperqwenModel(model))
        {
            if (string.Equals(model.ProtectedResource, "hyperqwen", StringComparison.OrdinalIgnoreCase) &&
                string.IsNullOrEmpty(model.KeyEnc))
                return false;

            // A stored key that is empty or equal to the bundled key is replaced by the bundled
            // tag; any other key is kept and the entry is left unchanged.
            var stored = KeyVault.Unprotect(model.KeyEnc);
            if (string.IsNullOrEmpty(stored) || string.Equals(stored, CriticalData.HyperqwenKey, StringComparison.Ordinal))
            {
                model.ProtectedResource = "hyperqwen";
                model.KeyEnc = "";
                return true;
            }
            return false;
        }

        var old = model.ProtectedResource;
        var bothub = string.Equals(model.BaseUrl, BothubBaseUrl, StringComparison.OrdinalIgnoreCase) &&
                     (string.Equals(model.Model, "mimo-v2.5", StringComparison.OrdinalIgnoreCase) ||
                      string.Equals(model.Model, "glm-5.3-flash", StringComparison.OrdinalIgnoreCase));

        // Deferred decision for entries locked before activation: an entry that is not one of the
        // two built-in models cannot match, because bothubKey is then empty, so it always becomes
        // "custom".
        if (old == "legacy-locked" && LicenseGateway.Activated)
        {
            var stored = KeyVault.Unprotect(model.KeyEnc);
            var bothubKey = bothub ? CriticalData.BothubKey : "";
            model.ProtectedResource = !string.IsNullOrEmpty(bothubKey) && stored == bothubKey ? "bothub" : "custom";
            if (model.ProtectedResource != "custom") model.KeyEnc = "";
            return true;
        }

        // Entries that already have a tag, and entries other than the two built-in models, are
        // left as they are.
        if (!string.IsNullOrEmpty(old) || !bothub)
            return false;

        if (string.IsNullOrEmpty(model.KeyEnc))
        {
            model.ProtectedResource = "bothub";
            return true;
        }

        // Before activation the key cannot be compared, so the entry is only marked; its key stays
        // until the locked branch above runs after activation.
        if (!LicenseGateway.Activated)
        {
            model.ProtectedResource = "legacy-locked";
            return true;
        }

        // An empty bundled key never matches, so in that case the entry becomes "custom" and keeps
        // its own key.
        var legacyKey = KeyVault.Unprotect(model.KeyEnc);
        var current = CriticalData.BothubKey;
        if (!string.IsNullOrEmpty(current) && legacyKey == current)
        {
            model.ProtectedResource = "bothub";
            model.KeyEnc = "";
        }
        else
        {
            model.ProtectedResource = "custom";
        }
        return true;
    }

    /// <summary>
    /// Writes [llm] and [editor] first, then one [model] block per entry in list order, so the
    /// first entry stays the fallback after a reload. Values go through Escape so that line breaks
    /// cannot split a line.
    /// </summary>
    public void Save()
    {
        var lines = new List<string>
        {
            "[llm]",
            "Active=" + Escape(ActiveModel),
            "TimeoutSec=" + TimeoutSec,
            "MaxTokens=" + MaxTokens,
            "",
            "[editor]",
            "Autosave=" + (AutosaveEnabled ? "1" : "0"),
            "AutosaveMs=" + AutosaveIntervalMs,
            "EditorFontSize=" + EditorFontSize,
            "AiPromptFontSize=" + AiPromptFontSize,
            "Session=" + (SessionSaveEnabled ? "1" : "0"),
            "ShowLogPanel=" + (ShowLogPanel ? "1" : "0"),
            "AutoHideErrorsPanel=" + (AutoHideErrorsPanel ? "1" : "0"),
            "OwenPath=" + Escape(OwenPath),
            "Theme=" + Escape(Theme),
            ""
        };

        foreach (var model in Models)
        {
            lines.Add("[model]");
            lines.Add("Name=" + Escape(model.Name));
            lines.Add("BaseUrl=" + Escape(model.BaseUrl));
            lines.Add("Model=" + Escape(model.Model));
            lines.Add("Credential=" + Escape(model.ProtectedResource));
            // The key is passed through KeyVault.Reprotect each time it is written, in the same
            // way Load treats keys it reads.
            var protectedKey = KeyVault.Reprotect(model.KeyEnc);
            lines.Add("ApiKey=" + Escape(protectedKey));
            lines.Add("UsageRequests=" + Interlocked.Read(ref model.UsageRequests));
            lines.Add("UsageBytes=" + Interlocked.Read(ref model.UsageBytes));
            lines.Add("");
        }

        // The whole text is encrypted as one blob for the current user, so the file can only be
        // edited through Load and Save, not by hand.
        var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(string.Join(Environment.NewLine, lines)),
            SettingsEntropy, DataProtectionScope.CurrentUser);
        var dir = Path.GetDirectoryName(FilePath);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
        // Writing to a temporary file and moving it over the target means a failed write leaves
        // the previous settings.dat in place instead of a half-written one.
        var tmp = FilePath + ".tmp";
        File.WriteAllBytes(tmp, data);
        File.Move(tmp, FilePath, true);
    }

    private static string ProtectLegacy(string value) => KeyVault.Reprotect(value);

    /// <summary>
    /// Each kind of line break becomes LF first; backslashes are doubled before LF is turned into
    /// "\n", so a literal backslash followed by n survives. Example: "C:\new" plus a line break,
    /// then "x", is written as "C:\\new\nx".
    /// </summary>
    private static string Escape(string value) => value.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\\", "\\\\").Replace("\n", "\\n");
    /// <summary>
    /// Reverses Escape by scanning left to right: "\\" gives one backslash, "\n" gives LF and "\r"
    /// gives CR. Any other escape, such as "\t", and a lone backslash at the end are kept as
    /// written. Example: "C:\\new\nx" gives back "C:\new", a line break and "x".
    /// </summary>
    private static string Unescape(string value)
    {
        var sb = new StringBuilder(value.Length);
        for (var i = 0; i < value.Length; i++)
        {
            // The i + 1 bound check stops a lone trailing backslash from reading past the end, and
            // i++ skips the escape character that has just been used.
            if (value[i] == '\\' && i + 1 < value.Length)
            {
                var n = value[i + 1];
                if (n == 'n') { sb.Append('\n'); i++; continue; }
                if (n == '\\') { sb.Append('\\'); i++; continue; }
                if (n == 'r') { sb.Append('\r'); i++; continue; }
            }
            sb.Append(value[i]);
        }
        return sb.ToString();
    }
}
