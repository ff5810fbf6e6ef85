/*
 * Turns a JSON Schema node into GBNF grammar text. Convert walks the schema recursively with local
 * functions that share a rule list, a cache of resolved $defs names, a set of referenced fixed
 * terminals and a counter for fresh rule names. Each schema node becomes either a terminal name or
 * a generated rule. The output is the root rule, then the generated rules in the order they were
 * completed, then only the terminals that were referenced. Nested rules are added before their
 * parents because a child's shape is computed before the parent takes its own name.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Landeza.Server.Common.Services;

/// <summary>
/// Converts a JSON Schema into a GBNF grammar that constrains a LLamaSharp
/// OutputFormat, so the LLM can only emit JSON matching a model's schema.
///
/// Supports object, string, integer, number, boolean, array, null, with the
/// structural keywords $defs / $ref / enum / anyOf / oneOf. anyOf/oneOf are compiled
/// as a union of alternatives.
///
/// Whitespace is bounded to tab/LF/space.
/// </summary>
public static class JsonSchemaToGbnf
{
    /// <summary>
    /// Fixed terminal productions, emitted only when actually referenced.
    /// </summary>
    private static readonly Dictionary<string, string> Terminals = new()
    {
        ["ws"]      = "ws ::= [ \\t\\n]*",
        ["string"]  = "string ::= \"\\\"\" ( [^\"\\\\] | \"\\\\\" ([\"\\\\/bfnrt] | \"u\" [0-9a-fA-F] [0-9a-fA-F] [0-9a-fA-F] [0-9a-fA-F]) )* \"\\\"\" ws",
        ["integer"] = "integer ::= \"-\"? [0-9]+ ws",
        ["number"]  = "number ::= \"-\"? [0-9]+ ( \".\" [0-9]+ )? ( [eE] [-+]? [0-9]+ )? ws",
        ["boolean"] = "boolean ::= ( \"true\" | \"false\" ) ws",
        ["null"]    = "null ::= \"null\" ws",
        ["value"]   = "value ::= object | array | string | integer | number | boolean | null",
        ["object"]  = "object ::= \"{\" ws ( string \":\" ws value ( \",\" ws string \":\" ws value )* )? \"}\" ws",
        ["array"]   = "array ::= \"[\" ws ( value ( \",\" ws value )* )? \"]\" ws",
    };

    /// <summary>
    /// Throws NotSupportedException when the root or any nested schema node is not an object, or
    /// when a $ref cannot be found in the root's $defs.
    /// </summary>
    public static string Convert(JsonNode schemaNode)
    {
        if (schemaNode is not JsonObject root)
            throw new NotSupportedException("Schema root must be an object.");

        var defs = root["$defs"] as JsonObject;
        var rules  = new List<string>();
        var defRules = new Dictionary<string, string>();
        var used   = new HashSet<string>();
        int counter = 0;

        // Names run t0, t1, t2 and are unique only within one Convert call, since the counter is
        // local.
        string Fresh() => $"t{counter++}";

        string UseTerminal(string terminal)
        {
            used.Add(terminal);
            return terminal;
        }

        string NodeShape(JsonNode? node)
        {
            // A missing schema or a bare value such as true becomes the unconstrained value
            // terminal.
            if (node is null || node is JsonValue)
                return UseTerminal("value");
            if (node is not JsonObject o)
                throw new NotSupportedException("Schema node must be an object.");

            if (o["$ref"] is JsonValue refVal && refVal.GetValueKind() == JsonValueKind.String)
            {
                var refPath = refVal.GetValue<string>();
                // Only the text after the last slash is used, so "#/$defs/Address" looks up
                // "Address" in the root $defs and yields the rule def-Address.
                var refName = refPath[(refPath.LastIndexOf('/') + 1)..];
                if (defRules.TryGetValue(refName, out var existing))
                    return existing;
                if (defs?[refName] is not JsonObject target)
                    throw new NotSupportedException($"Unresolved $ref: {refPath}");
                var resolved = "def-" + Sanitize(refName);
                // The name is cached before the target is compiled, so a definition that refers to
                // itself gets the name back instead of recursing without end.
                defRules[refName] = resolved;
                // Definitions are resolved like any node, so enum, anyOf and nullability apply.
                rules.Add($"{resolved} ::= {NodeShape(target)}");
                return resolved;
            }

            // Keywords are checked in this order: $ref, enum, anyOf, oneOf, then type. The union
            // paths do not apply the node's own null type; nullability there comes only from the
            // branches.
            if (o["enum"] is JsonArray enumValues)
                return MaybeNullable(EnumShape(enumValues), HasNull(o));

            if (o["anyOf"] is JsonArray unionBranches)
                return UnionShape(unionBranches);

            if (o["oneOf"] is JsonArray oneOfBranches)
                return UnionShape(oneOfBranches);

            return MaybeNullable(ObjectShape(o), HasNull(o));

            string ObjectShape(JsonObject o)
            {
                var kind = KindOf(o);
                switch (kind)
                {
                    case "string":
                        return UseTerminal("string");

                    case "integer":
                        return UseTerminal("integer");

                    case "number":
                        return UseTerminal("number");

                    case "boolean":
                        return UseTerminal("boolean");

                    case "array":
                    {
                        // Without items, the elements fall back to any JSON value.
                        var itemsShape = NodeShape(o["items"]);
                        var arrayRule = Fresh();
                        // For integer items this gives t0 ::= "[" ws ( integer ( "," ws integer )*
                        // )? "]" ws.
                        rules.Add($"{arrayRule} ::= \"[\" ws ( {itemsShape} ( \",\" ws {itemsShape} )* )? \"]\" ws");
                        return arrayRule;
                    }

                    case "object":
                    {
                        // An object without properties accepts any JSON object.
                        if (o["properties"] is not JsonObject props || props.Count == 0)
                            return UseTerminal("object");
                        var sb = new StringBuilder("\"{\" ws");
                        bool first = true;
                        // Every listed property is emitted in declaration order and must appear,
                        // because required is not read and no other keys are allowed.
                        foreach (var (key, value) in props)
                        {
                            if (!first)
                                sb.Append(" \",\" ws");
                            first = false;
                            // A key such as name becomes the grammar literal "\"name\"", which
                            // matches the quoted JSON key.
                            sb.Append(' ').Append(KeyLiteral(key)).Append(" ws \":\" ws ").Append(NodeShape(value));
                        }
                        sb.Append(" \"}\" ws");
                        var rule = Fresh();
                        rules.Add($"{rule} ::= {sb}");
                        return rule;
                    }
                    default:
                        // Reached when KindOf finds no recognized type, and it returns any.
                        return UseTerminal("value");
                }
            }

            string EnumShape(JsonArray values)
            {
                // Each value is written back as JSON text and then quoted, so "red" must appear
                // with its JSON quotes. A null element becomes the literal null.
                var literals = values.Select(v => GbnfLiteral(v?.ToJsonString() ?? "null"));
                var rule = Fresh();
                rules.Add($"{rule} ::= ( {string.Join(" | ", literals)} ) ws");
                return rule;
            }

            string UnionShape(JsonArray branches)
            {
                // Missing branches are skipped.
                var alternatives = branches
                    .Where(b => b is not null)
                    .Select(NodeShape)
                    .ToList();
                // An empty union, or one whose branches are all null, accepts any value.
                if (alternatives.Count == 0)
                    return UseTerminal("value");
                var rule = Fresh();
                rules.Add($"{rule} ::= ( {string.Join(" | ", alternatives)} )");
                return rule;
            }

            string MaybeNullable(string core, bool nullable)
            {
                if (!nullable)
                    return core;
                // For type ["string","null"] this adds tN ::= string | null.
                UseTerminal("null");
                var rule = Fresh();
                rules.Add($"{rule} ::= {core} | null");
                return rule;
            }
        }

        var rootRule = NodeShape(root);

        // Terminals referenced from other definitions (array, object) must be emitted too.
        if (used.Contains("value") || used.Contains("object") || used.Contains("array"))
            foreach (var name in new[] { "value", "object", "array", "string", "integer", "number", "boolean", "null" })
                used.Add(name);
        // ws is always emitted because every terminal and generated rule refers to it.
        used.Add("ws");

        var output = new StringBuilder();
        // The start symbol is named root.
        output.Append("root ::= ").Append(rootRule).Append('\n');
        foreach (var rule in rules)
            output.Append(rule).Append('\n');
        // Terminals are written in a fixed order, so the output does not depend on the order in
        // which they were referenced.
        foreach (var name in new[] { "ws", "string", "integer", "number", "boolean", "null", "value", "object", "array" })
            if (used.Contains(name))
                output.Append(Terminals[name]).Append('\n');

        return output.ToString();
    }

    // Object wins over array wins over scalar when several types are declared.
    private static string KindOf(JsonObject o)
    {
        var declared = new List<string>();
        if (o["type"] is JsonValue single && single.GetValueKind() == JsonValueKind.String)
            declared.Add(single.GetValue<string>());
        else if (o["type"] is JsonArray many)
            foreach (var n in many)
                if (n is JsonValue v && v.GetValueKind() == JsonValueKind.String)
                    declared.Add(v.GetValue<string>());

        // A properties or items key decides the kind even when type is absent. integer is checked
        // before number, so ["integer","number"] gives integer.
        if (declared.Contains("object") || o["properties"] is not null)
            return "object";
        if (declared.Contains("array") || o["items"] is not null)
            return "array";
        if (declared.Contains("integer")) return "integer";
        if (declared.Contains("number")) return "number";
        if (declared.Contains("boolean")) return "boolean";
        if (declared.Contains("string")) return "string";
        return "any";
    }

    private static bool HasNull(JsonObject o)
    {
        // Only the array form of type is checked, so a lone "null" type gives no nullable wrapper
        // and falls to the any kind.
        if (o["type"] is JsonArray many)
            foreach (var n in many)
                if (n is JsonValue v && v.GetValueKind() == JsonValueKind.String && v.GetValue<string>() == "null")
                    return true;
        return false;
    }

    private static string Sanitize(string s)
    {
        var builder = new StringBuilder(s.Length);
        foreach (char c in s)
            builder.Append(char.IsLetterOrDigit(c) && c < 128 || c == '-' ? c : '-');
        return builder.Length == 0 ? "x" : builder.ToString();
    }

    /// <summary>
    /// Backslashes are doubled first, so the backslashes added in front of quotes are not doubled
    /// again.
    /// </summary>
    private static string EscapeInLiteral(string s) => s.Replace("\\", "\\\\").Replace("\"", "\\\"");

    private static string KeyLiteral(string key) => "\"\\\"" + EscapeInLiteral(key) + "\\\"\"";

    private static string GbnfLiteral(string raw) => "\"" + EscapeInLiteral(raw) + "\"";
}
