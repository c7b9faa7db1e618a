/*
 * Dispatches JSON messages from the web view's script. It loads the house type catalog, builds 3D
 * scene JSON for a chosen type and dimensions, and writes the chosen result to the link's result
 * path before closing the window. OnMessage sends "ready"/"retry" to a catalog load, "type" to an
 * immediate scene build, "dims" to a scene build debounced by 200 ms, and "apply" to the result
 * write. Catalog and scene loads share the _version counter, so only the request started last may
 * post a delayed DB result or error. Every started load is tracked in _work so closing can await
 * WhenIdle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using Alvolio.House.Cad;
using Alvolio.House.Cad.Link;

namespace JalteTor.Services;

/// JS 에서 받은 메시지 디스패처 (교훈 #25).
/// OnMessage 는 UI 스레드(웹뷰 마샬링)에서만 불림 — _version 을 UI 스레드에서만 건드림.
public sealed class BridgeService
{
    /// <summary>
    /// Shown for both catalog and material load failures.
    /// </summary>
    public const string DbErrorText = "비닐하우스 마스터 서버에 접속할 수 없습니다";

    private readonly Action<string> _postJson;
    private readonly IHouseCatalog _db;
    private readonly House3DRequest? _link;
    private readonly bool _argsInvalid;
    private readonly Action _closeWindow;

    /// <summary>
    /// Filled only by a catalog load that is still current. A "type" message that arrives before it
    /// is filled gets the not-ready scene error.
    /// </summary>
    private readonly Dictionary<int, HouseType> _types = new();
    /// <summary>
    /// Materials cached per type code. Entries are never removed here, so a code's rows are read
    /// from the DB at most once after a successful load.
    /// </summary>
    private readonly Dictionary<int, IReadOnlyList<HsanRow>> _hsan = new();
    private int _version;                          // 느린 DB 응답 무력화
    private bool _linkDimsApplied;                 // 동기화 치수는 최초 catalog 때만
    private DimsRequest? _linkDimsRequest;         // 연결 치수로 만든 마지막 요청
    private readonly List<Task> _work = new();     // 진행 중 DB 작업 (닫기 대기용)
    private readonly System.Windows.Threading.DispatcherTimer _dimsTimer;
    private DimsRequest? _pendingDims;             // 마지막 디바운스 요청 (dims 만)
    private int _latestSeq;                        // 가장 최근 장면 seq
    private SceneKey? _lastScene;                  // 마지막으로 브릿지에 보낸 장면
    private bool _argsInvalidNotified;             // 인자 오류 한 번만 (재시도 때마다 안 뜨게)

    public BridgeService(Action<string> post, IHouseCatalog catalog,
                         House3DRequest? link, bool argsInvalid, Action closeWindow)
    {
        _postJson = post; _db = catalog; _link = link; _argsInvalid = argsInvalid;
        _closeWindow = closeWindow;
        _dimsTimer = new System.Windows.Threading.DispatcherTimer
            { Interval = TimeSpan.FromMilliseconds(200) };
        // Stopping before the flush makes each tick fire once. Each new "dims" restarts the timer,
        // so only the last of a burst within 200 ms is built.
        _dimsTimer.Tick += (_, _) => { _dimsTimer.Stop(); FlushPendingDims(); };
    }

    /// <summary>
    /// Identified by reference, not record equality, when marking link dims as applied. A link
    /// request leaves Seq at 0 because the sequence is passed separately.
    /// </summary>
    private sealed record DimsRequest(int Code, decimal W, decimal L,
                                      decimal Hg1, decimal Hg2, int Seq = 0);
    /// <summary>
    /// Exactly the shape and dimensions the last posted scene used, which Apply writes out.
    /// </summary>
    private sealed record SceneKey(int Code, decimal W, decimal L,
                                   decimal Hg1, decimal Hg2, int Seq);

    public void OnMessage(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Non-object payloads or messages without "type" are ignored silently. Unknown type
            // strings fall through the switch.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("type", out var t)) return;

            switch (t.GetString())
            {
                case "ready":
                case "retry":
                    Track(SendCatalogAsync());
                    break;
                case "type":
                    _dimsTimer.Stop();                // 교훈 #30: type 대기 중 dims 처리 금지
                    // A type switch discards queued dims so a stale size cannot be built against
                    // the new type.
                    _pendingDims = null;
                    int tCode = root.GetProperty("code").GetInt32();
                    int tSeq = Seq(root);
                    _latestSeq = tSeq;
                    DimsRequest? tDims = null;
                    // Link dimensions are used only for the link's own code until a scene built
                    // from them succeeds. If that scene fails or is superseded, the next "type"
                    // for that code retries them with a new request object.
                    if (_link != null && !_linkDimsApplied && tCode == _link.Code)
                    {
                        tDims = new DimsRequest(tCode, _link.Width, _link.Length,
                                                _link.Hg1, _link.Hg2);
                        _linkDimsRequest = tDims;     // 연결 치수는 최초 1회 (장면 성공 시 확정)
                    }
                    Track(SendSceneAsync(tCode, tDims, tSeq));
                    break;
                case "dims":
                    int seq = Seq(root);
                    _latestSeq = seq;
                    _pendingDims = new DimsRequest(root.GetProperty("code").GetInt32(),
                        Dec(root, "w"), Dec(root, "l"), Dec(root, "hg1"), Dec(root, "hg2"), seq);
                    _dimsTimer.Stop(); _dimsTimer.Start();
                    break;
                case "apply":
                    int applySeq = Seq(root);
                    Apply(applySeq);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Missing properties, non-numeric values or decimal overflow from Dec all end here as
            // one message error.
            Post(new { type = "error", scope = "message", message = "화면 요청을 처리하지 못했습니다: " + ex.Message });
        }
    }

    /// internal: 테스트가 타이머 틱을 기다리지 않고 직접 호출 (InternalsVisibleTo)
    internal void FlushPendingDims()
    {
        _dimsTimer.Stop();
        var d = _pendingDims; _pendingDims = null;
        if (d != null) Track(SendSceneAsync(d.Code, d, d.Seq));
    }

    private void Track(Task t)
    {
        // Completed tasks are pruned on each add, so the list holds only running work plus the
        // newest task.
        _work.RemoveAll(x => x.IsCompleted);   // 완료된 작업 정리
        _work.Add(t);
    }

    /// <summary>
    /// Awaits a snapshot of the list, so tasks tracked after the call are not awaited.
    /// </summary>
    internal Task WhenIdle() => Task.WhenAll(_work.ToArray());   // 닫기 대기용

    private async Task SendCatalogAsync()
    {
        int v = ++_version;
        try
        {
            var types = await _db.LoadTypesAsync();
            // A newer catalog or scene request has started, so this result is dropped.
            if (v != _version) return;
            _types.Clear();
            foreach (var x in types) _types[x.Code] = x;

            Post(new
            {
                type = "catalog",
                note = "본 도면은 자재 산출용 개념도이며 구조 안전성 검토·인허가 도면이 아닙니다.",
                types = types.Select(x => new
                {
                    x.Code, x.Name, x.Bigo, x.Width, x.Length, x.Height, x.Hg1, x.Hg2,
                    supported = PlacementRules.IsSupported(x.Code),
                    spans = PlacementRules.For(x.Code).Spans,
                }),
                link = _link == null ? null : new
                {
                    code = _link.Code, width = _link.Width, length = _link.Length,
                    hg1 = _link.Hg1, hg2 = _link.Hg2
                }
            });
            // The argument error rides along with the first catalog that succeeds. Later retries
            // do not repeat it.
            if (_argsInvalid && !_argsInvalidNotified)   // 한 번만 (교훈 #28): 재시도마다 안 뜨게
            {
                _argsInvalidNotified = true;
                Post(new { type = "error", scope = "message", message = "ERP 에서 넘어온 값을 읽지 못했습니다." });
            }
        }
        catch
        {
            if (v == _version) Post(new { type = "error", scope = "db", message = DbErrorText });
        }
    }

    private async Task SendSceneAsync(int code, DimsRequest? dims, int seq)
    {
        // Incremented even when the code turns out to be unsupported, which invalidates any load
        // still in flight.
        int v = ++_version;
        if (!_types.TryGetValue(code, out var type) || !PlacementRules.IsSupported(code))
        {
            Post(new { type = "error", scope = "scene", code, message = "아직 준비 중인 분류입니다." });
            return;
        }
        IReadOnlyList<HsanRow> hs;
        try
        {
            if (!_hsan.TryGetValue(code, out hs))
            {
                hs = await _db.LoadMaterialsAsync(code);
                _hsan[code] = hs;
            }
        }
        catch
        {
            if (v == _version) Post(new { type = "error", scope = "db", code, message = DbErrorText });
            return;
        }
        // Checked after the possible await. When materials are cached there is no await and this
        // always passes.
        if (v != _version) return;
        try
        {
            var json = dims == null
                ? HouseSceneBuilder.BuildJson(type, hs, type.Width, type.Length, type.Height, type.Hg1, type.Hg2, seq)
                : HouseSceneBuilder.BuildJson(type, hs, dims.W, dims.L,
                                              dims.Hg1 + dims.Hg2, dims.Hg1, dims.Hg2, seq);
            _postJson(json);                          // 빌드 성공 시에만 _lastScene 갱신
            // Link dims count as applied only once their own request object produced a scene.
            if (dims != null && ReferenceEquals(dims, _linkDimsRequest)) _linkDimsApplied = true;
            _lastScene = dims == null
                ? new SceneKey(code, type.Width, type.Length, type.Hg1, type.Hg2, seq)
                : new SceneKey(code, dims.W, dims.L, dims.Hg1, dims.Hg2, seq);
        }
        catch (Exception ex)
        {
            Post(new { type = "error", scope = "scene", code, message = "형태를 만들지 못했습니다: " + ex.Message });
        }
    }

    /// 마지막으로 보낸 장면 기준으로 결과를 씀 (교훈 #29: scene 이 보낸 형태/치수와 일치).
    /// 보류 중인 dims 나 더 새 장면(seq)이 있으면 보내지 않음 — 지금 편집 중이던 결과가 아님.
    private void Apply(int seq)
    {
        if (_link == null || _lastScene is not { } s)
        {
            Post(new { type = "error", scope = "message", message = "아직 장면을 계산하지 못해 보낼 수 없습니다." });
            return;
        }
        // Example: dims seq 5 still waiting on the timer is refused. After the flush builds seq 5,
        // _latestSeq is 5 and apply with seq 5 writes. Apply with seq 4 is refused.
        if (_pendingDims != null || s.Seq != _latestSeq || seq != s.Seq)
        {
            Post(new { type = "error", scope = "message", message = "치수를 계산하는 중입니다 — 잠시 뒤 다시 눌러 주세요." });
            return;
        }
        try
        {
            var res = new House3DResult(1, "apply", s.Code, s.W, s.L, s.Hg1, s.Hg2);
            House3DLink.WriteResult(_link.ResultPath, res);
            // Closes only after the write returns. A throwing write leaves the window open and
            // reports the error.
            _closeWindow();
        }
        catch (Exception ex)
        {
            Post(new { type = "error", scope = "message", message = "결과를 ERP 로 보내지 못했습니다: " + ex.Message });
        }
    }

    private void Post(object msg) => _postJson(JsonSerializer.Serialize(msg, JsonOpts));

    /// <summary>
    /// A missing "seq" counts as 0. A non-integer value throws and is reported by OnMessage.
    /// </summary>
    private static int Seq(JsonElement root)
        => root.TryGetProperty("seq", out var s) ? s.GetInt32() : 0;

    /// <summary>
    /// The double is converted and then rounded to three places, e.g. 12.34567 becomes 12.346.
    /// </summary>
    private static decimal Dec(JsonElement root, string name)
        => Math.Round((decimal)root.GetProperty(name).GetDouble(), 3);

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };
}
