// Stand-in for the companion service VELTAVEX.Sync.LocalService.exe, a separate program that the
// app finds running or launches (LocalServiceBootstrapper). It answers on https://localhost:18080
// with a self-signed certificate made at start, and keeps the HUB database in a SQLite file made
// from seed.sql when missing (setting HubDatabase, by default beside the service).
// HubService's SQL is SQL Server's dialect; only WITH (NOLOCK) and TOP n are rewritten.
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.ConfigureKestrel(k => k.ListenLocalhost(18080, o => o.UseHttps(CreateCertificate())));
var app = builder.Build();

string dbPath = Path.GetFullPath(app.Configuration["HubDatabase"] ?? Path.Combine(AppContext.BaseDirectory, "hub.db"));
string connectionString = new SqliteConnectionStringBuilder { DataSource = dbPath }.ToString();
if (!File.Exists(dbPath))
{
    using var seed = Open();
    using var command = seed.CreateCommand();
    command.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.sql"));
    command.ExecuteNonQuery();
}

// Health probe of LocalServiceBootstrapper.
app.MapPost("/clients", () => Results.Json(Query("SELECT Id, Name FROM Clients WHERE IsDeleted = 0 ORDER BY Name;")));

app.MapPost("/query", (SqlRequest request) =>
{
    try
    {
        return Results.Json(Query(ToSqlite(request.Sql)));
    }
    catch (SqliteException ex)
    {
        return Results.Text(ex.Message, statusCode: StatusCodes.Status400BadRequest);
    }
});

app.MapPost("/auth/login", (LoginRequest request) =>
{
    var rows = Query("SELECT Id, Username, PasswordHash FROM Users WHERE Username = $username;", ("$username", request.Username ?? ""));
    string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(request.Password ?? "")));
    if (rows.Count == 0 || !string.Equals(rows[0]["PasswordHash"], hash, StringComparison.OrdinalIgnoreCase))
        return Results.Json(new { Success = false, Message = "Invalid user name or password." });
    return Results.Json(new { Success = true, UserId = int.Parse(rows[0]["Id"]!), Username = rows[0]["Username"] });
});

app.Run();

SqliteConnection Open()
{
    var connection = new SqliteConnection(connectionString);
    connection.Open();
    return connection;
}

// Runs one statement and returns its rows, every value as text.
List<Dictionary<string, string?>> Query(string sql, params (string Name, object Value)[] parameters)
{
    using var connection = Open();
    using var command = connection.CreateCommand();
    command.CommandText = sql;
    foreach (var (name, value) in parameters)
        command.Parameters.AddWithValue(name, value);
    var rows = new List<Dictionary<string, string?>>();
    using var reader = command.ExecuteReader();
    while (reader.Read())
    {
        var row = new Dictionary<string, string?>();
        for (int i = 0; i < reader.FieldCount; i++)
            row[reader.GetName(i)] = reader.IsDBNull(i) ? null : Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture);
        rows.Add(row);
    }
    return rows;
}

static string ToSqlite(string sql)
{
    sql = Regex.Replace(sql, @"\s*WITH\s*\(\s*NOLOCK\s*\)", "", RegexOptions.IgnoreCase);
    var top = Regex.Match(sql, @"\bTOP\s+(\d+)\s+", RegexOptions.IgnoreCase);
    if (top.Success)
        sql = sql.Remove(top.Index, top.Length).TrimEnd().TrimEnd(';') + " LIMIT " + top.Groups[1].Value + ";";
    return sql;
}

static X509Certificate2 CreateCertificate()
{
    using var key = RSA.Create(2048);
    var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var san = new SubjectAlternativeNameBuilder();
    san.AddDnsName("localhost");
    request.CertificateExtensions.Add(san.Build());
    using var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
    return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
}

record SqlRequest(string Sql);
record LoginRequest(string? Username, string? Password);
