using System.IO;
using System.Text;
using System.Text.Json;

namespace ResourceRadar.Tests.Codex;

// A temp home folder with ~/.codex/auth.json written the way the Codex CLI writes it.
internal sealed class CodexTestHome : IDisposable
{
    public CodexTestHome()
    {
        Root = Directory.CreateTempSubdirectory("rr-codex-").FullName;
        CodexRoot = Directory.CreateDirectory(Path.Combine(Root, ".codex")).FullName;
    }

    public string Root { get; }

    public string CodexRoot { get; }

    public string AuthFilePath => Path.Combine(CodexRoot, "auth.json");

    public void WriteAuth(DateTime accessTokenExpiresUtc, string refreshToken = "refresh-1", string accountId = "acct-1")
    {
        var auth = new
        {
            auth_mode = "chatgpt",
            OPENAI_API_KEY = (string?)null,
            tokens = new
            {
                access_token = Jwt(new { exp = new DateTimeOffset(accessTokenExpiresUtc).ToUnixTimeSeconds() }),
                refresh_token = refreshToken,
                account_id = accountId,
                id_token = Jwt(new { email = "dev@example.com" }),
            },
            last_refresh = "2026-01-02T03:04:05Z",
        };
        File.WriteAllText(AuthFilePath, JsonSerializer.Serialize(auth));
    }

    public static string Jwt(object claims)
    {
        static string Part(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return Part("{\"alg\":\"none\"}") + "." + Part(JsonSerializer.Serialize(claims)) + ".sig";
    }

    public void Dispose()
    {
        Directory.Delete(Root, recursive: true);
    }
}
