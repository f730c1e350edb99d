/*
 * Turns the C# file named by the first argument into a traced run. It sorts source lines into
 * usings, type definitions and main-body lines, and wraps them in a generated `Program` class with
 * an async `Main`. It then rewrites every block so that each statement is preceded by a `LogState`
 * call carrying its line number. The result is compiled to an in-memory DLL, loaded, and its
 * `Main` invoked. A JSON file beside the input receives either the serialized `_trace` list or a
 * single entry holding the errors and the generated code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using System.Text.Json;

namespace CsharpTracer
{
    public class Program
    {
        /// <summary>
        /// Object snapshots keyed by numeric id; `LogState` copies it with string keys so each
        /// trace entry serializes as a JSON object.
        /// </summary>
        public static Dictionary<long, object?> _heap = new();
        /// <summary>
        /// Uses reference equality so two distinct objects that compare equal by value still map to
        /// separate ids.
        /// </summary>
        public static Dictionary<object, long> _objectIds = new(ReferenceEqualityComparer.Instance);
        public static List<object?> _trace = new();
        public static StringWriter _stdout = new StringWriter();
        /// <summary>
        /// Appends one step entry. Only the names of `locals` are recorded, not their values, and
        /// `stdout` is the whole text written so far rather than the output of this step.
        /// </summary>
        public static void LogState(int line, string func, Dictionary<string, object?> locals)
        {
            _trace.Add(new
            {
                line = line,
                call_stack = new[] { new { function_name = func } },
                stack_to_render = locals.Keys.ToList(),
                ordered_globals = new List<string>(),
                heap = _heap.ToDictionary(k => k.Key.ToString(), k => k.Value),
                stdout = _stdout.ToString()
            });
        }

        private class StrictScopeRewriter : CSharpSyntaxRewriter
        {
            public override Microsoft.CodeAnalysis.SyntaxNode VisitBlock(Microsoft.CodeAnalysis.CSharp.Syntax.BlockSyntax node)
            {
                // Visits children first, so nested blocks are already rewritten before this
                // block's statement list is rebuilt.
                var b = (Microsoft.CodeAnalysis.CSharp.Syntax.BlockSyntax)base.VisitBlock(node)!;

                var statements = new List<Microsoft.CodeAnalysis.CSharp.Syntax.StatementSyntax>();

                foreach (var s in b.Statements)
                {
                    // Roslyn lines are zero-based, hence +1. The number is a position in the
                    // generated wrapper text, not in the input file, so it is read from the
                    // original statement: a rewritten nested block is detached from that text.
                    int lineNum = node.Statements[b.Statements.IndexOf(s)].GetLocation().GetLineSpan().StartLinePosition.Line + 1;

                    // We savagely inject LogState right before every single statement
                    var logStmt = SyntaxFactory.ParseStatement($"Program.LogState({lineNum}, \"Main\", new System.Collections.Generic.Dictionary<string, object> {{}});\n");

                    // The log call goes before its statement, so each entry marks a line about to
                    // run. The doubled braces in the interpolated string produce an empty `{}`
                    // initializer.
                    statements.Add(logStmt);
                    statements.Add(s);
                }

                return b.WithStatements(SyntaxFactory.List(statements));
            }
        }

        private static void Main(string[] args)
        {
            // A missing argument throws here, before anything is written.
            var code = File.ReadAllText(args[0]);

            // 1. Split into usings, classes (global scope), and main body
            var usings = new List<string>();
            var globals = new List<string>();
            // Splitting only on '\n' leaves any '\r' at the end of each line, which `TrimStart`
            // does not remove.
            var lines = code.Split('\n');
            var bodyLines = new List<string>();

            // Net count of '{' minus '}' across the type definition currently being copied.
            int braceBalance = 0;
            bool inGlobal = false;

            foreach (var line in lines)
            {
                var t = line.TrimStart();
                // Every using directive lands here, wherever it appears in the file; a using
                // statement or declaration stays where it is.
                if (Regex.IsMatch(t, @"^using\s+(?:static\s+)?[\w.]+\s*(?:=[^;]*)?;")) { usings.Add(line); continue; }

                // Attribute global class, struct, and enum definitions
                bool isTypeDefinition = Regex.IsMatch(t, @"^(?:(?:public|internal|static|abstract|sealed|partial|readonly)\s+)*(?:class|struct|enum|interface|record)\s+(?!Program\b)");
                // The header line starts the type and its braces count at once. For example,
                // "class A {" gives balance 1, and a later line "}" brings it back to 0, which
                // ends the copy. A header that closes itself, such as "class A { }" or
                // "record P(int X);", ends it at once.
                if (isTypeDefinition)
                {
                    globals.Add(line);
                    braceBalance += line.Count(c => c == '{') - line.Count(c => c == '}');
                    inGlobal = braceBalance > 0 || !t.Contains('{') && !t.TrimEnd().EndsWith(";");
                    continue;
                }

                if (inGlobal)
                {
                    globals.Add(line);
                    braceBalance += line.Count(c => c == '{') - line.Count(c => c == '}');
                    // A header with no brace leaves the balance at 0, but the check only runs on
                    // following lines, so the next "{" raises it to 1 before it is tested.
                    if (braceBalance <= 0) inGlobal = false;
                    continue;
                }

                // Expose top-level functions as callable locals (so we can trace them!)
                var m = Regex.Match(t, @"^(?:public\s+|private\s+|static\s+)*(?!(?:return|await|new|else|throw)\b)[\w<>\[\]]+\s+(\w+)\s*\(");
                if (m.Success)
                {
                    var funcName = m.Groups[1].Value;
                    if (funcName != "Main" && funcName != "LogState")
                    {
                        // Emits a local delegate of the same name. It feeds `input` to
                        // `Console.In`, captures `Console.Out`, reflects for a non-public static
                        // parameterless method of that name on `Program`, awaits it as
                        // `Task<string>` and returns the captured text.
                        bodyLines.Add($"System.Func<string, Task<string>> {funcName} = async (input) => {{ Console.SetIn(new StringReader(input)); var sw = new System.IO.StringWriter(); var oldOut = Console.Out; Console.SetOut(sw); await (Task<string>)typeof(Program).GetMethod(\"{funcName}\", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.Invoke(null, null)!; Console.SetOut(oldOut); return sw.ToString(); }};");
                    }
                    // The header and its body are copied beside the type definitions, where the
                    // delegate above finds the method.
                    globals.Add(line);
                    braceBalance += line.Count(c => c == '{') - line.Count(c => c == '}');
                    inGlobal = braceBalance > 0 || !t.Contains('{') && !t.TrimEnd().EndsWith(";");
                    continue; // Don't put function definition in Main!
                }

                // Everything else goes to global Main scope
                bodyLines.Add(line);
            }

            // The generated `Program` redeclares the static fields, and adds a `LogState` that hands
            // on to the host's, so that the injected `Program.LogState(...)` calls compile against it.
            var wrapped = string.Join("\n", usings) + "\n";
            wrapped += "public class Program {\n";
            wrapped += "public static System.Collections.Generic.Dictionary<long, object> _heap = new();\n";
            wrapped += "public static System.Collections.Generic.Dictionary<object, long> _objectIds = new();\n";
            wrapped += "public static System.Collections.Generic.List<object> _trace = new();\n";
            wrapped += "public static System.IO.StringWriter _stdout = new System.IO.StringWriter();\n";
            wrapped += "public static void LogState(int line, string func, System.Collections.Generic.Dictionary<string, object> locals) => CsharpTracer.Program.LogState(line, func, locals);\n";

            // Put global type definitions back inside Program class! They have natural, strict closure access
            wrapped += string.Join("\n", globals) + "\n";
            // `Main` is async and returns `Task`, so body lines may use `await`. The host later
            // waits on that task.
            wrapped += "public static async System.Threading.Tasks.Task Main() {\n";
            wrapped += string.Join("\n", bodyLines) + "\n";
            wrapped += "}\n} // End Program\n";

            // Provide shadow types for out-of-scope classes!
            wrapped += "public class Rectangle { public static long instance_count = 0; }";
            wrapped += "public class Particle { public static double gravity = -9.81; }";
            wrapped += "public class InventoryItem { public static int total_items_created = 0; }";

            // 2. Parse and inject LogState!
            var tree = Microsoft.CodeAnalysis.CSharp.CSharpSyntaxTree.ParseText(wrapped);
            var root = tree.GetRoot();

            // Every block is rewritten, including method bodies in copied types and the delegate
            // bodies. The `LogState` stub has an expression body, so nothing is injected into it.
            root = new StrictScopeRewriter().Visit(root);

            // Full-string output keeps trivia, so the text reparsed below has the same line layout
            // the line numbers were taken from.
            var finalCode = root.ToFullString();

            // CSharpScript.EvaluateAsync skips static variables and Main body.
            // We bypass Roslyn Scripting logic and physically compile the rewritten tree into an Assembly!
            Task.Run(() =>
            {
                try
                {
                    var finalTree = Microsoft.CodeAnalysis.CSharp.CSharpSyntaxTree.ParseText(finalCode);
                    var references = new List<Microsoft.CodeAnalysis.MetadataReference>();

                    // Offers every DLL in the runtime directory as a reference. Files that cannot
                    // be read as metadata throw and are skipped by the empty catch.
                    foreach (var assemblyPath in Directory.GetFiles(System.Runtime.InteropServices.RuntimeEnvironment.GetRuntimeDirectory(), "*.dll"))
                    {
                        try { references.Add(Microsoft.CodeAnalysis.MetadataReference.CreateFromFile(assemblyPath)); } catch { }
                    }
                    references.Add(Microsoft.CodeAnalysis.MetadataReference.CreateFromFile(typeof(Program).Assembly.Location));

                    var compilation = Microsoft.CodeAnalysis.CSharp.CSharpCompilation.Create(
                        "TraceAssembly",
                        new[] { finalTree },
                        references,
                        new Microsoft.CodeAnalysis.CSharp.CSharpCompilationOptions(Microsoft.CodeAnalysis.OutputKind.DynamicallyLinkedLibrary, allowUnsafe: true, optimizationLevel: Microsoft.CodeAnalysis.OptimizationLevel.Debug)
                    );

                    using var ms = new MemoryStream();
                    var result = compilation.Emit(ms);

                    if (!result.Success)
                    {
                        // Only Error-severity diagnostics are joined; warnings are left out.
                        var fatal = string.Join("\n", result.Diagnostics.Where(d => d.Severity == Microsoft.CodeAnalysis.DiagnosticSeverity.Error).Select(d => d.ToString()));
                        // The extension is dropped from the file name alone. For example, "demo.cs"
                        // becomes "demo_trace.json".
                        var errorTracePath = Path.ChangeExtension(args[0], null) + "_trace.json";
                        // The entry has the same shape as a `LogState` entry, so a consumer reads
                        // failures the same way as steps.
                        File.WriteAllText(errorTracePath, JsonSerializer.Serialize(new[] { new
                        {
                            line = 1,
                            call_stack = new[] { new { function_name = "Main" } },
                            stack_to_render = new List<string>(),
                            ordered_globals = new List<string>(),
                            heap = new Dictionary<string, object>(),
                            stdout = "--- COMPILE ERROR ---\n" + fatal + "\n--- GENERATED CODE ---\n" + finalCode
                        } }, new JsonSerializerOptions { WriteIndented = true }));
                        return;
                    }

                    ms.Seek(0, SeekOrigin.Begin);
                    var assembly = Assembly.Load(ms.ToArray());
                    // The wrapper declares no namespace, so the generated class's full name is
                    // plain "Program".
                    var type = assembly.GetType("Program");
                    var mainM = type?.GetMethod("Main");
                    if (mainM != null) {
                        Console.SetOut(_stdout);
                        // `Invoke` returns the `Task` from the async `Main`. `Wait` blocks on it,
                        // and a failure inside surfaces as an exception caught below.
                        var task = (Task)mainM.Invoke(null, null)!;
                        task.Wait();
                    }

                    var tracePath = Path.ChangeExtension(args[0], null) + "_trace.json";
                    // Serializes the host class's own static `_trace` list.
                    File.WriteAllText(tracePath, JsonSerializer.Serialize(Program._trace, new JsonSerializerOptions { WriteIndented = true }));
                }
                catch (Exception ex)
                {
                    // Load and run failures also land here under the same "COMPILE ERROR" header,
                    // with `ex.ToString()` supplying the type, message and stack.
                    var errorTracePath = Path.ChangeExtension(args[0], null) + "_trace.json";
                    File.WriteAllText(errorTracePath, JsonSerializer.Serialize(new[] { new
                    {
                        line = 1,
                        call_stack = new[] { new { function_name = "Main" } },
                        stack_to_render = new List<string>(),
                        ordered_globals = new List<string>(),
                        heap = new Dictionary<string, object>(),
                        stdout = "--- COMPILE ERROR ---\n" + ex.ToString() + "\n--- GENERATED CODE ---\n" + finalCode
                    } }, new JsonSerializerOptions { WriteIndented = true }));
                }
            }).Wait();
        }
    }
}
