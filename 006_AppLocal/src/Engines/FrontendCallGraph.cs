/*
 * Data shapes for a frontend call graph: files contain functions, functions contain the calls they
 * make, and each call carries a callee, an optional import source and a position.
 */
namespace App.Local.Engines;

public class FrontendCallGraph
{
    /// <summary>
    /// These lowercase property names must match the JSON keys exactly, because the deserializer
    /// that fills them uses the default case-sensitive matching.
    /// </summary>
    public List<FrontendFile> files { get; set; }
}

public class FrontendFile
{
    public string file { get; set; }
    public string? description { get; set; }
    public List<FrontendFunction> functions { get; set; }
}

public class FrontendFunction
{
    public string name { get; set; }
    public string? description { get; set; }
    public List<FrontendCall> calls { get; set; }
}

public class FrontendCall
{
    public string callee { get; set; }
    public string? importSource { get; set; }
    public Location location { get; set; }
}

public class Location
{
    public int line { get; set; }
    public int character { get; set; }
}
