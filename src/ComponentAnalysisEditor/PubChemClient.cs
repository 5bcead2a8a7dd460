/*
 * Looks up a compound in the PubChem PUG REST service by name or CID and returns up to five
 * candidates with their basic properties. A description is added only when a single, unambiguous
 * candidate is found. SearchAsync checks the query and runs SearchCoreAsync under a linked
 * deadline, turning timeouts and connection failures into user-facing exceptions. SearchCoreAsync
 * resolves the query to CIDs, fetches properties for the first five in one request, then
 * optionally fetches the description. Each request goes through GetAsync, which shares a static
 * gate and last-request time across all instances, caps the response size and parses JSON into
 * dictionaries that small helpers read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ComponentAnalysisEditor {
    // Bounded PubChem PUG REST client. Without a supplied handler it uses the
    // permanent PubChem HTTPS host and refuses all redirects.
    internal sealed class PubChemClient : IDisposable {
        /// <summary>
        /// MaximumBytes caps the declared Content-Length, the bytes actually read and the
        /// serializer's MaxJsonLength; MaximumCandidates limits how many CIDs go into the property
        /// request.
        /// </summary>
        const int MaximumBytes = 512 * 1024, MaximumCandidates = 5;
        static readonly SemaphoreSlim RequestGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Starts at MinValue, so the first request never waits; it is read and written only while
        /// RequestGate is held.
        /// </summary>
        static DateTime lastRequestUtc = DateTime.MinValue;
        readonly HttpClient http; readonly TimeSpan deadline; readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = MaximumBytes, RecursionLimit = 30 };
        internal PubChemClient(HttpMessageHandler handler = null, TimeSpan? timeout = null) {
            // A supplied handler is used as given, including its own redirect policy.
            http = handler == null
                ? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
                : new HttpClient(handler);
            http.BaseAddress = new Uri("https://pubchem.ncbi.nlm.nih.gov/rest/pug/");
            // The per-search deadline from SearchAsync's linked token governs instead, so
            // HttpClient's own default timeout cannot cut a search short first.
            http.Timeout = Timeout.InfiniteTimeSpan;
            http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
            http.DefaultRequestHeaders.UserAgent.ParseAdd("MCAT-AI-support/2.3");
            // Defaults to 20 seconds for the whole search, covering every request it makes
            // together, not each request separately.
            deadline = timeout ?? TimeSpan.FromSeconds(20);
        }
        internal async Task<PubChemSearchResult> SearchAsync(string query, CancellationToken token) {
            query = (query ?? "").Trim();
            // Rejected before any network call: empty after trimming, longer than 256 characters,
            // or containing any control character.
            if (query.Length == 0 || query.Length > 256 || query.Any(char.IsControl))
                throw new InvalidOperationException("化合物名またはCIDを256文字以内で指定してください。");
            using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token)) {
                timeout.CancelAfter(deadline);
                try { return await SearchCoreAsync(query, timeout.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (!token.IsCancellationRequested) { throw new TimeoutException("PubChem検索が時間内に完了しませんでした。時間を置いて再度お試しください。"); }
                catch (HttpRequestException) { throw new InvalidOperationException("PubChemに接続できませんでした。ネットワークを確認してください。"); }
            }
        }
        async Task<PubChemSearchResult> SearchCoreAsync(string query, CancellationToken token) {
            PubChemSearchResult result = new PubChemSearchResult { Query = query };
            // Accepts an optional case-insensitive "CID" prefix with an ASCII or full-width colon,
            // so "cid: 2244" and "2244" both yield 2244.
            Match numeric = Regex.Match(query, @"^(?:CID\s*[:：]?\s*)?(\d+)$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
            List<long> ids;
            if (numeric.Success) {
                // TryParse fails on overflow or on non-ASCII digits that \d can match, and 0 is
                // rejected as well; both cases give the same error.
                if (!long.TryParse(numeric.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out long directCid) || directCid <= 0)
                    throw new InvalidOperationException("CIDには正の整数を指定してください。");
                ids = new List<long> { directCid };
            }
            else {
                Dictionary<string, object> found = await GetAsync(
                    "compound/name/" + Uri.EscapeDataString(query) + "/cids/JSON?name_type=complete", token).ConfigureAwait(false);
                if (found == null) return result; // PubChem uses 404 for a name with no match.
                // ReadId maps unreadable entries to 0, which the next check rejects, so one bad
                // entry fails the whole response.
                List<long> allIds = RequiredArray(Member(found, "IdentifierList"), "CID").Select(ReadId).ToList();
                if (allIds.Any(id => id <= 0)) throw new InvalidDataException("PubChemの応答に有効でないCIDが含まれています。");
                // Distinct keeps first-seen order, so Take below keeps the first five CIDs in
                // PubChem's order.
                ids = allIds.Distinct().ToList();
            }
            if (ids.Count == 0) return result;
            // For example, 7 distinct CIDs set HasMore and only the first 5 are queried.
            result.HasMore = ids.Count > MaximumCandidates;
            ids = ids.Take(MaximumCandidates).ToList();
            string cidList = string.Join(",", ids.Select(id => id.ToString(CultureInfo.InvariantCulture)));
            Dictionary<string, object> props = await GetAsync("compound/cid/" + cidList +
                "/property/Title,MolecularFormula,MolecularWeight,ExactMass,IUPACName,InChIKey,SMILES/JSON", token).ConfigureAwait(false);
            if (props == null) return result;
            // A row that is not an object yields CID 0 through Member and ReadId, and is skipped
            // because 0 is never among the requested ids.
            foreach (object item in RequiredArray(Member(props, "PropertyTable"), "Properties")) {
                Dictionary<string, object> row = item as Dictionary<string, object>; long cid = ReadId(Member(row, "CID"));
                if (!ids.Contains(cid) || result.Compounds.Any(c => c.Cid == cid)) continue;
                result.Compounds.Add(new PubChemCompound { Cid = cid, Name = Text(row, "Title", 500), Formula = Text(row, "MolecularFormula", 500),
                    MolecularWeight = Text(row, "MolecularWeight", 80), ExactMass = Text(row, "ExactMass", 80), IupacName = Text(row, "IUPACName", 4000),
                    InchiKey = Text(row, "InChIKey", 80), Smiles = Text(row, "SMILES", 12000) });
            }
            // Fewer returned rows than requested CIDs also marks the list as incomplete.
            if (ids.Count > result.Compounds.Count) result.HasMore = true;
            if (result.IsAmbiguous) result.Note = "名称だけでは化合物を特定できません。候補のCIDを指定してください。" + (result.HasMore ? " 候補は最大5件表示します。英語の正式名で検索すると絞り込めます。" : "");
            // The description request is made only for a single candidate; with several, one extra
            // request per candidate is avoided.
            if (result.Compounds.Count == 1 && !result.IsAmbiguous) {
                PubChemCompound compound = result.Compounds[0];
                try {
                    Dictionary<string, object> description = await GetAsync("compound/cid/" + compound.Cid.ToString(CultureInfo.InvariantCulture) + "/description/JSON", token).ConfigureAwait(false);
                    // Array rather than RequiredArray, so a 404 (null dictionary) or a missing
                    // list simply leaves no description.
                    foreach (object item in Array(Member(description, "InformationList"), "Information")) {
                        Dictionary<string, object> row = item as Dictionary<string, object>;
                        if (ReadId(Member(row, "CID")) != compound.Cid) continue;
                        string text = Text(row, "Description", 4000);
                        if (string.IsNullOrWhiteSpace(text)) continue;
                        // The first non-blank description for the matching CID wins.
                        compound.Description = text; compound.DescriptionSource = Text(row, "DescriptionSourceName", 500); break;
                    }
                } catch (OperationCanceledException) { throw; }
                catch (Exception ex) when (ex is InvalidOperationException || ex is InvalidDataException || ex is HttpRequestException) {
                    result.Note = "基本物性を取得しました。説明文は現在取得できません。";
                }
            }
            // Surfaces a cancellation that arrived after the last request instead of returning a
            // partial result.
            token.ThrowIfCancellationRequested();
            return result;
        }
        async Task<Dictionary<string, object>> GetAsync(string path, CancellationToken token) {
            // The documented PUG REST limit is five requests per second per client.
            // A process-wide gate spaces requests at least 300 ms apart without
            // holding the timing lock while the network request is waiting.
            await RequestGate.WaitAsync(token).ConfigureAwait(false);
            try {
                // For example, if the last request started 120 ms ago the wait is 180 ms; with the
                // MinValue start the difference is negative and there is no wait.
                TimeSpan wait = TimeSpan.FromMilliseconds(300) - (DateTime.UtcNow - lastRequestUtc);
                if (wait > TimeSpan.Zero) await Task.Delay(wait, token).ConfigureAwait(false);
                // Recorded before the request is sent, so the spacing is measured between request
                // starts.
                lastRequestUtc = DateTime.UtcNow;
            } finally { RequestGate.Release(); }
            // ResponseHeadersRead lets the status and length be checked before any body is
            // buffered.
            using (HttpResponseMessage response = await http.GetAsync(path, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false)) {
                // Callers treat null as "no match" rather than as an error.
                if (response.StatusCode == HttpStatusCode.NotFound) return null;
                if (!response.IsSuccessStatusCode) throw new InvalidOperationException("PubChem検索: HTTP " + ((int)response.StatusCode) + "。時間を置いて再度お試しください。");
                // A success code other than 200, such as 202, is treated as an incomplete result.
                if (response.StatusCode != HttpStatusCode.OK) throw new InvalidDataException("PubChem検索は未完了です。化合物名またはCIDを絞り込んでください。");
                // ContentLength is nullable; when the header is absent the comparison is false and
                // only the streaming check below applies.
                if (response.Content.Headers.ContentLength > MaximumBytes) throw new InvalidDataException("PubChemの応答が大きすぎます。CIDで検索してください。");
                using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (MemoryStream buffer = new MemoryStream()) {
                    byte[] bytes = new byte[8192]; int count;
                    while ((count = await stream.ReadAsync(bytes, 0, bytes.Length, token).ConfigureAwait(false)) > 0) {
                        // Checked before writing: with 520,000 bytes buffered, a further 8,192
                        // would reach 528,192, which is over 524,288, so the read stops and
                        // throws.
                        if (buffer.Length + count > MaximumBytes) throw new InvalidDataException("PubChemの応答が大きすぎます。CIDで検索してください。");
                        buffer.Write(bytes, 0, count);
                    }
                    // A top-level value that is not a JSON object fails the cast and is rejected.
                    try { return json.DeserializeObject(Encoding.UTF8.GetString(buffer.ToArray())) as Dictionary<string, object> ?? throw new InvalidDataException("PubChemの応答形式を読み取れませんでした。"); }
                    catch (ArgumentException) { throw new InvalidDataException("PubChemの応答形式を読み取れませんでした。"); }
                }
            }
        }
        /// <summary>
        /// Returns null for a missing key or for a value that is not a dictionary, so nested
        /// lookups never throw.
        /// </summary>
        static object Member(object value, string key) { Dictionary<string, object> row = value as Dictionary<string, object>; return row != null && row.TryGetValue(key, out object item) ? item : null; }
        static IEnumerable<object> Array(object value, string key) => (Member(value, key) as IEnumerable)?.Cast<object>() ?? Enumerable.Empty<object>();
        /// <summary>
        /// Unlike Array, this throws when the member is missing or is not an array.
        /// </summary>
        static IEnumerable<object> RequiredArray(object value, string key) { object[] items = Member(value, key) as object[]; return items ?? throw new InvalidDataException("PubChemの応答に必要なデータがありません。"); }
        /// <summary>
        /// NumberStyles.None rejects signs, spaces and decimal points, so such values, and null,
        /// become 0.
        /// </summary>
        static long ReadId(object value) => long.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.None, CultureInfo.InvariantCulture, out long result) ? result : 0;
        /// <summary>
        /// Null becomes an empty string; longer text is cut to maximum characters plus "…", so the
        /// result can be one character over the limit.
        /// </summary>
        static string Text(Dictionary<string, object> row, string key, int maximum) { string text = Convert.ToString(Member(row, key), CultureInfo.InvariantCulture) ?? ""; return text.Length <= maximum ? text : text.Substring(0, maximum) + "…"; }
        /// <summary>
        /// Disposing the HttpClient also disposes its handler, including one passed in by the
        /// caller.
        /// </summary>
        public void Dispose() => http.Dispose();
    }
}
