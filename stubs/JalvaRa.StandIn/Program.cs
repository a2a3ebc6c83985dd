// Stand-in for the VELRINIX backend (https://primary.server.example/) and the True API
// (https://markirovka.crpt.ru/, https://markirovka.sandbox.crptech.ru/): neither can be reached here.
// One process, routed by the Host header, on https://127.0.0.1:443; the names reach it through /etc/hosts.
// The certificate comes from Kestrel's own settings, which stubs/with-stand-ins.sh passes as
// Kestrel__Certificates__Default__Path and Kestrel__Certificates__Default__KeyPath (PEM files).
// In-memory state only. Endpoints under /admin/ are for tests and operators.
using JalvaRa.StandIn;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls("https://127.0.0.1:443");
var app = builder.Build();

var velrinix = app.MapGroup("").RequireHost("primary.server.example");
var pairing = new VelrinixPairing();
pairing.Map(velrinix);
new VelrinixWithdrawals(pairing).Map(velrinix);
new VelrinixChzJobs(pairing).Map(velrinix);
var chzFixture = new ChzCertificateFixture();
new VelrinixChzAgent(pairing, chzFixture).Map(velrinix);
var trueApi = app.MapGroup("").RequireHost("markirovka.crpt.ru");
var trueApiAuth = new TrueApiAuth(chzFixture);
trueApiAuth.Map(trueApi);
new TrueApiDocuments().Map(trueApi);
new TrueApiCises(trueApiAuth).Map(trueApi);
new TrueApiAuth(chzFixture).Map(app.MapGroup("").RequireHost("markirovka.sandbox.crptech.ru"));

app.Run();
