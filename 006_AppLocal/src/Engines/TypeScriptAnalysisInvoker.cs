/*
 * Runs a Node.js analysis script on a source path and repository root, then turns the JSON string
 * it returns into a FrontendCallGraph.
 */
using App.Local.Engines;
using Jering.Javascript.NodeJS;

using System.Text.Json;

namespace App.Local.Engines;

public static class TypeScriptAnalysisInvoker
{
    public static async Task<FrontendCallGraph?> RunFrontendAnalysisAsync(string srcPath, string repoRoot)
    {
        string jsonResult = await StaticNodeJSService.InvokeFromFileAsync<string>("../../Javascript/analyze.js", args: new object[] { srcPath, repoRoot });
        // Returns null only when the script's output is the JSON literal null; malformed JSON
        // throws a JsonException.
        return JsonSerializer.Deserialize<FrontendCallGraph>(jsonResult);
    }
}
