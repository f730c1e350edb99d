/*
 * Runs two tracer programs as separate dotnet processes and checks the JSON traces they produce
 * for small C# programs. Run finds a tracer's built dll, feeds text to its standard input and
 * returns its standard output. TraceFile drives tracer 001, which takes a source path and writes
 * its trace to a JSON file next to that source. Tracer 002 reads source from stdin and prints its
 * JSON trace.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

public class TracerTests
{
    // Test output is bin/<Configuration>/net10.0 below tests/; the programs sit below the repository root.
    static readonly DirectoryInfo Output = new DirectoryInfo(AppContext.BaseDirectory);
    /// <summary>
    /// Each Parent climbs one level above net10.0: configuration, bin, tests, then the repository
    /// root.
    /// </summary>
    static readonly string Root = Output.Parent!.Parent!.Parent!.Parent!.FullName;

    static string Run(string part, string args, string stdin)
    {
        // Reuses the test build's own configuration and framework folder names, so a Release run
        // loads 001_CsharpTracer/src/bin/Release/net10.0/CsharpTracer001.dll.
        var dll = Path.Combine(Root, $"{part}_CsharpTracer/src/bin", Output.Parent!.Name, Output.Name, $"CsharpTracer{part}.dll");
        var start = new ProcessStartInfo("dotnet", $"\"{dll}\" {args}") { RedirectStandardInput = true, RedirectStandardOutput = true };
        // A culture with a decimal comma, which the traces must not follow.
        start.Environment["LC_ALL"] = "de_DE.UTF-8";
        using var process = Process.Start(start)!;
        process.StandardInput.Write(stdin);
        // Closing stdin gives the tracer end of input, so one reading its source from stdin stops
        // there.
        process.StandardInput.Close();
        // Reading stdout to the end before WaitForExit keeps a full output pipe from stalling the
        // child while the test waits.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    static JsonElement[] TraceFile(string code)
    {
        // A fresh GUID-named temp directory keeps each run's prog.cs and prog_trace.json apart
        // from other runs.
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".cs"));
        var file = Path.Combine(dir.FullName, "prog.cs");
        File.WriteAllText(file, code);
        Run("001", $"\"{file}\"", "");
        // The tracer's printed output is ignored here; the trace comes from prog_trace.json beside
        // prog.cs, whose root is an array of entries.
        return JsonDocument.Parse(File.ReadAllText(Path.Combine(dir.FullName, "prog_trace.json"))).RootElement.EnumerateArray().ToArray();
    }

    [Fact]
    public void FileTracerRecordsEachStatementWithLinesAndOutput()
    {
        var trace = TraceFile("using System;\nclass Counter\n{\n    public int N;\n    public void Inc() { int d = 1; N += d; }\n}\nint x = 2;\nvar c = new Counter();\nc.Inc();\nif (x > 1)\n{\n    Console.WriteLine(x * 3);\n}\nConsole.WriteLine(c.N);\n");
        Assert.Equal(new[] { 14, 15, 16, 11, 11, 17, 19, 21 }, trace.Select(e => e.GetProperty("line").GetInt32()));
        Assert.Equal("Main", trace[0].GetProperty("call_stack")[0].GetProperty("function_name").GetString());
        // An entry's stdout holds output from before its statement: entry 6, the x * 3 print, is
        // still empty, and entry 7 has "6\n" but not c.N.
        Assert.Equal("", trace[6].GetProperty("stdout").GetString());
        Assert.Equal("6\n", trace[7].GetProperty("stdout").GetString());
    }

    [Fact]
    public void FileTracerTracesTopLevelFunction()
    {
        var trace = TraceFile("using System;\nusing System.IO;\nusing System.Threading.Tasks;\nstatic Task<string> Double()\n{\n    int n = int.Parse(Console.ReadLine());\n    Console.WriteLine(n * 2);\n    return Task.FromResult(\"\");\n}\nabstract record Shape(int Sides);\nConsole.WriteLine(\"start\");\nawait Double(\"1\\n\");\nvar first = await Double(\"21\\n\");\nusing (var w = new StringWriter()) Console.WriteLine(first);\nConsole.WriteLine(\"end\");\n");
        Assert.Contains(trace, e => e.GetProperty("line").GetInt32() == 12);
        // "end" is absent because the last entry's stdout precedes its own statement; 42 is 21 * 2
        // and the final blank line comes from printing the empty first.
        Assert.Equal("start\n42\n\n", trace.Last().GetProperty("stdout").GetString());
    }

    [Fact]
    public void FileTracerReportsCompileError()
    {
        var entry = Assert.Single(TraceFile("int x = 2\n"));
        Assert.StartsWith("--- COMPILE ERROR ---", entry.GetProperty("stdout").GetString());
        // CS1002 is the compiler's "; expected" error for the missing semicolon.
        Assert.Contains("CS1002", entry.GetProperty("stdout").GetString());
    }

    [Fact]
    public void StdinTracerRecordsScopedLocalsHeapAndLastStep()
    {
        var output = Run("002", "", "using System;\nusing System.Collections.Generic;\nclass Program\n{\n    static void Main()\n    {\n        var list = new List<int> { 1 };\n        int total = 0;\n        for (int i = 0; i < 2; i++)\n        {\n            int x;\n            total += i;\n            x = i;\n        }\n        list.Add(5);\n        int y = total;\n        double half = y / 2.0, none = double.NaN;\n        Console.WriteLine(y);\n    }\n}\n");
        var steps = JsonDocument.Parse(output).RootElement.GetProperty("trace").EnumerateArray().ToArray();
        string Locals(JsonElement step) => string.Join(",", step.GetProperty("stack_to_render")[0].GetProperty("encoded_locals").EnumerateObject().Select(p => p.Name).OrderBy(n => n));
        string List(JsonElement step) => step.GetProperty("heap").GetProperty("1").GetRawText();
        Assert.Equal(new[] { 8, 11, 12, 13, 11, 12, 13, 9, 15, 16, 17, 18 }, steps.Select(s => s.GetProperty("line").GetInt32()));
        Assert.Equal("i,list,total", Locals(steps[1]));
        Assert.Equal("list,total", Locals(steps[7]));
        Assert.Equal("[\"LIST\",1]", List(steps[7]));
        Assert.Equal("[\"LIST\",1,5]", List(steps[8]));
        Assert.Equal("half,list,none,total,y", Locals(steps[11]));
        var last = steps[11].GetProperty("stack_to_render")[0].GetProperty("encoded_locals");
        // total = 0 + 1 = 1, so y = 1 and half = 1 / 2.0 = 0.5, written with a dot despite the
        // de_DE culture.
        Assert.Equal("0.5", last.GetProperty("half").GetRawText());
        // NaN is a JSON string because JSON numbers cannot hold NaN.
        Assert.Equal("NaN", last.GetProperty("none").GetString());
        // Unlike earlier steps, the last step's stdout already includes its own line's output.
        Assert.Equal("1\n", steps[11].GetProperty("stdout").GetString());
    }

    [Fact]
    public void StdinTracerReportsErrorAndIgnoresEmptyInput()
    {
        var error = Run("002", "", "class Program\n{\n    static void Main()\n    {\n        int x = 2\n    }\n}\n");
        Assert.StartsWith("{\"error\":\"Tracer Error: ", error);
        Assert.Contains("CS1002", error);
        // Empty input produces no output at all, not even an error object.
        Assert.Equal("", Run("002", "", ""));
    }
}
