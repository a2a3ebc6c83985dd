/*
 * Checks the sandbox pilot without a network by feeding fixed HTTP responses into the real
 * transports. It first tests argument validation and then runs CheckAsync for three scenarios.
 * Each scenario records which token every mchd read carried and which challenges were signed. A
 * final check expects a production-configured transport pointed at the sandbox address to fail
 * before any request is sent. The method returns the number of passed assertions and throws on the
 * first failure.
 */
using JalvaRa.Workstation.Agent;
using System.Net;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace JalvaRa.Workstation.Agent.Services;

internal static class ChzSandboxPilotSelfTest
{
	/// <summary>
	/// Answers each request synchronously from the delegate and sets RequestMessage so the response
	/// points back to the request, as a real handler's would.
	/// </summary>
	private sealed class Handler(Func<HttpRequestMessage,HttpResponseMessage> respond):HttpMessageHandler
	{
		protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();
			var response=respond(request);
			response.RequestMessage=request;
			return Task.FromResult(response);
		}
	}

	internal static async Task<int> RunAsync()
	{
		var clock=TimeProvider.System;
		var now=clock.GetUtcNow();
		var checks=0;
		// Only passing assertions increment checks. A full pass returns 5: one input check, three
		// scenarios and one production check.
		void Assert(bool passed,string name)
		{
			if(!passed)
			{
				throw new InvalidOperationException("CHZ_SANDBOX_PILOT_SELF_TEST_FAILED: "+name);
			}
			checks++;
		}
		// The three probes are a valid pair, a fingerprint that is neither 64 characters nor hex,
		// and an INN containing letters.
		Assert(ChzSandboxPilot.IsValidInput(new string('a',64),"6671000000") &&
			!ChzSandboxPilot.IsValidInput("https://markirovka.crpt.ru","6671000000") &&
			!ChzSandboxPilot.IsValidInput(new string('a',64),"extra-options"),
			"input_contract");

		static string Format(DateTimeOffset value)=>value.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'",System.Globalization.CultureInfo.InvariantCulture);
		static void RequireEndpoint(HttpRequestMessage request,HttpMethod method,string relative)
		{
			// The method and the full absolute URI must both match, so a wrong base address or
			// path fails the case.
			var expected=new Uri("https://markirovka.sandbox.crptech.ru/api/v3/true-api/"+relative);
			if(request.Method!=method || request.RequestUri!=expected)
			{
				throw new InvalidOperationException("CHZ_SANDBOX_PILOT_UNEXPECTED_ENDPOINT");
			}
		}
		// A GET returns a challenge carrying the given data. Any other request must be the sign-in
		// POST, which returns the given token with an expiry one hour ahead.
		Handler Authentication(string token,string data)=>new(request=>
		{
			if(request.Method==HttpMethod.Get)
			{
				RequireEndpoint(request,HttpMethod.Get,"auth/key");
				return new HttpResponseMessage(HttpStatusCode.OK){Content=JsonContent.Create(new {uuid=Guid.NewGuid(),data})};
			}
			RequireEndpoint(request,HttpMethod.Post,"auth/simpleSignIn");
			return new HttpResponseMessage(HttpStatusCode.OK){Content=JsonContent.Create(new {uuidToken=token,expireDate=Format(now.AddHours(1))})};
		});
		async Task CheckCase(
			string otherToken,
			bool firstStillActive,
			string expected,
			string[] expectedReadOrder)
		{
			var observedReads=new List<string?>();
			var signatures=new List<string>();
			using var first=TrueApiAuthenticationTransport.CreateSandboxPilot(Authentication("aaaaaaaa-bbbb-4ccc-8ddd-eeeeeeeeeeee","synthetic-first"));
			using var second=TrueApiAuthenticationTransport.CreateSandboxPilot(Authentication(otherToken,"synthetic-second"));
			using var mchd=TrueApiMchdTransport.CreateSandboxPilot(clock,new Handler(request=>
				{
					RequireEndpoint(request,HttpMethod.Post,"mrd/delegation/search");
					// Each read logs the Authorization parameter, which records the order in which
					// tokens reached the mchd endpoint.
					observedReads.Add(request.Headers.Authorization?.Parameter);
					// When firstStillActive is false, only the third read reports REVOKED. Reads
					// one and two stay ACTIVE, and the confirmation read fails.
					var active=firstStillActive || observedReads.Count!=3;
					return new HttpResponseMessage(HttpStatusCode.OK){Content=JsonContent.Create(new
					{
						results=new[]
						{
							new
							{
								// The INN and the date window are the same on every read, so
								// status is the only field that changes between reads.
								organisationInn="6671000000",
								status=active ? "ACTIVE" : "REVOKED",
								startDate=Format(now.AddDays(-1)),
								endDate=Format(now.AddHours(2))
							}
						}
					})};
				}));
			var actual=await ChzSandboxPilot.CheckAsync(first,second,mchd,"6671000000",challenge=>
				{
					signatures.Add(challenge);
					// Signing records each challenge in order and returns one fixed value, so the
					// case can check that "synthetic-first" is signed before "synthetic-second".
					return "QUJDRA==";
				},clock,CancellationToken.None);
			Assert(actual==expected && observedReads.SequenceEqual(expectedReadOrder) && signatures.SequenceEqual(["synthetic-first","synthetic-second"]),expected);
		}

		await CheckCase(
			"bbbbbbbb-bbbb-4ccc-8ddd-eeeeeeeeeeee",true,"SANDBOX_SESSIONS_COEXIST",
			["aaaaaaaa-bbbb-4ccc-8ddd-eeeeeeeeeeee","bbbbbbbb-bbbb-4ccc-8ddd-eeeeeeeeeeee","aaaaaaaa-bbbb-4ccc-8ddd-eeeeeeeeeeee"]);
		// Both sessions get the same token, so CheckAsync stops after two reads and never makes
		// the confirmation read.
		await CheckCase(
			"aaaaaaaa-bbbb-4ccc-8ddd-eeeeeeeeeeee",true,"SANDBOX_TOKENS_NOT_DISTINCT",
			["aaaaaaaa-bbbb-4ccc-8ddd-eeeeeeeeeeee","aaaaaaaa-bbbb-4ccc-8ddd-eeeeeeeeeeee"]);
		await CheckCase(
			"bbbbbbbb-bbbb-4ccc-8ddd-eeeeeeeeeeee",false,"SANDBOX_FIRST_SESSION_NOT_CONFIRMED",
			["aaaaaaaa-bbbb-4ccc-8ddd-eeeeeeeeeeee","bbbbbbbb-bbbb-4ccc-8ddd-eeeeeeeeeeee","aaaaaaaa-bbbb-4ccc-8ddd-eeeeeeeeeeee"]);

		// Enabled is true while the base address is the sandbox address. The handler throws if
		// anything is dispatched, so reaching the network fails the test.
		using var production=TrueApiAuthenticationTransport.CreateForSelfTest(
			new Handler(_=>throw new InvalidOperationException("Unexpected network dispatch")),
			new TrueApiAuthenticationTransportOptions{Enabled=true,BaseAddress=ChzSandboxPilot.BaseAddress});
		try
		{
			await production.GetChallengeAsync();
			Assert(false,"production_rejects_sandbox_override");
		}
		catch(TrueApiAuthenticationException exception)
		{
			// Passing requires both the configuration error code and a flag showing no upstream
			// request was sent.
			Assert(exception.SafeCode=="TRUE_API_AUTH_TRANSPORT_CONFIGURATION_INVALID" && !exception.UpstreamRequestSent,"production_rejects_sandbox_override");
		}
		return checks;
	}
}
