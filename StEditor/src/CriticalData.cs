using System.Text;
using StEditor.Licensing;

namespace StEditor;

/// <summary>
/// Встроенные ключи API в защищённых контейнерах. Контейнер раскрывает только NativeGuard
/// (<see cref="LicenseGuard.UnwrapStatic"/>); при любом коде, кроме 0, ключ — пустая строка.
/// </summary>
public static class CriticalData
{
    // Защищённые контейнеры подставляются при выпуске сборки, как энтропия в KeyVault.
    private static readonly byte[] BothubContainer = Encoding.UTF8.GetBytes("BOTHUB_CONTAINER_PLACEHOLDER");
    private static readonly byte[] HyperqwenContainer = Encoding.UTF8.GetBytes("HYPERQWEN_CONTAINER_PLACEHOLDER");

    public static string BothubKey => Unwrap("bothub", BothubContainer);

    public static string HyperqwenKey => Unwrap("hyperqwen", HyperqwenContainer);

    private static string Unwrap(string context, byte[] container)
    {
        var rc = LicenseGuard.UnwrapStatic(context, container, out var plain);
        // Буфер вывода размером с контейнер; ключ короче — хвост заполнен нулями.
        return rc == 0 ? Encoding.UTF8.GetString(plain).TrimEnd('\0') : "";
    }
}
