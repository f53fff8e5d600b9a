// Stand-in for the product's Gitea server: its git remotes over git's smart HTTP protocol at
// /git/{owner}/{repo}.git/..., served from the bare repositories under GitRemotes.Root by `git http-backend`,
// behind HTTP basic auth with the user's Gitea username and the git password last set through
// UserManager.ResetUserGitPasswordAsync.
using System.Diagnostics;
using System.Text;
using Microsoft.AspNetCore.Http.Features;

namespace CloudStandIn;

public static partial class StandInRoutes
{
    static partial void MapGit(WebApplication app, CloudStore store)
    {
        var configuredRoot = app.Configuration["CloudStandIn:GitRoot"];
        if (!string.IsNullOrWhiteSpace(configuredRoot))
            GitRemotes.Root = Path.GetFullPath(configuredRoot);
        else // The default folder belongs to this run, as the data in memory does.
            app.Lifetime.ApplicationStopped.Register(() =>
            {
                try { if (Directory.Exists(GitRemotes.Root)) Directory.Delete(GitRemotes.Root, recursive: true); }
                catch (IOException) { }
            });
        Directory.CreateDirectory(GitRemotes.Root);

        app.Map("/git/{owner}/{repo}/{**rest}", async (HttpContext context, string owner, string repo, string? rest) =>
        {
            var gitUser = AuthenticatedGitUser(context.Request.Headers.Authorization.ToString(), store);
            if (gitUser is null)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                context.Response.Headers.WWWAuthenticate = "Basic realm=\"Gitea\"";
                return;
            }

            var name = repo.EndsWith(".git", StringComparison.Ordinal) ? repo[..^4] : repo;
            if (!GitRemotes.Exists(owner, name))
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }

            context.Features.Get<IHttpMaxRequestBodySizeFeature>()!.MaxRequestBodySize = null;
            await RunHttpBackend(context, $"/{owner}/{name}.git/{rest}", gitUser);
        });
    }

    // The Gitea username whose stored git password the basic auth header carries, or null.
    private static string? AuthenticatedGitUser(string authorization, CloudStore store)
    {
        if (!authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            return null;
        string decoded;
        try { decoded = Encoding.UTF8.GetString(Convert.FromBase64String(authorization[6..].Trim())); }
        catch (FormatException) { return null; }
        var colon = decoded.IndexOf(':');
        if (colon < 0)
            return null;
        var user = store.Find("Users", "GiteaUsername", decoded[..colon]);
        var password = user?["GitPassword"]?.ToString();
        return !string.IsNullOrEmpty(password) && password == decoded[(colon + 1)..] ? user!["GiteaUsername"]!.ToString() : null;
    }

    // git http-backend as a CGI program: the request goes in through its environment and stdin, its stdout is
    // CGI headers, a blank line, then the body.
    private static async Task RunHttpBackend(HttpContext context, string pathInfo, string remoteUser)
    {
        var request = context.Request;
        var start = new ProcessStartInfo("git", ["http-backend"])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.Environment["GIT_PROJECT_ROOT"] = GitRemotes.Root;
        start.Environment["GIT_HTTP_EXPORT_ALL"] = "1";
        start.Environment["PATH_INFO"] = pathInfo;
        start.Environment["REQUEST_METHOD"] = request.Method;
        start.Environment["QUERY_STRING"] = request.QueryString.HasValue ? request.QueryString.Value![1..] : string.Empty;
        start.Environment["CONTENT_TYPE"] = request.ContentType ?? string.Empty;
        if (request.ContentLength is { } length)
            start.Environment["CONTENT_LENGTH"] = length.ToString();
        start.Environment["REMOTE_USER"] = remoteUser;
        start.Environment["REMOTE_ADDR"] = context.Connection.RemoteIpAddress?.ToString() ?? "127.0.0.1";
        start.Environment["HTTP_CONTENT_ENCODING"] = request.Headers.ContentEncoding.ToString();
        start.Environment["HTTP_GIT_PROTOCOL"] = request.Headers["Git-Protocol"].ToString();

        using var git = Process.Start(start)!;
        var stderr = git.StandardError.ReadToEndAsync();
        var input = Task.Run(async () =>
        {
            try { await request.Body.CopyToAsync(git.StandardInput.BaseStream); }
            catch (IOException) { } // git stopped reading: its answer says why
            finally { git.StandardInput.Close(); }
        });

        var output = git.StandardOutput.BaseStream;
        string? line;
        while (!string.IsNullOrEmpty(line = await ReadHeaderLine(output)))
        {
            var colon = line.IndexOf(':');
            if (colon < 0)
                continue;
            var (header, value) = (line[..colon].Trim(), line[(colon + 1)..].Trim());
            if (header.Equals("Status", StringComparison.OrdinalIgnoreCase))
                context.Response.StatusCode = int.Parse(value.Split(' ')[0]);
            else
                context.Response.Headers[header] = value;
        }

        await output.CopyToAsync(context.Response.Body);
        await input;
        await git.WaitForExitAsync();
        var errors = await stderr;
        if (git.ExitCode != 0 || errors.Length > 0)
            context.RequestServices.GetRequiredService<ILogger<CloudStore>>()
                .LogWarning("git http-backend {Path} exited {Code}: {Errors}", pathInfo, git.ExitCode, errors.Trim());
    }

    // One CGI header line (ending in LF or CRLF) read byte by byte, so the body after the headers stays in the stream.
    private static async Task<string?> ReadHeaderLine(Stream stream)
    {
        var bytes = new List<byte>();
        var one = new byte[1];
        while (await stream.ReadAsync(one) == 1)
        {
            if (one[0] == '\n')
                return Encoding.ASCII.GetString(bytes.ToArray()).TrimEnd('\r');
            bytes.Add(one[0]);
        }
        return bytes.Count > 0 ? Encoding.ASCII.GetString(bytes.ToArray()) : null;
    }
}
