/*
 * Wraps one HttpClient bound to the broker base address and exposes one async method per broker
 * route. Every call wraps the caller token in a RequestScope that can add a per-request limit.
 * When that limit, and not the caller, causes the cancellation, the error is rethrown as a
 * TaskCanceledException wrapping a TimeoutException. Bodies are read through ReadRequiredAsync, so
 * a null JSON body becomes a JsonException. Certain status codes map to results instead of
 * exceptions: 404 for close, wait and version, and several codes for join.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace BraviNia.Shared;

/// 클라이언트(상담원·고객)가 중개 서버의 공개 API를 호출하는 공용 래퍼.
/// 고객 앱: JoinAsync / WaitRoomAsync. 상담원 앱: OpenRoomAsync / CloseRoomAsync / GetOpenAgentsAsync.
public sealed class BrokerClient : IDisposable
{
    readonly HttpClient _http;

    /// 상담원 키는 생성 시점에 헤더 값으로 쓸 수 있는지 검사해 고정한다.
    public BrokerClient(string brokerUrl, string? agentKey = null)
    {
        if (string.IsNullOrWhiteSpace(brokerUrl))
            throw new ArgumentException("중개 서버 주소가 비어 있습니다.", nameof(brokerUrl));
        // Trailing slashes are trimmed and exactly one is added, so a relative "api/x" resolves
        // under the base path instead of replacing its last segment.
        if (!Uri.TryCreate(brokerUrl.Trim().TrimEnd('/') + "/", UriKind.Absolute, out var baseUri) ||
            (baseUri.Scheme != Uri.UriSchemeHttp && baseUri.Scheme != Uri.UriSchemeHttps))
            throw new ArgumentException("중개 서버 주소 형식이 올바르지 않습니다.", nameof(brokerUrl));
        // The key is checked before the HttpClient exists, so a bad key throws with nothing to
        // dispose.
        if (!string.IsNullOrEmpty(agentKey) && !IsValidHeaderValue(agentKey))
            throw new ArgumentException("상담원 키에 쓸 수 없는 문자가 있습니다.", nameof(agentKey));
        // This 40-second client timeout also caps any longer requestTimeout. When it fires, the
        // cancellation does not come from RequestScope, so TimedOut returns false.
        _http = new HttpClient { BaseAddress = baseUri, Timeout = MaxRequestTimeout };
        if (!string.IsNullOrEmpty(agentKey))
        {
            // Add validates the value again; on FormatException the client is disposed before the
            // error is rethrown as ArgumentException.
            try { _http.DefaultRequestHeaders.Add(BrokerRoutes.AgentKeyHeader, agentKey); }
            catch (FormatException error)
            {
                _http.Dispose();
                throw new ArgumentException("상담원 키에 쓸 수 없는 문자가 있습니다.", nameof(agentKey), error);
            }
        }
    }

    /// <summary>
    /// Uses the given client as-is, with no base address or key checks; Dispose will dispose it.
    /// </summary>
    internal BrokerClient(HttpClient http) { _http = http; }

    /// <summary>
    /// Accepts printable ASCII only, including inner spaces, with no leading or trailing
    /// whitespace; " key" fails the trim length test.
    /// </summary>
    static bool IsValidHeaderValue(string value) =>
        value.Trim().Length == value.Length && value.All(static c => c >= 0x20 && c <= 0x7E);

    /// 경로 앞의 '/'를 떼어 BaseAddress 아래의 상대 주소로 보낸다.
    static string Rel(string route) => route.TrimStart('/');

    /// <summary>
    /// Sends the same request body as AddRoomAsync, but to the single-room route.
    /// </summary>
    public Task<RoomInfo> OpenRoomAsync(int agentNo, string agentName, CancellationToken ct = default,
        TimeSpan? requestTimeout = null)
        => PostRoomAsync(BrokerRoutes.AgentRooms, new OpenRoomRequest(agentNo, agentName), ct, requestTimeout);

    public Task<RoomInfo> AddRoomAsync(int agentNo, string agentName, CancellationToken ct = default,
        TimeSpan? requestTimeout = null)
        => PostRoomAsync(BrokerRoutes.AddRoom,
            new OpenRoomRequest(agentNo, agentName), ct, requestTimeout);

    /// <summary>
    /// Any non-success status throws HttpRequestException; a success must carry a non-null RoomInfo
    /// body.
    /// </summary>
    private async Task<RoomInfo> PostRoomAsync(
        string route, OpenRoomRequest request, CancellationToken ct, TimeSpan? requestTimeout)
    {
        using var scope = RequestScope.Create(ct, requestTimeout);
        try
        {
            using var res = await _http.PostAsJsonAsync(Rel(route), request, JsonOptions, scope.Token);
            res.EnsureSuccessStatusCode();
            return await ReadRequiredAsync<RoomInfo>(res, scope.Token);
        }
        catch (OperationCanceledException error) when (scope.TimedOut(ct))
        {
            throw TimeoutError(error);
        }
    }

    /// 대화방 닫기. 이미 내려간 방(404)은 멱등 성공으로 본다.
    public async Task CloseRoomAsync(
        string roomId, CancellationToken ct = default, TimeSpan? requestTimeout = null)
    {
        using var scope = RequestScope.Create(ct, requestTimeout);
        try
        {
            using var res = await _http.DeleteAsync(Rel(BrokerRoutes.AgentRoom(roomId)), scope.Token);
            // 404 counts as done; every other non-success status throws.
            if (res.StatusCode != HttpStatusCode.NotFound) res.EnsureSuccessStatusCode();
        }
        catch (OperationCanceledException error) when (scope.TimedOut(ct))
        {
            throw TimeoutError(error);
        }
    }

    /// 고객이 접속할 때까지 대기 (서버 롱폴링). 방이 없으면(404) 닫힌 상태로 돌아온다.
    public async Task<RoomStatus> WaitRoomAsync(
        string roomId, int timeoutSeconds = 25,
        CancellationToken ct = default, TimeSpan? requestTimeout = null)
    {
        using var scope = RequestScope.Create(ct, requestTimeout);
        try
        {
            // timeoutSeconds goes into the route for the server's wait, while requestTimeout
            // limits the client side independently.
            using var res = await _http.GetAsync(
                Rel(BrokerRoutes.AgentRoomWait(roomId, timeoutSeconds)), scope.Token);
            if (res.StatusCode == HttpStatusCode.NotFound)
                return new RoomStatus(RoomStates.Closed, null); // 만료·정리 후
            res.EnsureSuccessStatusCode();
            var status = await ReadRequiredAsync<RoomStatus>(res, scope.Token);
            // A body with no state is rejected rather than returned with a null state.
            return status.State is not null ? status
                : throw new JsonException("중개 서버 응답에 방 상태가 없습니다.");
        }
        catch (OperationCanceledException error) when (scope.TimedOut(ct))
        {
            throw TimeoutError(error);
        }
    }

    public async Task<IReadOnlyList<OpenAgent>> GetOpenAgentsAsync(
        CancellationToken ct = default, TimeSpan? requestTimeout = null)
    {
        using var scope = RequestScope.Create(ct, requestTimeout);
        try
        {
            // A null body throws. Null entries and entries without AgentName are dropped, so the
            // list can be shorter than the server's.
            var list = await _http.GetFromJsonAsync<List<OpenAgent>>(
                Rel(BrokerRoutes.OpenAgents), JsonOptions, scope.Token)
                ?? throw new JsonException("중개 서버 응답이 비어 있습니다.");
            // 빈 항목이나 이름 없는 항목은 클라이언트에서 거른다.
            return list.Where(a => a is not null && a.AgentName is not null).ToList();
        }
        catch (OperationCanceledException error) when (scope.TimedOut(ct))
        {
            throw TimeoutError(error);
        }
    }

    public async Task<JoinResult> JoinAsync(JoinRequest request, CancellationToken ct = default,
        TimeSpan? requestTimeout = null)
    {
        // A request carrying a password returns Invalid without contacting the server.
        if (request.Password is not null) return new JoinResult(JoinOutcome.Invalid, null);
        using var scope = RequestScope.Create(ct, requestTimeout);
        try
        {
            using var res = await _http.PostAsJsonAsync(Rel(BrokerRoutes.Join), request, JsonOptions, scope.Token);
            switch (res.StatusCode)
            {
                case HttpStatusCode.OK:
                    var response = await ReadRequiredAsync<JoinResponse>(res, scope.Token);
                    return new JoinResult(JoinOutcome.Joined, response);
                case HttpStatusCode.NotFound:
                    return new JoinResult(JoinOutcome.NotFound, null);
                case HttpStatusCode.TooManyRequests:
                    return new JoinResult(JoinOutcome.TooManyAttempts, null);
                case HttpStatusCode.BadRequest:
                    return new JoinResult(JoinOutcome.Invalid, null);
                // Non-success codes throw here; a success other than 200, such as 204, falls
                // through to Invalid.
                default:
                    res.EnsureSuccessStatusCode();
                    return new JoinResult(JoinOutcome.Invalid, null);
            }
        }
        catch (OperationCanceledException error) when (scope.TimedOut(ct))
        {
            throw TimeoutError(error);
        }
    }

    /// 서버 버전 조회. 구 서버는 이 경로가 없으므로 404만 null로 표시하고,
    /// 그 밖의 실패는 예외로 올린다.
    public async Task<VersionResponse?> GetVersionAsync(
        CancellationToken ct = default, TimeSpan? requestTimeout = null)
    {
        using var scope = RequestScope.Create(ct, requestTimeout);
        try
        {
            using var res = await _http.GetAsync(Rel(BrokerRoutes.Version), scope.Token);
            if (res.StatusCode == HttpStatusCode.NotFound) return null;
            res.EnsureSuccessStatusCode();
            // Only 200 is accepted, so a 204 throws HttpRequestException carrying that status.
            if (res.StatusCode != HttpStatusCode.OK)
                throw new HttpRequestException("중개 서버 버전 응답이 올바르지 않습니다.", null, res.StatusCode);
            return await ReadRequiredAsync<VersionResponse>(res, scope.Token);
        }
        catch (OperationCanceledException error) when (scope.TimedOut(ct))
        {
            throw TimeoutError(error);
        }
    }

    /// <summary>
    /// The class constraint lets a JSON null body read as null, which then becomes a JsonException.
    /// </summary>
    private static async Task<T> ReadRequiredAsync<T>(HttpResponseMessage res, CancellationToken ct) where T : class =>
        (await res.Content.ReadFromJsonAsync<T>(JsonOptions, ct))
        ?? throw new JsonException("중개 서버 응답이 비어 있습니다.");

    /// <summary>
    /// TaskCanceledException derives from OperationCanceledException, so existing cancellation
    /// catches still apply, and the inner TimeoutException records the cause.
    /// </summary>
    private static TaskCanceledException TimeoutError(Exception inner) =>
        new("중개 서버 응답 시간이 초과되었습니다.", new TimeoutException("요청 제한 시간 초과", inner));

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Web defaults give camelCase names on write and case-insensitive matching on read.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// 요청 하나의 최대 시간.
    public static readonly TimeSpan MaxRequestTimeout = TimeSpan.FromSeconds(40);

    /// 호출자 토큰에 요청별 제한 시간을 붙인다. 제한 시간이 없으면 호출자 토큰을 그대로 쓴다.
    sealed class RequestScope : IDisposable
    {
        readonly CancellationTokenSource? _cts;
        RequestScope(CancellationTokenSource? cts, CancellationToken token)
        { _cts = cts; Token = token; }
        public CancellationToken Token { get; }
        /// <summary>
        /// A null, zero, negative or infinite limit returns the caller token unchanged. Otherwise a
        /// linked source cancels on either the caller or the delay, e.g. a 5-second limit cancels
        /// Token after 5 s even if the caller never cancels.
        /// </summary>
        public static RequestScope Create(CancellationToken ct, TimeSpan? timeout)
        {
            if (timeout is not { } delay || delay <= TimeSpan.Zero ||
                delay == Timeout.InfiniteTimeSpan)
                return new(null, ct);
            var cancellationSource = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cancellationSource.CancelAfter(delay);
            return new(cancellationSource, cancellationSource.Token);
        }
        /// <summary>
        /// True only if this scope's source fired and the caller's token did not. If both are
        /// cancelled the caller wins, and the original exception propagates unchanged.
        /// </summary>
        public bool TimedOut(CancellationToken callerToken) =>
            _cts is not null && _cts.IsCancellationRequested &&
            !callerToken.IsCancellationRequested;
        /// <summary>
        /// Disposes the linked source, if one was created, which also ends its pending CancelAfter
        /// timer.
        /// </summary>
        public void Dispose() => _cts?.Dispose();
    }
}
