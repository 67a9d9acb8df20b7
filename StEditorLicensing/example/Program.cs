// Пример библиотеки лицензирования: ключ подписи из пароля, лицензия STL1 для отпечатка этого ПК,
// чтение заголовка, проверка подписи и привязки, вывод данных лицензии.
//   dotnet run --project StEditorLicensing/example -- [пароль]
using StEditor.Licensing;

var password = args.Length > 0 ? args[0] : "example-password";
var fingerprint = LicenseGuard.Fingerprint()
    ?? throw new InvalidOperationException("NativeGuard.dll не вернул отпечаток ПК.");
Console.WriteLine($"Отпечаток ПК:  {fingerprint}");

using var signingKey = KeyDerivation.DeriveRsa(password);
var payload = new LicensePayload { Edition = 1, Features = 3, ModelLimit = 2, SeatCount = 1, Name = "Пример", Note = "выдана примером" };
var license = LicenseFormat.Build(payload, fingerprint, signingKey, DateTime.UtcNow, DateTime.UtcNow.AddYears(1));
Console.WriteLine($"Лицензия:      {license.Length} байт");

var header = LicenseFormat.ParseHeader(license);
Console.WriteLine($"Заголовок:     версия {header.Version}, выдана {header.IssuedUtc:u}, действует до {header.ExpiresUtc:u}");

using var publicKey = KeyDerivation.ImportPublicKey(KeyDerivation.ExportPublicKeyBase64(password));
var verified = LicenseFormat.Verify(license, fingerprint, publicKey);
Console.WriteLine($"Проверена:     {verified.Name} — издание {verified.Edition}, функции {verified.Features}, " +
                  $"моделей {verified.ModelLimit}, мест {verified.SeatCount}, примечание «{verified.Note}»");
