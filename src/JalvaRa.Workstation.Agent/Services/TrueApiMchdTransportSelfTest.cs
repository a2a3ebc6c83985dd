/*
 * Runs a self-check of the MCHD lookup contract and transport and returns how many checks passed.
 * Each check goes through Pass, which throws on the first failure and otherwise adds one to the
 * counter. The first half sends hand-built JSON through TrueApiMchdContract.ParseResponse and
 * CreateRequest at a fixed instant. The second half builds TrueApiMchdTransport instances over a
 * ScriptedHandler that counts dispatches, so a check can assert whether a request reached the
 * handler. The local helpers share the captured now, clock and counter, and one handler moves the
 * clock forward while its request is in flight.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace JalvaRa.Workstation.Agent.Services;

internal static class TrueApiMchdTransportSelfTest
{
    /// <summary>
    /// A caller gets either the full count of passed checks or an InvalidOperationException naming
    /// the first check that failed.
    /// </summary>
    internal static async Task<int> RunAsync()
    {
        var count=0;
        // A fixed instant keeps every timestamp Data builds and every expectation below
        // deterministic.
        var now=new DateTimeOffset(2026,09,07,0,0,0,TimeSpan.Zero);
        // Every transport built by the local Transport helper reads this clock, so a handler that
        // changes clock.Now moves time for that transport mid-request.
        var clock=new MutableTimeProvider(now);
        // The built request must hold exactly two properties: the organisation INN as a JSON
        // integer rather than a string, and onlyActive set to false.
        var request=TrueApiMchdContract.CreateRequest("6671000000");
        using(var document=JsonDocument.Parse(request))
        Pass(document.RootElement.EnumerateObject().Count()==2 &&
            document.RootElement.GetProperty("onlyActive").ValueKind==JsonValueKind.False &&
            document.RootElement.GetProperty("organisationInn").GetInt64()==6671000000,"request_is_integer_scoped_and_includes_inactive_records");
        // The request bytes are wiped once they have been inspected.
        CryptographicOperations.ZeroMemory(request);
        // The default row is ACTIVE from a day before now to an hour after. The observation is
        // active at now but not five minutes later, although the row's end is later still, and not
        // one second before now.
        var active=Parse(Envelope(Data()));
        Pass(active.Status==TrueApiMchdStatus.Active&&
            active.IsCurrentlyActive(now)&&
            !active.IsCurrentlyActive(now.AddMinutes(5))&&
            !active.IsCurrentlyActive(now.AddSeconds(-1)),"active_observation_is_bounded_not_a_permanent_grant");
        // An envelope wrapped in a top-level JSON array parses the same as a bare envelope.
        Pass(Parse("["+Envelope(Data())+"]").Status==TrueApiMchdStatus.Active,"documented_array_wrapper_supported");
        Pass(Parse("{\"results\":[]}").Status==TrueApiMchdStatus.NotFound,"empty_results_are_not_found");
        // Each non-active status maps to its own value. A record whose status is NOT_FOUND maps to
        // RegistryUnavailable, while NotFound comes only from an empty results list.
        foreach(var item in new[]{("CREATED",TrueApiMchdStatus.Created),("PROCESSING",TrueApiMchdStatus.Processing),("REVOKED",TrueApiMchdStatus.Revoked),("EXPIRED",TrueApiMchdStatus.Expired),("REJECTED",TrueApiMchdStatus.Rejected),("NOT_FOUND",TrueApiMchdStatus.RegistryUnavailable)})
        {var observed=Parse(Envelope(Data(item.Item1)));Pass(observed.Status==item.Item2&&!observed.IsCurrentlyActive(now),"inactive_status_"+item.Item1);}
        // An endDate equal to now already counts as Expired, so the end bound is exclusive.
        Pass(Parse(Envelope(Data("ACTIVE",end:now)))
            .Status==TrueApiMchdStatus.Expired,"active_but_expired_denied");
        // A start one second after now gives NotYetValid rather than a rejection.
        Pass(Parse(Envelope(Data("ACTIVE",start:now.AddSeconds(1))))
            .Status==TrueApiMchdStatus.NotYetValid,"active_before_start_denied");
        // Two in-date ACTIVE rows end one hour and three hours after now. ValidUntilUtc must
        // report the later end, now plus three hours.
        var aggregated=Parse("{\"results\":["+
            Data("REVOKED")+","+
            Data("ACTIVE")+","+
            Data("ACTIVE",end:now.AddHours(3))+","+
            Data("EXPIRED")+"]}");
        Pass(aggregated.Status==TrueApiMchdStatus.Active&&
            aggregated.IsCurrentlyActive(now)&&
            aggregated.ValidUntilUtc==now.AddHours(3),
            "multiple_employee_records_admit_when_one_is_active");
        // With no in-date ACTIVE row, Processing must win over an expired ACTIVE row and over
        // REVOKED.
        Pass(Parse("{\"results\":["+
            Data("ACTIVE",end:now)+","+
            Data("REVOKED")+","+
            Data("PROCESSING")+"]}")
            .Status==TrueApiMchdStatus.Processing,
            "multiple_records_without_active_report_most_actionable_status");
        Pass(!Parse("{\"results\":["+
            Data("REVOKED")+","+
            Data("EXPIRED")+","+
            Data("ACTIVE",start:now.AddSeconds(1))+"]}").IsCurrentlyActive(now),
            "multiple_records_without_in_date_active_denied");
        // The row ends one minute after now and the token an hour after, so the recheck time falls
        // at the row's end.
        Pass(Parse(Envelope(Data("ACTIVE",end:now.AddMinutes(1))))
            .RecheckAfterUtc==now.AddMinutes(1),"observation_capped_by_mchd_expiry");
        // Here the token expiry, thirty seconds after now, is the earlier bound and becomes the
        // recheck time.
        Pass(TrueApiMchdContract.ParseResponse(Encoding.UTF8.GetBytes(Envelope(Data())),
            "6671000000",now,now.AddSeconds(30)).RecheckAfterUtc==now.AddSeconds(30),
            "observation_capped_by_token_expiry");
        // Serializing the observation must give an empty object, and its text form must not
        // contain the INN.
        Pass(JsonSerializer.Serialize(active)=="{}"&&!active.ToString().Contains("6671000000",StringComparison.Ordinal),
            "no_accidental_status_serialization_or_person_identifiers");
        // Each input must raise TrueApiMchdException. The list covers empty text and non-JSON,
        // wrong array shapes, null or duplicated results, an unknown status and a mismatched INN.
        // It also covers a numeric INN, a duplicated status key even when spelled with a JSON
        // escape, a non-UTC offset and an extra property. The last cases are a start after the
        // default end, 129 rows and 65537 bytes of whitespace.
        foreach(var json in new[]{
            "","not-json","[]","[{},{}]","{\"results\":null}","{\"results\":[],\"results\":[]}",
            Envelope(Data("UNKNOWN")),Envelope(Data("ACTIVE","6671000001")),Envelope(Data("ACTIVE").Replace("\"organisationInn\":\"6671000000\"","\"organisationInn\":6671000000",StringComparison.Ordinal)),
            Envelope(Data("ACTIVE").Replace("\"status\":","\"status\":\"REVOKED\",\"status\":",StringComparison.Ordinal)),
            Envelope(Data("ACTIVE").Replace("\"status\":","\"\\u0073tatus\":\"REVOKED\",\"status\":",StringComparison.Ordinal)),
            Envelope(Data("ACTIVE").Replace(".000Z",".000+05:00",StringComparison.Ordinal)),
            Envelope(Data("ACTIVE").Replace("\"status\":","\"powers\":[\"all\"],\"status\":",StringComparison.Ordinal)),
            Envelope(Data("ACTIVE",start:now.AddHours(2))),Envelope(string.Join(',',Enumerable.Repeat(Data("ACTIVE"),129))),new string(' ',65537)})
            Pass(Rejects(()=>Parse(json)),"invalid_contract_shape_or_ambiguity");
        // Each malformed INN, including one with a trailing CRLF and one written in full-width
        // digits, must be refused before any request is built.
        foreach(var invalidInn in new[]{"","1","0000000000","6671000000\r\n","https://example.invalid","６６７１００００００"})
            Pass(Rejects(()=>TrueApiMchdContract.CreateRequest(invalidInn)),"invalid_organization_before_dispatch");

        // The handler sets these while the request is in flight, and they are read after the call
        // returns.
        HttpRequestMessage? captured=null;bool requestCorrect=false;
        var handler=new ScriptedHandler(async (request,cancellation)=>{
            captured=request;
            using var document=JsonDocument.Parse(await request.Content!.ReadAsByteArrayAsync(cancellation));
            // The request must be a POST to the search path under the production base address with
            // no query. It must carry the token as a Bearer value and a JSON body holding the
            // integer INN with onlyActive false.
            requestCorrect=request.Method==HttpMethod.Post&&
                request.RequestUri==new Uri(TrueApiVerificationTransportOptions.ProductionBaseAddress,"mrd/delegation/search")&&
                request.RequestUri.Query==string.Empty&&
                request.Headers.Authorization?.Scheme=="Bearer"&&
                request.Headers.Authorization.Parameter=="aaaaaaaa-bbbb-4ccc-8ddd-eeeeeeeeeeee"&&
                request.Content.Headers.ContentType?.MediaType=="application/json"&&
                document.RootElement.GetProperty("organisationInn").GetInt64()==6671000000&&
                !document.RootElement.GetProperty("onlyActive").GetBoolean();
            return Json(Envelope(Data()));
        });
        using var transport=Transport(handler);
        using var authentication=Authentication();
        var observation=await transport.CheckCurrentSignerAsync(authentication,"6671000000",CancellationToken.None);
        Pass(observation.IsCurrentlyActive(now)&&handler.Calls==1&&requestCorrect,
            "one_private_lookup_with_current_signin_token");
        // The captured request object no longer carries the Authorization header after dispatch.
        Pass(captured!.Headers.Authorization is null,"authorization_header_removed_after_dispatch");
        // The token can still be taken with its original expiry afterwards, showing the lookup
        // borrowed it rather than consuming or replacing it.
        using(var retainedToken=authentication.TakeTokenForVault())
        Pass(retainedToken.ExpiresAtUtc==now.AddHours(1),
            "lookup_does_not_take_or_replace_session_token");

        // Each upstream status maps to one safe code. A 302 redirect is reported as unavailable.
        var http=new[]{(HttpStatusCode.BadRequest,"TRUE_API_MCHD_REQUEST_REJECTED"),
            (HttpStatusCode.Unauthorized,"TRUE_API_MCHD_AUTH_REQUIRED"),
            (HttpStatusCode.Forbidden,"TRUE_API_MCHD_ACCESS_DENIED"),
            (HttpStatusCode.NotFound,"TRUE_API_MCHD_LOOKUP_UNAVAILABLE"),
            (HttpStatusCode.TooManyRequests,"TRUE_API_MCHD_RATE_LIMITED"),
            (HttpStatusCode.ServiceUnavailable,"TRUE_API_MCHD_UNAVAILABLE"),
            (HttpStatusCode.Found,"TRUE_API_MCHD_UNAVAILABLE")};
        for(var index=0;index<http.Length;index++)
        {
            // The error body contains the token text and the phrase untrusted error, so
            // DeniedAsync can confirm neither reaches the exception. Calls equal to one shows
            // there was no retry.
            var item=http[index];var localHandler=Handler(()=>Json("untrusted error "+"aaaaaaaa-bbbb-4ccc-8ddd-eeeeeeeeeeee",item.Item1));
            using var localTransport=Transport(localHandler);
            using var localAuthentication=Authentication();
            Pass(await DeniedAsync(()=>localTransport.CheckCurrentSignerAsync(localAuthentication,"6671000000",CancellationToken.None),item.Item2,true)&&localHandler.Calls==1,"http_error_no_retry_no_authority");
        }

        // The cases are default options, which are disabled, a look-alike host, a plain http
        // scheme and a 31-second timeout. A disabled transport yields DISABLED and the rest yield
        // CONFIGURATION_INVALID. In every case nothing is sent and the handler is never called.
        foreach(var invalidOptions in new[]{new TrueApiMchdTransportOptions(),
            new TrueApiMchdTransportOptions{Enabled=true,BaseAddress=new("https://markirovka.crpt.ru.example.invalid/")},
            new TrueApiMchdTransportOptions{Enabled=true,BaseAddress=new("http://markirovka.crpt.ru/api/v3/true-api/")},
            new TrueApiMchdTransportOptions{Enabled=true,RequestTimeout=TimeSpan.FromSeconds(31)}})
        {
            var localHandler=Handler(()=>Json(Envelope(Data())));
            using var localTransport=TrueApiMchdTransport.CreateForSelfTest(localHandler,invalidOptions,clock);
            using var localAuthentication=Authentication();
            Pass(await DeniedAsync(()=>localTransport.CheckCurrentSignerAsync(localAuthentication,"6671000000",CancellationToken.None),
                invalidOptions.Enabled?"TRUE_API_MCHD_CONFIGURATION_INVALID":"TRUE_API_MCHD_DISABLED",false)&&localHandler.Calls==0,
                "unsafe_configuration_never_dispatches");
        }
        foreach(var variant in new[]{"wrong_uri","html","compressed","charset","invalid_json","chunked_oversized"})
        {
            var localHandler=new ScriptedHandler((request,_)=>
            {
                // Only invalid_json changes the body, to a duplicated results key. The other
                // variants keep a valid body and corrupt its envelope.
                var localResponse=Json(variant=="invalid_json"?"{\"results\":[],\"results\":[]}":Envelope(Data()));
                // Setting RequestMessage here survives ScriptedHandler's null-coalescing
                // assignment, so the response claims to answer a different URI.
                if(variant=="wrong_uri")localResponse.RequestMessage=new HttpRequestMessage(HttpMethod.Post,"https://example.invalid/");
                if(variant=="html")localResponse.Content!.Headers.ContentType=new MediaTypeHeaderValue("text/html");
                if(variant=="compressed")localResponse.Content!.Headers.ContentEncoding.Add("gzip");
                if(variant=="charset")localResponse.Content!.Headers.ContentType!.CharSet="windows-1251";
                if(variant=="chunked_oversized")
                {
                    // A non-seekable stream gives StreamContent no length in advance, so the
                    // 65537-byte limit has to be enforced while the body is read.
                    localResponse.Content.Dispose();
                    localResponse.Content=new StreamContent(new NonSeekableStream(new byte[65537]));
                    localResponse.Content.Headers.ContentType=new MediaTypeHeaderValue("application/json");
                }
                return Task.FromResult(localResponse);
            });
            using var localTransport=Transport(localHandler);
            using var localAuthentication=Authentication();
            Pass(await DeniedAsync(()=>localTransport.CheckCurrentSignerAsync(localAuthentication,"6671000000",
                    CancellationToken.None),
                variant=="chunked_oversized"?"TRUE_API_MCHD_RESPONSE_SIZE_INVALID":
                    "TRUE_API_MCHD_RESPONSE_INVALID",true)&&localHandler.Calls==1,
                "unsafe_response_envelope_"+variant);
        }
        // The token is unusable in four ways: it expires exactly at now, it is disposed, it is
        // taken for the vault, or the call token is already cancelled.
        foreach(var variant in new[]{"expired","disposed","transferred","cancelled"})
        {
            var localHandler=Handler(()=>Json(Envelope(Data())));using var localTransport=Transport(localHandler);
            using var localAuthentication=Authentication(variant=="expired"?now:null);
            if(variant=="disposed")localAuthentication.Token.Dispose();
            if(variant=="transferred")localAuthentication.TakeTokenForVault().Dispose();
            using var cancellation=new CancellationTokenSource();if(variant=="cancelled")cancellation.Cancel();
            var denied=false;
            // A pass needs either AUTH_REQUIRED with nothing sent, or an
            // OperationCanceledException raised only in the cancelled variant.
            try{await localTransport.CheckCurrentSignerAsync(localAuthentication,"6671000000",cancellation.Token);}
            catch(TrueApiMchdException exception)
            {denied=exception.SafeCode=="TRUE_API_MCHD_AUTH_REQUIRED"&&!exception.UpstreamRequestSent;}
            catch(OperationCanceledException){denied=cancellation.IsCancellationRequested;}
            Pass(denied&&localHandler.Calls==0,"unavailable_token_or_cancelled_never_dispatches");
        }
        // The network exception's message holds the token text. DeniedAsync also requires no inner
        // exception, so the original exception must not be attached.
        using(var localTransport=Transport(new ScriptedHandler((_,_)=>throw new HttpRequestException("must not leak aaaaaaaa-bbbb-4ccc-8ddd-eeeeeeeeeeee"))))
        {using var localAuthentication=Authentication();
            Pass(await DeniedAsync(()=>localTransport.CheckCurrentSignerAsync(localAuthentication,"6671000000",CancellationToken.None),"TRUE_API_MCHD_UNAVAILABLE",true),"network_failure_drops_unsafe_exception");}
        // The handler waits until it is cancelled, so only the transport's two-second timeout can
        // end the call.
        using(var localTransport=Transport(new ScriptedHandler(async(_,cancellation)=>{await Task.Delay(Timeout.InfiniteTimeSpan,cancellation);return Json("{}");}),TimeSpan.FromSeconds(2)))
        {using var localAuthentication=Authentication();
            Pass(await DeniedAsync(()=>localTransport.CheckCurrentSignerAsync(localAuthentication,"6671000000",CancellationToken.None),"TRUE_API_MCHD_TIMEOUT",true),"bounded_timeout_no_implicit_retry");}
        // The handler moves the clock two hours ahead, past the token's one-hour expiry, so even a
        // valid ACTIVE reply must end as AUTH_REQUIRED.
        using(var localTransport=Transport(Handler(()=>{clock.Now=now.AddHours(2);return Json(Envelope(Data()));})))
        {using var localAuthentication=Authentication();
            Pass(await DeniedAsync(()=>localTransport.CheckCurrentSignerAsync(localAuthentication,"6671000000",CancellationToken.None),"TRUE_API_MCHD_AUTH_REQUIRED",true),"expiry_during_lookup_cannot_return_active");}
        return count;

        // The transport is enabled with a 15-second timeout by default and always shares the test
        // clock.
        TrueApiMchdTransport Transport(HttpMessageHandler handler,TimeSpan? timeout=null)=>TrueApiMchdTransport.CreateForSelfTest(handler,new()
        {Enabled=true,RequestTimeout=timeout??TimeSpan.FromSeconds(15)},clock);
        void Pass(bool passed,string name)
        {if(!passed)throw new InvalidOperationException("MCHD_SELF_TEST_FAILED: "+name);count++;}
        // The token expires one hour after now unless a test passes another expiry.
        TrueApiAuthenticationResult Authentication(DateTimeOffset? expiry=null)=>new(new SensitiveTrueApiToken(Encoding.ASCII.GetBytes("aaaaaaaa-bbbb-4ccc-8ddd-eeeeeeeeeeee"),expiry??now.AddHours(1)),false,true,"AUTH_SUCCEEDED");
        // Emits one row with the INN as a JSON string and UTC timestamps ending in .000Z, which
        // the offset-replacement case above relies on.
        string Data(string status="ACTIVE",string organization="6671000000",DateTimeOffset? start=null,DateTimeOffset? end=null)=>
            JsonSerializer.Serialize(new{organisationInn=organization,status,startDate=(start??now.AddDays(-1)).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'",System.Globalization.CultureInfo.InvariantCulture),endDate=(end??now.AddHours(1)).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'",System.Globalization.CultureInfo.InvariantCulture)});
        // Parses with the token expiring one hour after now.
        TrueApiMchdObservation Parse(string json)=>TrueApiMchdContract.ParseResponse(Encoding.UTF8.GetBytes(json),"6671000000",now,now.AddHours(1));
    }
    /// <summary>
    /// Only TrueApiMchdException counts as a rejection. Any other exception propagates and stops
    /// the run.
    /// </summary>
    private static bool Rejects(Action action){try{action();return false;}catch(TrueApiMchdException){return true;}}
    /// <summary>
    /// Success returns false. A denial passes only if the code and sent flag match, there is no
    /// inner exception, and the exception text holds neither the token fragment nor the upstream
    /// body text.
    /// </summary>
    private static async Task<bool> DeniedAsync(Func<Task> action,string code,bool sent)
    {try{await action();return false;}catch(TrueApiMchdException exception)
    {return exception.SafeCode==code&&exception.UpstreamRequestSent==sent&&exception.InnerException is null&&!exception.ToString().Contains("aaaaaaaa-bbbb",StringComparison.Ordinal)&&!exception.ToString().Contains("untrusted error",StringComparison.Ordinal);}}
    /// <summary>
    /// The factory runs once per call, so each dispatch gets a fresh response.
    /// </summary>
    private static ScriptedHandler Handler(Func<HttpResponseMessage> response)=>new((_,_)=>Task.FromResult(response()));
    /// <summary>
    /// Resetting the media type drops the charset that StringContent adds, leaving plain
    /// application/json.
    /// </summary>
    private static HttpResponseMessage Json(string json,HttpStatusCode status=HttpStatusCode.OK)
    {var response=new HttpResponseMessage(status){Content=new StringContent(json,Encoding.UTF8)};response.Content.Headers.ContentType=new("application/json");return response;}
    private sealed class NonSeekableStream:MemoryStream{public NonSeekableStream(byte[] bytes):base(bytes){}public override bool CanSeek=>false;}
    internal static string Envelope(string row)=>"{\"results\":["+row+"]}";
    /// <summary>
    /// Lets a check move time forward while a request is in flight.
    /// </summary>
    private sealed class MutableTimeProvider:TimeProvider
    {public MutableTimeProvider(DateTimeOffset now){Now=now;}
    internal DateTimeOffset Now{get;set;}
    public override DateTimeOffset GetUtcNow()=>Now;}
    private sealed class ScriptedHandler(Func<HttpRequestMessage,CancellationToken,Task<HttpResponseMessage>> script):HttpMessageHandler
    {internal int Calls{get;private set;}
        /// <summary>
        /// Cancellation is checked before counting, so a cancelled call leaves Calls at zero. A
        /// missing RequestMessage is filled with the actual request.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,CancellationToken cancellationToken)
        {cancellationToken.ThrowIfCancellationRequested();Calls++;var response=await script(request,cancellationToken);response.RequestMessage??=request;return response;}}
}
