// Stand-in for SQL Server, for the tests only: runs the T-SQL that SlabImporter and EF Core send
// on SQLite, rewriting the T-SQL forms they use into SQLite's. Not a SQL Server.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

/// <summary>
/// Runs the T-SQL the tests send against a SQLite file. Each batch is scanned into words and split
/// into IF blocks, BEGIN…END blocks and ';'-ended statements. SET, transaction, EXEC and CREATE
/// SCHEMA statements are handled directly; the rest are rewritten by Translate and run, and SQLite
/// errors are rethrown as SqlServerError. Stored procedures and extended properties live in tables
/// inside the file, and each session builds its own temporary sys_databases and catalog views.
/// </summary>
public sealed class SqlServerError : Exception
{
    public SqlServerError(int number, string message) : base(message) => Number = number;

    public int Number { get; }
}

public enum SqlType { NVarChar, Int, BigInt, Bit, Guid, Float, DateTime, VarBinary }

public sealed class Column
{
    public string Name;
    public SqlType Type;
}

/// <summary>What one statement gave: a result set, a count of rows changed, or both.</summary>
public sealed class StatementResult
{
    public List<Column> Columns;
    public List<object[]> Rows = new();
    public int RowsAffected = -1;
    public byte Command;
}

/// <summary>One session's view of one database: a SQLite file with the server's catalog beside it.</summary>
public sealed class SqlEngine : IDisposable
{
    const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
    static readonly Regex QualifiedName = new(@"(?:\[(dbo|Importer|sys|INFORMATION_SCHEMA)\]|\b(dbo|Importer|sys|INFORMATION_SCHEMA))\s*\.\s*(?:\[([^\]]+)\]|(\w+))", Options);
    static readonly Regex ObjectId = new(@"\bOBJECT_ID\s*\(\s*'([^']*)'\s*\)", Options);
    static readonly Regex ExtendedProperty = new(@"\bfn_listextendedproperty\s*\(([^()]*)\)", Options);
    static readonly Regex Top = new(@"\bTOP\s*\(?\s*(\d+)\s*\)?", Options);
    static readonly Regex Output = new(@"\bOUTPUT\s+1\b", Options);
    static readonly Regex Parameter = new(@"@\w+", Options);

    readonly SqliteConnection connection;
    SqliteTransaction transaction;

    public SqlEngine(string file, IEnumerable<string> databases)
    {
        connection = new SqliteConnection("Data Source=" + file + ";Pooling=False");
        connection.Open();
        Run("CREATE TEMP TABLE sys_databases(name TEXT COLLATE NOCASE, database_id INTEGER)");
        foreach (var (name, index) in databases.Select((name, index) => (name, index)))
            Run("INSERT INTO sys_databases VALUES ($name, $id)", ("$name", name), ("$id", index + 1));
        Run(@"CREATE TEMP VIEW INFORMATION_SCHEMA_TABLES AS SELECT
                CASE WHEN instr(name, '.') > 0 THEN substr(name, 1, instr(name, '.') - 1) ELSE 'dbo' END AS TABLE_SCHEMA,
                CASE WHEN instr(name, '.') > 0 THEN substr(name, instr(name, '.') + 1) ELSE name END AS TABLE_NAME
              FROM main.sqlite_master WHERE type = 'table'");
        Run(@"CREATE TEMP VIEW StandIn_Objects AS SELECT name, rootpage AS id FROM main.sqlite_master WHERE type IN ('table', 'view')
              UNION ALL SELECT Name, 1000000 + rowid FROM main.StandIn_Procedures");
    }

    public bool NoCount { get; set; }

    public bool InTransaction => transaction != null;

    /// <summary>Creates a database file: the server's catalog tables, then the schema script.</summary>
    public static void CreateDatabase(string file, string script, IEnumerable<string> databases)
    {
        using (var setup = new SqliteConnection("Data Source=" + file + ";Pooling=False"))
        {
            setup.Open();
            using var command = setup.CreateCommand();
            command.CommandText = @"CREATE TABLE sys_schemas(name TEXT COLLATE NOCASE);
                INSERT INTO sys_schemas VALUES ('dbo');
                CREATE TABLE StandIn_Procedures(Name TEXT COLLATE NOCASE PRIMARY KEY, Body TEXT);
                CREATE TABLE StandIn_ExtendedProperties(Name nvarchar(128) COLLATE NOCASE, Value nvarchar(4000),
                    Level0Type TEXT, Level0Name TEXT COLLATE NOCASE, Level1Type TEXT, Level1Name TEXT COLLATE NOCASE);";
            command.ExecuteNonQuery();
        }
        using var engine = new SqlEngine(file, databases);
        engine.ExecuteBatch(script, new Dictionary<string, object>());
    }

    public void Begin() => transaction ??= connection.BeginTransaction();

    public void Commit()
    {
        transaction?.Commit();
        transaction = null;
    }

    public void Rollback()
    {
        transaction?.Rollback();
        transaction = null;
    }

    public List<StatementResult> ExecuteBatch(string sql, IDictionary<string, object> parameters)
    {
        var results = new List<StatementResult>();
        RunBlock(sql, parameters, results);
        return results;
    }

    /// <summary>
    /// Runs a stored procedure kept in StandIn_Procedures. A result column named like an output
    /// parameter sets it; other result sets go back to the client.
    /// </summary>
    public List<StatementResult> ExecuteProcedure(string name, IDictionary<string, object> arguments, IDictionary<string, object> outputs)
    {
        name = Unqualify(name);
        using var command = Command("SELECT Body FROM StandIn_Procedures WHERE Name = $name", ("$name", name));
        var body = command.ExecuteScalar() as string ?? throw new SqlServerError(2812, $"Could not find stored procedure '{name}'.");
        var returned = new List<StatementResult>();
        foreach (var result in ExecuteBatch(body, arguments))
        {
            var outputColumns = result.Columns?.Where(column => outputs.ContainsKey("@" + column.Name)).ToList() ?? new List<Column>();
            if (outputColumns.Count == 0)
            {
                returned.Add(result);
                continue;
            }
            foreach (var column in outputColumns)
                outputs["@" + column.Name] = result.Rows.Count == 0 ? null : result.Rows[^1][result.Columns.IndexOf(column)];
        }
        return returned;
    }

    #region Batches

    void RunBlock(string sql, IDictionary<string, object> parameters, List<StatementResult> results)
    {
        var words = Words(sql);
        var i = 0;
        while (i < words.Count)
        {
            var word = words[i];
            if (word.Text == ";")
            {
                i++;
            }
            else if (word.Is("IF"))
            {
                // The body must be a BEGIN…END block, found as the next BEGIN at the IF's depth.
                // SQL Server also accepts a single statement after IF.
                var begin = words.FindIndex(i + 1, w => w.Depth == word.Depth && w.Is("BEGIN"));
                if (begin < 0)
                    throw new SqlServerError(102, "IF without BEGIN is not supported by the stand-in.");
                var end = MatchingEnd(words, begin);
                var condition = sql[word.End..words[begin].Start];
                var body = sql[words[begin].End..words[end].Start];
                i = end + 1;
                string elseBody = null;
                if (i < words.Count && words[i].Is("ELSE"))
                {
                    var elseEnd = words[i + 1].Is("BEGIN") ? MatchingEnd(words, i + 1) : StatementEnd(words, i + 1);
                    elseBody = words[i + 1].Is("BEGIN") ? sql[words[i + 1].End..words[elseEnd].Start] : sql[words[i + 1].Start..words[elseEnd].End];
                    i = elseEnd + 1;
                }
                using var test = Command($"SELECT CASE WHEN {Translate(condition)} THEN 1 ELSE 0 END", parameters);
                if (Convert.ToInt64(test.ExecuteScalar()) == 1)
                    RunBlock(body, parameters, results);
                else if (elseBody != null)
                    RunBlock(elseBody, parameters, results);
            }
            else if (word.Is("BEGIN") && !(i + 1 < words.Count && (words[i + 1].Is("TRAN") || words[i + 1].Is("TRANSACTION"))))
            {
                var end = MatchingEnd(words, i);
                RunBlock(sql[word.End..words[end].Start], parameters, results);
                i = end + 1;
            }
            else
            {
                // Only a ';' at the same depth ends a statement, so two statements with none
                // between them run as one SQLite command. SQL Server needs no separator.
                var end = StatementEnd(words, i);
                RunStatement(sql[word.Start..words[end].End], parameters, results);
                i = end + 1;
            }
        }
    }

    void RunStatement(string statement, IDictionary<string, object> parameters, List<StatementResult> results)
    {
        var words = Words(statement);
        var first = words[0].Text.ToUpperInvariant();
        var second = words.Count > 1 ? words[1].Text.ToUpperInvariant() : "";
        switch (first)
        {
            case "SET":
                if (second == "NOCOUNT")
                    NoCount = words[2].Is("ON");
                return;
            case "BEGIN":
                Begin();
                return;
            case "COMMIT":
                Commit();
                return;
            case "ROLLBACK":
                Rollback();
                return;
            case "EXEC":
            case "EXECUTE":
                if (second == "(")
                {
                    var literal = statement[words[1].End..statement.LastIndexOf(')')].Trim();
                    RunBlock(Unquote(literal), parameters, results);
                }
                else
                {
                    var arguments = new Dictionary<string, object>();
                    // Each argument must be written as @name = value. SQL Server also accepts
                    // positional arguments.
                    foreach (var argument in SplitTopLevel(statement[words[1].End..]).Where(a => a.Trim().Length > 0))
                    {
                        var parts = argument.Split('=', 2);
                        arguments[parts[0].Trim()] = Literal(parts[1].Trim(), parameters);
                    }
                    results.AddRange(ExecuteProcedure(words[1].Text, arguments, new Dictionary<string, object>()));
                }
                return;
            case "CREATE" when second == "SCHEMA":
                using (var command = Command("INSERT INTO sys_schemas VALUES ($name)", ("$name", words[2].Text.Trim('[', ']'))))
                    command.ExecuteNonQuery();
                return;
        }

        var sql = Translate(statement);
        if (first == "CREATE" && second == "TABLE")
            sql = TranslateColumns(sql);
        results.Add(Query(sql, parameters, first switch { "SELECT" => (byte)0xC1, "INSERT" => (byte)0xC3, "DELETE" => (byte)0xC4, "UPDATE" => (byte)0xC5, _ => (byte)0 }));
    }

    StatementResult Query(string sql, IDictionary<string, object> parameters, byte commandType)
    {
        var result = new StatementResult { Command = commandType };
        try
        {
            using var command = Command(sql, parameters);
            using var reader = command.ExecuteReader();
            if (reader.FieldCount > 0)
            {
                var hasRow = reader.Read();
                var declared = Enumerable.Range(0, reader.FieldCount).Select(i => TypeOf(reader, i)).ToList();
                while (hasRow)
                {
                    var row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    result.Rows.Add(row.Select(value => value is DBNull ? null : value).ToArray());
                    hasRow = reader.Read();
                }
                result.Columns = declared.Select((type, i) => new Column { Name = reader.GetName(i), Type = type ?? Infer(result.Rows.Select(row => row[i])) }).ToList();
            }
            reader.Close();
            if (commandType is 0xC3 or 0xC4 or 0xC5)
                result.RowsAffected = reader.RecordsAffected;
            else if (commandType == 0xC1)
                result.RowsAffected = result.Rows.Count;
        }
        catch (SqliteException ex)
        {
            // Any error other than these three becomes 102, which SQL Server uses for syntax
            // errors, whatever its cause.
            var message = ex.SqliteErrorCode == 19 && ex.Message.Contains("UNIQUE") ? (2627, "Violation of PRIMARY KEY constraint. " + ex.Message)
                : ex.Message.Contains("no such table") ? (208, "Invalid object name. " + ex.Message)
                : ex.Message.Contains("no such column") || ex.Message.Contains("has no column") ? (207, "Invalid column name. " + ex.Message)
                : (102, ex.Message);
            throw new SqlServerError(message.Item1, message.Item2);
        }
        return result;
    }

    static SqlType? TypeOf(SqliteDataReader reader, int ordinal)
    {
        string declared;
        try
        {
            declared = reader.GetDataTypeName(ordinal).ToLowerInvariant();
        }
        catch (InvalidOperationException)
        {
            return null;
        }
        if (declared.Contains("uniqueidentifier")) return SqlType.Guid;
        if (declared.Contains("bigint")) return SqlType.BigInt;
        if (declared.Contains("int")) return SqlType.Int;
        if (declared.Contains("bit")) return SqlType.Bit;
        if (declared.Contains("real") || declared.Contains("float") || declared.Contains("decimal") || declared.Contains("numeric") || declared.Contains("money")) return SqlType.Float;
        if (declared.Contains("date") || declared.Contains("time")) return SqlType.DateTime;
        if (declared.Contains("binary") || declared.Contains("image") || declared.Contains("blob")) return SqlType.VarBinary;
        if (declared.Contains("char") || declared.Contains("text")) return SqlType.NVarChar;
        return null;
    }

    static SqlType Infer(IEnumerable<object> values)
    {
        var value = values.FirstOrDefault(v => v != null);
        return value switch
        {
            long => values.All(v => v == null || (long)v is >= int.MinValue and <= int.MaxValue) ? SqlType.Int : SqlType.BigInt,
            double => SqlType.Float,
            byte[] => SqlType.VarBinary,
            _ => SqlType.NVarChar
        };
    }

    #endregion

    #region T-SQL to SQLite

    /// <summary>Rewrites the T-SQL forms this program and EF Core send into SQLite's.</summary>
    static string Translate(string sql)
    {
        sql = DropNationalPrefix(sql);
        sql = ObjectId.Replace(sql, m => $"(SELECT id FROM StandIn_Objects WHERE name = '{Unqualify(m.Groups[1].Value)}' COLLATE NOCASE)");
        sql = ExtendedProperty.Replace(sql, m =>
        {
            var a = SplitTopLevel(m.Groups[1].Value).Select(arg => arg.Trim()).ToArray();
            return "(SELECT Level1Type AS objtype, Level1Name AS objname, Name AS name, Value AS value FROM StandIn_ExtendedProperties " +
                   $"WHERE Name = {a[0]} AND upper(Level0Type) IS upper({a[1]}) AND Level0Name IS {a[2]} AND upper(Level1Type) IS upper({a[3]}) AND Level1Name IS {a[4]})";
        });
        sql = QualifiedName.Replace(sql, m =>
        {
            var schema = (m.Groups[1].Value + m.Groups[2].Value).ToLowerInvariant();
            var name = m.Groups[3].Value + m.Groups[4].Value;
            return schema switch
            {
                "dbo" => $"[{name}]",
                "importer" => $"[Importer.{name}]",
                "sys" => "sys_" + name,
                _ => "INFORMATION_SCHEMA_" + name
            };
        });
        var limit = "";
        // Only the first TOP is rewritten, and its LIMIT goes after the whole statement, so a TOP
        // inside a subquery limits the outer query instead.
        var top = Top.Match(sql);
        if (top.Success)
        {
            sql = sql.Remove(top.Index, top.Length);
            limit = " LIMIT " + top.Groups[1].Value;
        }
        if (Output.IsMatch(sql))
        {
            // Only the form OUTPUT 1 is recognised. SQL Server's OUTPUT can also return inserted
            // or deleted columns.
            sql = Output.Replace(sql, "");
            limit += " RETURNING 1";
        }
        return sql.TrimEnd().TrimEnd(';') + limit;
    }

    /// <summary>T-SQL column types in SQLite's grammar; text columns compare without case, as SQL Server's do.</summary>
    static string TranslateColumns(string sql)
    {
        sql = Regex.Replace(sql, @"\[(\w+)\](?=\s*(\(|NOT\b|NULL\b|,|\)|PRIMARY\b|$))", m => IsTypeName(m.Groups[1].Value) ? m.Groups[1].Value : m.Value, Options);
        sql = Regex.Replace(sql, @"\(\s*max\s*\)", "(2147483647)", Options);
        sql = Regex.Replace(sql, @"\b(n?var)?char\s*\(\s*\d+\s*\)|\bn?text\b|\buniqueidentifier\b", m => m.Value + " COLLATE NOCASE", Options);
        return Regex.Replace(sql, @"([^,\s(])\s+PRIMARY\s+KEY\s*\(", "$1, PRIMARY KEY (", Options);
    }

    static bool IsTypeName(string name) => Regex.IsMatch(name, @"^(n?var)?char$|^n?text$|^uniqueidentifier$|^(tiny|small|big)?int$|^bit$|^real$|^float$|^date(time2?)?$|^decimal$|^numeric$|^(var)?binary$|^image$|^money$", Options);

    static string Unqualify(string name)
    {
        var parts = name.Replace("[", "").Replace("]", "").Split('.');
        return parts.Length > 1 && !parts[^2].Equals("dbo", StringComparison.OrdinalIgnoreCase) ? parts[^2] + "." + parts[^1] : parts[^1];
    }

    static string DropNationalPrefix(string sql)
    {
        var builder = new StringBuilder();
        for (var i = 0; i < sql.Length; i++)
        {
            if (sql[i] == '\'')
            {
                var end = StringEnd(sql, i);
                builder.Append(sql, i, end - i);
                i = end - 1;
            }
            else if ((sql[i] == 'N' || sql[i] == 'n') && i + 1 < sql.Length && sql[i + 1] == '\'' && (i == 0 || !char.IsLetterOrDigit(sql[i - 1]) && sql[i - 1] != '_'))
            {
                continue;
            }
            else
            {
                builder.Append(sql[i]);
            }
        }
        return builder.ToString();
    }

    static string Unquote(string literal)
    {
        literal = DropNationalPrefix(literal).Trim();
        return literal[1..^1].Replace("''", "'");
    }

    static object Literal(string text, IDictionary<string, object> parameters)
    {
        text = DropNationalPrefix(text).Trim();
        if (text.StartsWith('\''))
            return Unquote(text);
        if (text.StartsWith('@'))
            return parameters.TryGetValue(text, out var value) ? value : null;
        if (text.Equals("NULL", StringComparison.OrdinalIgnoreCase))
            return null;
        return long.TryParse(text, out var number) ? number : double.Parse(text, CultureInfo.InvariantCulture);
    }

    #endregion

    #region Scanning

    sealed record Word(string Text, int Start, int End, int Depth)
    {
        public bool Is(string keyword) => Text.Equals(keyword, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The words, ';', '(' and ')' of a batch outside strings, quoted names and comments.</summary>
    static List<Word> Words(string sql)
    {
        var words = new List<Word>();
        var depth = 0;
        for (var i = 0; i < sql.Length;)
        {
            var c = sql[i];
            if (char.IsWhiteSpace(c)) i++;
            else if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-') i = sql.IndexOf('\n', i) is var n and >= 0 ? n : sql.Length;
            else if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*') i = sql.IndexOf("*/", i, StringComparison.Ordinal) + 2;
            else if (c == '\'')
            {
                var end = StringEnd(sql, i);
                words.Add(new Word(sql[i..end], i, end, depth));
                i = end;
            }
            else if (c == '(')
            {
                words.Add(new Word("(", i, i + 1, depth++));
                i++;
            }
            else if (c == ')')
            {
                words.Add(new Word(")", i, i + 1, --depth));
                i++;
            }
            else if (char.IsLetterOrDigit(c) || c is '_' or '@' or '#' or '$' or '[')
            {
                var start = i;
                while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] is '_' or '@' or '#' or '$' or '.' or '[' or ']'))
                {
                    if (sql[i] == '[') i = sql.IndexOf(']', i);
                    i++;
                }
                words.Add(new Word(sql[start..i], start, i, depth));
            }
            else
            {
                words.Add(new Word(c.ToString(), i, i + 1, depth));
                i++;
            }
        }
        return words;
    }

    static int StringEnd(string sql, int start)
    {
        var i = start + 1;
        while (i < sql.Length)
        {
            if (sql[i] == '\'' && (i + 1 >= sql.Length || sql[i + 1] != '\'')) return i + 1;
            i += sql[i] == '\'' ? 2 : 1;
        }
        return sql.Length;
    }

    static int MatchingEnd(List<Word> words, int begin)
    {
        var open = 0;
        for (var i = begin; i < words.Count; i++)
        {
            if (words[i].Is("CASE") || words[i].Is("BEGIN") && !(i + 1 < words.Count && (words[i + 1].Is("TRAN") || words[i + 1].Is("TRANSACTION")))) open++;
            else if (words[i].Is("END") && --open == 0) return i;
        }
        throw new SqlServerError(102, "Incorrect syntax: BEGIN without END.");
    }

    /// <summary>A statement runs to the next ';' outside parentheses, or to the end of its block.</summary>
    static int StatementEnd(List<Word> words, int start)
    {
        for (var i = start; i < words.Count; i++)
        {
            if (words[i].Text == ";" && words[i].Depth == words[start].Depth) return i;
        }
        return words.Count - 1;
    }

    static List<string> SplitTopLevel(string text)
    {
        var parts = new List<string>();
        var depth = 0;
        var start = 0;
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] == '\'') i = StringEnd(text, i) - 1;
            else if (text[i] == '(') depth++;
            else if (text[i] == ')') depth--;
            else if (text[i] == ',' && depth == 0)
            {
                parts.Add(text[start..i]);
                start = i + 1;
            }
        }
        parts.Add(text[start..]);
        return parts;
    }

    #endregion

    #region SQLite

    SqliteCommand Command(string sql, IDictionary<string, object> parameters)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Transaction = transaction;
        foreach (Match match in Parameter.Matches(sql))
        {
            var key = parameters.Keys.FirstOrDefault(k => string.Equals(k.StartsWith('@') ? k : "@" + k, match.Value, StringComparison.OrdinalIgnoreCase));
            if (key != null && !command.Parameters.Contains(match.Value))
                command.Parameters.AddWithValue(match.Value, ToSqlite(parameters[key]));
        }
        return command;
    }

    SqliteCommand Command(string sql, params (string Name, object Value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Transaction = transaction;
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value);
        return command;
    }

    void Run(string sql, params (string Name, object Value)[] parameters)
    {
        using var command = Command(sql, parameters);
        command.ExecuteNonQuery();
    }

    static object ToSqlite(object value) => value switch
    {
        null => DBNull.Value,
        Guid guid => guid.ToString(),
        bool flag => flag ? 1 : 0,
        DateTime time => time.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
        decimal number => (double)number,
        _ => value
    };

    #endregion

    public void Dispose()
    {
        transaction?.Dispose();
        connection.Dispose();
    }
}
