/*
 * Sends chat and model-list requests to an OpenAI-compatible HTTP service for an LlmModelEntry,
 * and turns the replies or failures into text or LlmException. ChatAsync and MicroTestAsync first
 * ask the server to turn thinking off through chat_template_kwargs. If the error body mentions
 * that field, they resend once without it. ListModelsAsync issues a GET instead. All three go
 * through SendAsync, which checks the base URL, links a per-call timeout to the caller's token,
 * attaches a Bearer key when there is one, caps the reply at 8 MB and adds to the entry's usage
 * counters once the request is attempted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace StEditor
{
    /// <summary>
    /// Static client for an OpenAI-compatible API; every request goes through SendAsync, which
    /// validates the base URL, applies the timeout and updates the model's usage counters.
    /// </summary>
    public static class LlmApi
    {
        /// <summary>
        /// Response size limit of 8 * 1024 * 1024 = 8,388,608 bytes, checked against both the
        /// declared Content-Length and the running total read.
        /// </summary>
        private const int MaxResponseBytes = 8 * 1024 * 1024;

        /// <summary>
        /// Sends messages in the order system, history, user and returns the first choice's message
        /// text, or an empty string when no usable text field exists; transport, status and
        /// JSON-format failures surface as LlmException.
        /// </summary>
        public static async Task<string> ChatAsync(
            LlmModelEntry model, string systemPrompt, string userPrompt,
            int timeoutSec, int maxTokens, IReadOnlyList<ChatMessage>? history = null,
            CancellationToken ct = default)
        {
            var messages = new List<object> { new { role = "system", content = systemPrompt } };
            // History entries with null, empty or whitespace text are dropped so the server never
            // sees empty turns; roles are passed through unchanged.
            if (history is not null)
                foreach (var m in history)
                    if (!string.IsNullOrWhiteSpace(m.Text))
                        messages.Add(new { role = m.Role, content = m.Text });
            messages.Add(new { role = "user", content = userPrompt });
            var reqObj = new { model = model.Model, messages, max_tokens = maxTokens, temperature = 0.2,
                               chat_template_kwargs = new { enable_thinking = false } };
            var (body, ok, status) = await SendAsync(model, "/chat/completions", JsonSerializer.Serialize(reqObj), timeoutSec, ct);
            // Серверы без поддержки chat_template_kwargs отвергают поле с ошибкой —
            // повторяем запрос без него (рассуждения «на максимум»).
            if (!ok && MayRejectThinking(body))
            {
                // Reuses the same messages list without the extra field; this retry happens at
                // most once and its body and status replace the first attempt's.
                var legacyObj = new { model = model.Model, messages, max_tokens = maxTokens, temperature = 0.2 };
                (body, ok, status) = await SendAsync(model, "/chat/completions", JsonSerializer.Serialize(legacyObj), timeoutSec, ct);
            }
            if (!ok) throw ApiFailure(status, model.BaseUrl, body);
            using var doc = ParseResponse(body);
            // Only choices[0] is read; any further choices are ignored.
            var msg = doc.RootElement.GetProperty("choices")[0].GetProperty("message");
            return ReadMessageText(msg) ?? "";
        }

        /// <summary>
        /// Any failed body that mentions either field name, in any letter case, counts as a
        /// rejection of the thinking switch. For example, a 400 body with "unknown field
        /// chat_template_kwargs" triggers the retry, while a plain 401 body does not.
        /// </summary>
        private static bool MayRejectThinking(string body)
            => body.Contains("chat_template_kwargs", StringComparison.OrdinalIgnoreCase) ||
               body.Contains("enable_thinking",      StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// One-message probe limited to 16 tokens at temperature 0; a blank reply is raised as
        /// LlmException rather than reported as success.
        /// </summary>
        public static async Task<string> MicroTestAsync(LlmModelEntry model, CancellationToken ct = default, int timeoutSec = 60)
        {
            var reqObj = new { model = model.Model, messages = new[] { new { role = "user", content = "Ответь одним словом: ок" } },
                               max_tokens = 16, temperature = 0,
                               chat_template_kwargs = new { enable_thinking = false } };
            var (body, ok, status) = await SendAsync(model, "/chat/completions", JsonSerializer.Serialize(reqObj), timeoutSec, ct);
            if (!ok && MayRejectThinking(body))
            {
                // сервер не знает chat_template_kwargs — повтор без поля (рассуждения остаются)
                var legacyObj = new { model = model.Model, messages = new[] { new { role = "user", content = "Ответь одним словом: ок" } },
                                      max_tokens = 16, temperature = 0 };
                (body, ok, status) = await SendAsync(model, "/chat/completions", JsonSerializer.Serialize(legacyObj), timeoutSec, ct);
            }
            if (!ok) throw ApiFailure(status, model.BaseUrl, body);
            using var doc = ParseResponse(body);
            var msg  = doc.RootElement.GetProperty("choices")[0].GetProperty("message");
            var text = ReadMessageText(msg);
            if (string.IsNullOrWhiteSpace(text))
                throw new LlmException("Модель не вернула ответ на проверочный запрос. " +
                    "Проверьте доступность модели и настройки API.");
            return "Модель отвечает" + (string.IsNullOrWhiteSpace(text) ? "" : ": " + text.Trim());
        }

        /// <summary>
        /// Returns the raw /models body unparsed, using GET and a fixed 30-second timeout.
        /// </summary>
        public static async Task<string> ListModelsAsync(LlmModelEntry model, CancellationToken ct = default)
        {
            var (body, ok, status) = await SendAsync(model, "/models", null, 30, ct, rawBody: false);
            if (!ok) throw ApiFailure(status, model.BaseUrl, body);
            return body;
        }

        // Общий POST к /chat/completions и GET /models, а также проверка доступности
        // сервера — работает с любым сервисом, сопоставимым по формату ответа.
        // rawBody=true — тело запроса уже подготовленный JSON; false — GET без тела.
        private static async Task<(string body, bool ok, HttpStatusCode? status)> SendAsync(
            LlmModelEntry model, string path, string? json, int timeoutSec, CancellationToken ct, bool rawBody = true)
        {
            var baseUrl = model?.BaseUrl?.Trim();
            if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var baseUri) ||
                (baseUri.Scheme != Uri.UriSchemeHttp && baseUri.Scheme != Uri.UriSchemeHttps))
                throw new LlmException("Адрес API указан неверно. Укажите полный адрес, начинающийся с http:// или https://.");
            // The linked source cancels on either the caller's token or the timeout; the catch
            // below checks ct to tell the two apart.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(timeoutSec));
            using var req = new HttpRequestMessage(rawBody ? HttpMethod.Post : HttpMethod.Get, baseUrl!.TrimEnd('/') + path);
            if (rawBody) req.Content = new StringContent(json!, Encoding.UTF8, "application/json");
            var key = model!.KeyPlain();
            if (!string.IsNullOrWhiteSpace(key))
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
            // Counts only UTF-8 body bytes, not headers; a GET counts zero bytes sent.
            var sentBytes = rawBody ? Encoding.UTF8.GetByteCount(json!) : 0;
            long receivedBytes = 0;
            try
            {
                // ResponseHeadersRead returns once the headers arrive, so the body can be streamed
                // under the size cap while the same token still bounds the read.
                using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token);
                var (text, size) = await ReadResponseBodyAsync(resp.Content, cts.Token);
                receivedBytes = size;
                return (text, resp.IsSuccessStatusCode, resp.StatusCode);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Reached only when the timeout fired; cancellation by the caller propagates
                // unchanged as OperationCanceledException.
                throw new LlmException($"Сервис модели не ответил за {timeoutSec} с. Проверьте подключение или увеличьте таймаут.");
            }
            catch (HttpRequestException hreEx)
            {
                throw new LlmException("Не удалось подключиться к сервису модели. Проверьте интернет, URL API и настройки сети.", hreEx);
            }
            finally
            {
                // Runs after success and after every failure past the URL check, so timed-out and
                // refused attempts are counted as well; received bytes stay 0 unless the body was
                // fully read. Interlocked keeps the counts consistent when calls on one entry
                // overlap.
                if (model is not null)
                {
                    Interlocked.Increment(ref model.UsageRequests);
                    Interlocked.Add(ref model.UsageBytes, sentBytes + receivedBytes);
                }
            }
        }

        private static async Task<(string text, long bytes)> ReadResponseBodyAsync(HttpContent content, CancellationToken ct)
        {
            // Rejects early when the declared length is too large; responses without a length are
            // caught in the loop instead.
            if (content.Headers.ContentLength is long declared && declared > MaxResponseBytes)
                throw new LlmException("Ответ сервиса модели превышает допустимый размер (8 МБ).");
            var source = await content.ReadAsStreamAsync(ct);
            await using var _ = source;
            using var buffer = new MemoryStream();
            var chunk = new byte[64 * 1024];
            while (true)
            {
                var read = await source.ReadAsync(chunk.AsMemory(), ct);
                if (read == 0) break;
                // Checked before writing, so the buffer never passes the cap: with 8,388,000 bytes
                // held, a 1,000-byte read would exceed 8,388,608 and throws.
                if (buffer.Length + read > MaxResponseBytes)
                    throw new LlmException("Ответ сервиса модели превышает допустимый размер (8 МБ).");
                buffer.Write(chunk, 0, read);
            }
            // GetBuffer avoids a copy, but its array can be longer than the data written, so the
            // explicit length is required; the cap keeps that length within int.
            return (Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)buffer.Length), buffer.Length);
        }

        private static LlmException ApiFailure(HttpStatusCode? statusCode, string baseUrl, string body)
        {
            // A null status (no HTTP response) falls to the default message; 504 matches the
            // timeout arm before the 5xx range because arms are tried in order.
            var message = (int?)statusCode switch
            {
                400                      => "Сервис отклонил запрос. Проверьте идентификатор модели и настройки API.",
                401                      => "Сервис не принял API-ключ. Проверьте ключ в настройках.",
                403                      => "У API-ключа нет доступа к этой модели. Проверьте права доступа.",
                404                      => "Не найден API-адрес или модель. Проверьте URL и идентификатор модели.",
                408 or 504               => "Сервис модели не ответил вовремя. Увеличьте таймаут или повторите позже.",
                429                      => "Слишком много запросов к сервису модели. Подождите немного и повторите.",
                >= 500 and <= 599        => "Сервис модели временно недоступен. Повторите позже.",
                _                        => "Сервис отклонил запрос. Проверьте URL API и настройки модели."
            };
            // Cuts the body to 1,500 characters plus an ellipsis, so the inner
            // HttpRequestException message stays bounded.
            var detail = body.Length > 1500 ? body[..1500] + "…" : body;
            var status = statusCode.HasValue ? $"HTTP {(int)statusCode.Value} {statusCode}" : "нет HTTP-ответа";
            return new LlmException(message, new HttpRequestException($"{status} от {baseUrl}\n{detail}"));
        }

        /// <summary>
        /// Prefers non-blank string content, then falls back to reasoning_content or reasoning. If
        /// reasoning_content exists but is not a string, reasoning is not tried and null is
        /// returned.
        /// </summary>
        private static string? ReadMessageText(JsonElement message)
        {
            if (message.TryGetProperty("content", out var c) && c.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(c.GetString())) return c.GetString();
            if (message.TryGetProperty("reasoning_content", out var rc) ||
                message.TryGetProperty("reasoning",          out rc))
                if (rc.ValueKind == JsonValueKind.String) return rc.GetString();
            return null;
        }

        // Невалидный JSON обрываем понятным сообщением о формате ответа
        // сервиса, а не исключением парсинга.
        private static JsonDocument ParseResponse(string body)
        {
            try { return JsonDocument.Parse(body); }
            catch (JsonException ex)
            {
                throw new LlmException(
                    "Сервис вернул ответ в неожиданном формате. Проверьте URL API и совместимость сервиса.",
                    ex);
            }
        }

        /// <summary>
        /// A single client shared by all calls; its own timeout is disabled because SendAsync
        /// enforces per-call timeouts through the linked token, which lets the catch report a
        /// timeout-specific message.
        /// </summary>
        private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };
    }
}
