/*
 * Runs a command-line pilot that signs in twice to the sandbox True API with one Windows
 * certificate and checks that both sessions are usable at the same time. RunCommandAsync validates
 * the arguments, finds the certificate and builds two authentication transports plus one mchd
 * transport. CheckAsync then drives the order of calls. Each session is authenticated and checked
 * with mchd in turn, the two tokens must differ, and the first session is checked again after the
 * second exists. Every outcome, including mapped exceptions, is printed as one JSON line by Write,
 * and exit code 0 means only SANDBOX_SESSIONS_COEXIST.
 */
using JalvaRa.Workstation.Agent.Services;
using System.Security.Cryptography.X509Certificates;

namespace JalvaRa.Workstation.Agent.Services;

internal static class ChzSandboxPilot
{
	internal const string Command = "--chz-sandbox-pilot";
	internal static readonly Uri BaseAddress = new("https://markirovka.sandbox.crptech.ru/api/v3/true-api/");

	internal static async Task<int> RunCommandAsync(string[]? args)
	{
		// The pattern rejects a null array and any count other than three, so args[1] is the
		// certificate fingerprint and args[2] is the INN.
		if(args is not {Length:3} || args[0]!=Command || !IsValidInput(args[1],args[2]))
		{
			return Write(false,"SANDBOX_PILOT_ARGUMENTS_REQUIRED");
		}
		if(!OperatingSystem.IsWindows())
		{
			return Write(false,"CHZ_SCHEDULE_WINDOWS_REQUIRED");
		}
		try
		{
			var clock=TimeProvider.System;
			using var certificate=WindowsScheduledChzSigner.FindCertificate(args[1],clock.GetUtcNow());
			// Two separate transports give each sign-in its own challenge and token. Null is
			// passed where the self-test supplies an in-memory handler.
			using var first=TrueApiAuthenticationTransport.CreateSandboxPilot(null);
			using var second=TrueApiAuthenticationTransport.CreateSandboxPilot(null);
			using var mchd=TrueApiMchdTransport.CreateSandboxPilot(clock,null);
			// One four-minute limit covers every call, and its cancellation is reported below as
			// SANDBOX_PILOT_TIMEOUT.
			using var timeout=new CancellationTokenSource(TimeSpan.FromMinutes(4));
			var result=await CheckAsync(first,second,mchd,args[2],challenge=>
				{
					if(!OperatingSystem.IsWindows())
					{
						throw new AgentStateException("CHZ_SCHEDULE_WINDOWS_REQUIRED",409,false,false,0);
					}
					return WindowsScheduledChzSigner.Sign(certificate,challenge);
				},clock,timeout.Token);
			// Every other result code from CheckAsync is still a normal return, printed with
			// success false and exit code 1.
			return Write(result=="SANDBOX_SESSIONS_COEXIST",result);
		}
		catch(AgentStateException exception)
		{
			return Write(false,exception.Code);
		}
		catch(TrueApiAuthenticationException exception)
		{
			return Write(false,exception.SafeCode);
		}
		catch(TrueApiMchdException exception)
		{
			return Write(false,exception.SafeCode);
		}
		catch(System.Security.Cryptography.CryptographicException)
		{
			return Write(false,"CHZ_SCHEDULE_CERTIFICATE_UNAVAILABLE");
		}
		catch(OperationCanceledException)
		{
			return Write(false,"SANDBOX_PILOT_TIMEOUT");
		}
	}

	/// <summary>
	/// For example, 64 'a' characters with "6671000000" pass, but an 11-digit INN or a fingerprint
	/// containing 'g' fails.
	/// </summary>
	internal static bool IsValidInput(string fingerprint,string inn)=>fingerprint.Length==64 && fingerprint.All(char.IsAsciiHexDigit) && inn.Length is 10 or 12 && inn.All(char.IsAsciiDigit);

	internal static async Task<string> CheckAsync(
		ITrueApiAuthenticationTransport first,
		ITrueApiAuthenticationTransport second,
		TrueApiMchdTransport mchd,
		string inn,
		Func<string,string> sign,
		TimeProvider clock,
		CancellationToken ct)
	{
		// Cancellation is checked again between fetching and signing because the sign delegate
		// takes no token.
		async Task<TrueApiAuthenticationResult> authenticateAsync(ITrueApiAuthenticationTransport auth)
		{
			var challenge=await auth.GetChallengeAsync(ct);
			ct.ThrowIfCancellationRequested();
			var signature=sign(challenge.Data);
			return await auth.CompleteAsync(challenge,signature,inn,ct);
		}
		// The using keeps the first session alive until the method returns, so it can be checked
		// again after the second sign-in.
		using var original=await authenticateAsync(first);
		var firstObservation=await mchd.CheckCurrentSignerAsync(original,inn,ct);
		if(!firstObservation.IsCurrentlyActive(clock.GetUtcNow()))
		{
			return "SANDBOX_FIRST_MCHD_NOT_ACTIVE";
		}
		using var additional=await authenticateAsync(second);
		var secondObservation=await mchd.CheckCurrentSignerAsync(additional,inn,ct);
		if(!secondObservation.IsCurrentlyActive(clock.GetUtcNow()))
		{
			return "SANDBOX_SECOND_MCHD_NOT_ACTIVE";
		}
		// Tokens are compared only after both sessions passed their mchd check, so a repeated
		// token is reported here rather than earlier.
		if(!AreDistinct(original,additional))
		{
			return "SANDBOX_TOKENS_NOT_DISTINCT";
		}
		// The original token is read again so that a second sign-in that ends the first session
		// yields SANDBOX_FIRST_SESSION_NOT_CONFIRMED.
		var confirmation=await mchd.CheckCurrentSignerAsync(original,inn,ct);
		return confirmation.IsCurrentlyActive(clock.GetUtcNow()) ? "SANDBOX_SESSIONS_COEXIST" : "SANDBOX_FIRST_SESSION_NOT_CONFIRMED";
	}

	/// <summary>
	/// Returns true when the token bytes differ. The nested finally blocks zero each copy even if
	/// the second copy or the comparison throws.
	/// </summary>
	private static bool AreDistinct(TrueApiAuthenticationResult left,TrueApiAuthenticationResult right)
	{
		var first=left.Token.CopyForTrustedTransport();
		try
		{
			var second=right.Token.CopyForTrustedTransport();
			try
			{
				return !System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(first,second);
			}
			finally
			{
				System.Security.Cryptography.CryptographicOperations.ZeroMemory(second);
			}
		}
		finally
		{
			System.Security.Cryptography.CryptographicOperations.ZeroMemory(first);
		}
	}

	/// <summary>
	/// The environment, accepted, durable and revoked fields are fixed, so only success and code
	/// vary between outputs.
	/// </summary>
	private static int Write(bool success,string code)
	{
		Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(new
		{
			success,code,environment="chz-sandbox",accepted=false,durable=false,revoked=false
		}));
		return success ? 0 : 1;
	}
}
