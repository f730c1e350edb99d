/*
 * Traces a C# program read from standard input and prints its steps as JSON. Main parses the
 * source and has StrictScopeRewriter append a guarded LogState call after each block statement
 * that has readable locals. It then comments out the lines holding the class and Main headers and
 * braces, so Main's body runs as top-level script code, and runs the result with Roslyn scripting.
 * Because the script references this assembly, its LogState calls write into the same static
 * fields, which EncodeValue fills with object ids and heap entries. After the run, JsonSerialize
 * prints the collected trace, or an error object if anything threw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Scripting;
using Microsoft.CodeAnalysis.CSharp.Scripting;

namespace CsharpTracer
{
    public class Program
    {
        /// <summary>
        /// Latest encoding of each object id, as ["LIST", items...] or ["INSTANCE", type name];
        /// entries are replaced, never removed, so every step's heap shows each object seen so far.
        /// </summary>
        public static Dictionary<long, object> _heap = new Dictionary<long, object>();
        /// <summary>
        /// Maps each object to its id through the object's own Equals and GetHashCode, so equal
        /// values such as two boxed decimals of the same amount share an id; the entries also keep
        /// the objects referenced for the whole run.
        /// </summary>
        public static Dictionary<object, long> _objectIds = new Dictionary<object, long>();
        /// <summary>
        /// Ids start at 1 and rise by one per newly met object.
        /// </summary>
        private static long _nextId = 1;
        // Ids whose heap entry the current step has rebuilt, so an object that refers to itself
        // is encoded once per step.
        private static HashSet<long> _encoded = new HashSet<long>();
        /// <summary>
        /// One dictionary per logged step, in execution order; Main serializes it under "trace".
        /// </summary>
        public static List<object> _trace = new List<object>();
        /// <summary>
        /// Receives everything the traced program writes to Console, since Main redirects Console
        /// here first.
        /// </summary>
        public static StringWriter _stdout = new StringWriter();

        // Records one execution step in the trace
        public static void LogState(int line, string func, Dictionary<string, object> locals)
        {
            // Each step carries a single frame with id 0 and the locals in the order the caller's
            // dictionary enumerates them; globals are always empty.
            var state = new Dictionary<string, object>();
            state["line"] = line;
            state["event"] = "step_line";
            state["func_name"] = func;

            var frame = new Dictionary<string, object>();
            frame["func_name"] = func;
            frame["frame_id"] = 0;
            var encodedLocals = new Dictionary<string, object>();
            // Clearing here lets every step re-encode each reachable object, so changes made to a
            // list since the last step show up.
            _encoded.Clear();
            var orderedVarnames = new List<object>();

            foreach (var kv in locals)
            {
                encodedLocals[kv.Key] = EncodeValue(kv.Value);
                orderedVarnames.Add(kv.Key);
            }
            frame["encoded_locals"] = encodedLocals;
            frame["ordered_varnames"] = orderedVarnames;
            
            state["stack_to_render"] = new List<object> { frame };
            
            // Convert heap keys to strings
            var stringHeap = new Dictionary<string, object>();
            // The snapshot copies key-to-value pairs, not the lists: a later step that re-encodes
            // an object stores a new list under its id, so this step's entry keeps its own
            // contents.
            foreach (var kv in _heap)
            {
                stringHeap[kv.Key.ToString()] = kv.Value;
            }
            state["heap"] = stringHeap;
            
            state["globals"] = new Dictionary<string, object>();
            // Holds all output so far, not just what this step printed.
            state["stdout"] = _stdout.ToString();
            
            _trace.Add(state);
        }

        /// <summary>
        /// Rewrites each block so that after a statement it runs a try-wrapped LogState call naming
        /// the locals code may read there, with the line taken 1-based from the user's source and
        /// the function name always "Main".
        /// </summary>
        class StrictScopeRewriter : CSharpSyntaxRewriter
        {
            public override SyntaxNode VisitBlock(BlockSyntax node)
            {
                var newStatements = new List<StatementSyntax>();
                foreach (var stmt in node.Statements)
                {
                    // Visiting first instruments the statement's own nested blocks; a statement
                    // that is not in a block, such as the body of an unbraced if, gets no call of
                    // its own.
                    var visited = Visit(stmt) as StatementSyntax;
                    if (visited != null)
                    {
                        newStatements.Add(visited);

                        var visibleLocals = new HashSet<string>();
                        var unassigned = new HashSet<string>();
                        var assigned = new HashSet<string>();
                        // Walks from the original statement, whose Parent links and positions are
                        // those of the source, up to the root; current is always the child through
                        // which the walk reached parent.
                        SyntaxNode current = stmt;
                        while (current != null)
                        {
                            SyntaxNode parent = current.Parent;
                            if (parent == null) break;

                            if (parent is BlockSyntax blockSyntax)
                            {
                                // Main's own block becomes the script's top level, whose variables can be read before
                                // they are assigned; in other blocks a local without a value, or a pattern's variable,
                                // is only read once a plain assignment before this statement has given it one.
                                bool topLevel = blockSyntax.Parent is MethodDeclarationSyntax { Identifier.Text: "Main" };
                                foreach (var innerStmt in blockSyntax.Statements)
                                {
                                    // Only statements before the one containing this statement
                                    // count, since later declarations are not yet in scope.
                                    if (innerStmt == current) break;
                                    // Only what a declaration, an expression statement or an if condition declares stays
                                    // in scope after it: not a loop's variables, nor those of a nested block or lambda.
                                    if (!(innerStmt is LocalDeclarationStatementSyntax || innerStmt is ExpressionStatementSyntax || innerStmt is IfStatementSyntax)) continue;
                                    // The filter stops descent at nested statements, lambdas and
                                    // switch expression arms; for an if, this keeps the condition
                                    // but not its branches.
                                    var own = innerStmt.DescendantNodes(n => n == innerStmt || !(n is StatementSyntax || n is AnonymousFunctionExpressionSyntax || n is SwitchExpressionArmSyntax)).ToList();

                                    // For example `int a = 1; int b;` makes a visible and b
                                    // unassigned outside Main's block, while at top level both are
                                    // visible.
                                    foreach (var v in own.OfType<VariableDeclaratorSyntax>())
                                        (v.Initializer != null || topLevel ? visibleLocals : unassigned).Add(v.Identifier.Text);

                                    // These come from out var, deconstruction and patterns; after
                                    // `o is int n`, n may be unassigned, so outside the top level
                                    // it waits for an assignment.
                                    foreach (var d in own.OfType<SingleVariableDesignationSyntax>())
                                        (d.Parent is PatternSyntax && !topLevel ? unassigned : visibleLocals).Add(d.Identifier.Text);

                                    // Only a whole statement assigning to a bare name counts; an
                                    // assignment nested in a larger expression or made to a member
                                    // does not.
                                    if (innerStmt is ExpressionStatementSyntax { Expression: AssignmentExpressionSyntax { Left: IdentifierNameSyntax a } })
                                        assigned.Add(a.Identifier.Text);
                                }
                            }
                            else if (parent is ForEachStatementSyntax fes && fes.Statement == current)
                            {
                                // A foreach variable is visible only inside its body, hence the
                                // check that current is that body.
                                visibleLocals.Add(fes.Identifier.Text);
                            }
                            else if (parent is ForStatementSyntax fs && fs.Statement == current && fs.Declaration != null)
                            {
                                // Likewise, a for loop's declared variables are added only when
                                // the walk comes up through the loop's body.
                                foreach (var v in fs.Declaration.Variables)
                                    visibleLocals.Add(v.Identifier.Text);
                            }

                            current = parent;
                        }

                        // Example: after `int x;` and `x = 5;`, later statements in that block see
                        // x, since it is both unassigned and assigned; between the two it is
                        // skipped.
                        visibleLocals.UnionWith(unassigned.Intersect(assigned));
                        // A statement with no readable locals gets no log, so no step is recorded
                        // for it.
                        if (visibleLocals.Any())
                        {
                            // The mapped line is 0-based, so one is added; the number refers to
                            // the user's source, not the script, which has an extra using line on
                            // top.
                            int line = stmt.GetLocation().GetMappedLineSpan().StartLinePosition.Line + 1;
                            // Each local is boxed under its own name, e.g. { "x", (object)(x) }.
                            string dictEntries = string.Join(", ", visibleLocals.Select(v => $"{{ \"{v}\", (object)({v}) }}"));

                            // The empty catch keeps a failing log, such as one thrown while
                            // encoding a value, from stopping the traced program.
                            string traceCode = $"try {{ CsharpTracer.Program.LogState({line}, \"Main\", new Dictionary<string, object> {{ {dictEntries} }}); }} catch {{}}";
                            // The log stays on its statement's line, so the one after the last statement of
                            // `Main` is not commented out with `Main`'s closing brace.
                            newStatements[newStatements.Count - 1] = visited.WithoutTrailingTrivia();
                            newStatements.Add(SyntaxFactory.ParseStatement(traceCode).WithTrailingTrivia(visited.GetTrailingTrivia()));
                        }
                    }
                }
                return node.WithStatements(SyntaxFactory.List(newStatements));
            }
        }

        static void Main(string[] args)
        {
            // Redirect Console so the program's output is captured in the StringWriter
            Console.SetOut(_stdout);

            string userCode = Console.In.ReadToEnd();
            // Blank input ends the run with nothing written at all.
            if (string.IsNullOrWhiteSpace(userCode)) return;

            try
            {
                var tree = CSharpSyntaxTree.ParseText(userCode);
                var root = tree.GetRoot();

                // Holds 0-based line numbers; they index the instrumented code's lines directly
                // because the rewriter adds no lines.
                var traceableLines = new HashSet<int>();
                var mainMethod = root.DescendantNodes().OfType<MethodDeclarationSyntax>().FirstOrDefault(m => m.Identifier.Text == "Main");
                var enclosingClass = mainMethod?.Ancestors().OfType<ClassDeclarationSyntax>().FirstOrDefault();

                // Commenting out the class header, Main's header and their braces turns Main's
                // body into top-level script code; whole lines are commented, so anything else on
                // those lines goes too.
                if (enclosingClass != null)
                {
                    traceableLines.Add(enclosingClass.Identifier.GetLocation().GetMappedLineSpan().StartLinePosition.Line);
                    traceableLines.Add(enclosingClass.OpenBraceToken.GetLocation().GetMappedLineSpan().StartLinePosition.Line);
                    traceableLines.Add(enclosingClass.CloseBraceToken.GetLocation().GetMappedLineSpan().StartLinePosition.Line);
                }

                if (mainMethod != null && mainMethod.Body != null)
                {
                    traceableLines.Add(mainMethod.Identifier.GetLocation().GetMappedLineSpan().StartLinePosition.Line);
                    traceableLines.Add(mainMethod.Body.OpenBraceToken.GetLocation().GetMappedLineSpan().StartLinePosition.Line);
                    traceableLines.Add(mainMethod.Body.CloseBraceToken.GetLocation().GetMappedLineSpan().StartLinePosition.Line);
                }

                var rewriter = new StrictScopeRewriter();
                var instrumentedRoot = rewriter.Visit(root);
                var instrumentedCode = instrumentedRoot.ToFullString();

                var lines = instrumentedCode.Split('\n');
                var outList = new List<string>();
                // Prepended after instrumentation, so the logged line numbers, taken from the
                // unprefixed source, are not shifted by it.
                outList.Add("using System; using System.Collections.Generic; using System.Linq;");
                for (int i = 0; i < lines.Length; i++)
                {
                    if (traceableLines.Contains(i))
                    {
                        outList.Add("// " + lines[i]);
                    }
                    else
                    {
                        outList.Add(lines[i]);
                    }
                }
                var filteredCode = string.Join("\n", outList);

                // Blocks until the script ends; exceptions from compiling or running it arrive
                // wrapped in an AggregateException, whose message is the one reported below.
                RunInstrumented(filteredCode).Wait();

                // Console is pointed back at the real standard output so the JSON is not captured
                // into _stdout.
                Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
                Console.WriteLine(JsonSerialize(new Dictionary<string, object> { { "trace", _trace } }));
            }
            catch (Exception ex)
            {
                // On any failure only the error is printed; steps traced before it are dropped.
                Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
                Console.WriteLine(JsonSerialize(new Dictionary<string, object> { { "error", "Tracer Error: " + ex.Message } }));
            }
        }

        /// <summary>
        /// Referencing this assembly lets the script call CsharpTracer.Program.LogState, which in
        /// the same process shares this class's static trace state; the Microsoft.CSharp reference
        /// supports dynamic.
        /// </summary>
        private static async System.Threading.Tasks.Task RunInstrumented(string code)
        {
            var opts = ScriptOptions.Default
                .WithReferences(typeof(Program).Assembly, typeof(Enumerable).Assembly, typeof(Microsoft.CSharp.RuntimeBinder.Binder).Assembly)
                .WithImports("System", "System.Collections.Generic", "System.Linq");
            await CSharpScript.RunAsync(code, opts);
        }

        /// <summary>
        /// Returns null, a primitive or a string as it is, or ["REF", id] for anything else while
        /// storing its encoding in _heap; e.g. a List&lt;int&gt; holding 1 and 2, first met as id
        /// 3, gives ["REF", 3] and heap entry ["LIST", 1, 2].
        /// </summary>
        private static object EncodeValue(object val)
        {
            if (val == null) return null;
            var type = val.GetType();
            if (type.IsPrimitive || val is string) return val;

            if (!_objectIds.TryGetValue(val, out long id))
            {
                id = _nextId++;
                _objectIds[val] = id;
            }
            // Add returns false when the id was already encoded this step; claiming it before
            // visiting items stops a collection that contains itself from recursing forever.
            if (_encoded.Add(id))
            {
                // Only collections are listed: enumerating a lazy query or a generator would rerun it, or never end.
                if (val is System.Collections.IEnumerable enumerable && (val is System.Collections.ICollection || type.GetInterface("ICollection`1") != null))
                {
                    // A dictionary is a collection too, so its entries are listed as KeyValuePair
                    // instances.
                    var listRepresentation = new List<object> { "LIST" };
                    foreach (var item in enumerable)
                    {
                        listRepresentation.Add(EncodeValue(item));
                    }
                    _heap[id] = listRepresentation;
                }
                else
                {
                    // Other objects, including structs such as decimal or DateTime, record only
                    // their type's short name, not their fields.
                    _heap[id] = new List<object> { "INSTANCE", type.Name };
                }
            }
            return new List<object> { "REF", id };
        }

        /// <summary>
        /// Writes the trace by recursion: dictionaries become objects with keys converted by
        /// ToString, other enumerables become arrays, and anything unmatched, such as a char,
        /// becomes its quoted ToString.
        /// </summary>
        private static string JsonSerialize(object obj)
        {
            if (obj == null) return "null";
            if (obj is string s) return "\"" + EscapeJson(s) + "\"";
            // bool.ToString gives "True" or "False", lowercased to JSON's true and false.
            if (obj is bool b) return b.ToString().ToLower();
            if (obj is sbyte || obj is byte || obj is short || obj is ushort || obj is int || obj is uint || obj is long || obj is ulong || obj is float || obj is double || obj is decimal)
            {
                // Numbers keep the invariant '.' whatever the culture; JSON has no NaN or Infinity, so those go as strings.
                var number = Convert.ToString(obj, System.Globalization.CultureInfo.InvariantCulture);
                return obj is double dbl && !double.IsFinite(dbl) || obj is float flt && !float.IsFinite(flt) ? "\"" + number + "\"" : number;
            }

            // Dictionaries are tested before other enumerables, since they are enumerable too.
            if (obj is System.Collections.IDictionary dict)
            {
                var parts = new List<string>();
                foreach (System.Collections.DictionaryEntry entry in dict)
                {
                    parts.Add("\"" + EscapeJson(entry.Key.ToString()) + "\":" + JsonSerialize(entry.Value));
                }
                return "{" + string.Join(",", parts) + "}";
            }
            if (obj is System.Collections.IEnumerable list)
            {
                var parts = new List<string>();
                foreach (var item in list)
                {
                    parts.Add(JsonSerialize(item));
                }
                return "[" + string.Join(",", parts) + "]";
            }
            return "\"" + EscapeJson(obj.ToString()) + "\"";
        }

        /// <summary>
        /// Backslashes are doubled first, so the backslashes added by the later replacements are
        /// not doubled again; null and empty both give "".
        /// </summary>
        private static string EscapeJson(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
        }
    }
}
