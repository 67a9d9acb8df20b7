namespace StEditor
{
    public sealed class LlmModelEntry
    {
        public string Name { get; set; } = "";
        public string BaseUrl            = "";
        public string Model              = "";
        /// <summary>
        /// KeyEnc holds the protected form, and is used only when ProtectedResource names no
        /// built-in key.
        /// </summary>
        public string KeyEnc             = "";
        public string ProtectedResource  = "";
        // информационные счётчики запросов к API сервису и объёма данных (байт вверх+вниз)
        public long   UsageRequests;
        public long   UsageBytes;
        // модель выбрана по умолчанию
        public bool   IsDefault { get; set; }

        // Встроенный ключ bothub KeyPlain отдаёт только после активации;
        // до активации возвращается пустая строка.
        public string KeyPlain()
        {
            // Empty or "custom" ProtectedResource falls through to the stored user key.
            return ProtectedResource switch
            {
                "bothub" when LicenseGateway.Activated => CriticalData.BothubKey,
                "bothub"       => "",
                "legacy-locked" => "",
                "hyperqwen"    => CriticalData.HyperqwenKey,
                _              => KeyVault.Unprotect(KeyEnc)
            };
        }
        /// <summary>
        /// The mask is built from KeyPlain, so a locked built-in key masks an empty string.
        /// </summary>
        public string KeyMask            => KeyVault.Mask(KeyPlain());
        public void   SetKey(string plain)
        {
            // Setting a key always switches to "custom", dropping any built-in key binding; an
            // empty input clears the stored key.
            ProtectedResource = "custom";
            KeyEnc = string.IsNullOrEmpty(plain) ? "" : KeyVault.Protect(plain);
        }

        public override string ToString() => IsDefault ? $"{Name} - выбрана по умолчанию" : Name;
    }
}
