/*
 * Runs the SDK end to end: both HTTP clients point at reserved .invalid hosts. The example signs
 * in, then verifies access, printing the result and the connection state after each step.
 */
using CynoRia;
using CynoRia.Model;
using LoginServer;

// Both servers are the stand-in that refuses every request (stubs/LoginServer).
var server = new RefusingLoginServerHandler();
var configuration = new CynoRiaConfiguration(
    appId: 42,
    appName: "BankingBrowser",
    clientId: "banking-browser",
    clientSecret: "example-secret",
    maxRetry: 3,
    authHttpClient: new HttpClient(server) { BaseAddress = new Uri("http://login.invalid/token/") },
    licenseHttpClient: new HttpClient(server) { BaseAddress = new Uri("http://license.invalid/licenses/") });

// The login file goes into a CynoRiaExample folder under the temp path.
string loginFolder = Path.Combine(Path.GetTempPath(), "CynoRiaExample");
var manager = new CynoRiaManager(configuration, loginFolder);

var loginResult = await manager.LoginAsync("user@example.com", "password");
Console.WriteLine($"LoginResult: {loginResult}");
Console.WriteLine($"ConnectionState: {manager.ConnectionState}");

bool hasAccess = await manager.VerifyAccessAsync();
Console.WriteLine($"Access verified: {hasAccess}");
Console.WriteLine($"ConnectionState: {manager.ConnectionState}");
