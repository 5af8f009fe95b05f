using SqlKata.Compilers;

namespace CALLATIA.Db
{
    /// <summary>
    /// Custom options for the SQL Statement Postgres Compiler.
    /// </summary>
    /// <param name="UnescapeColumnNames">Indicates whether to unescape column names.</param>
    /// <param name="ParameterPrefix">The prefix for parameters.</param>
    /// <param name="ParameterPlaceholder">The placeholder for parameters.</param>
    public record SqlStatementPostgresCompilerOptions(bool UnescapeColumnNames, string ParameterPrefix, string ParameterPlaceholder);

    /// <summary>
    /// Represents a custom SQL statement compiler for PostgreSQL, inheriting from PostgresCompiler.
    /// </summary>
    public class SqlStatementPostgresCompiler : PostgresCompiler
    {
        private readonly SqlStatementPostgresCompilerOptions Options;

        /// <summary>
        /// With this constructor Options stays null and the base compiler settings are kept.
        /// </summary>
        public SqlStatementPostgresCompiler() { }

        public SqlStatementPostgresCompiler(SqlStatementPostgresCompilerOptions options)
        {
            Options = options;

            // Empty or whitespace settings leave the base compiler's parameter placeholder and
            // prefix unchanged.
            if (!string.IsNullOrWhiteSpace(Options.ParameterPlaceholder))
            {
                ParameterPlaceholderOverride = Options.ParameterPlaceholder;
            }

            if (!string.IsNullOrWhiteSpace(Options.ParameterPrefix))
            {
                ParameterPrefixOverride = Options.ParameterPrefix;
            }

            // Setting this to false leaves the base quoting in place; it does not call
            // EscapeColumnNames.
            if (Options.UnescapeColumnNames)
            {
                UnescapeColumnNames();
            }
        }

        /// <summary>
        /// Overrides the parameter prefix.
        /// </summary>
        public string ParameterPrefixOverride { get => parameterPrefix; set => parameterPrefix = value; }

        /// <summary>
        /// Overrides the parameter placeholder.
        /// </summary>
        public string ParameterPlaceholderOverride { get => parameterPlaceholder; set => parameterPlaceholder = value; }

        /// <summary>
        /// Escapes column names in the SQL query by adding identifier characters around them.
        /// </summary>
        /// <param name="identifier">The identifier character to use for escaping (default is ").</param>
        public void EscapeColumnNames(string identifier = "\"")
        {
            // One character is used for both sides, so asymmetric quoting such as brackets cannot
            // be set with this method.
            ClosingIdentifier = identifier;
            OpeningIdentifier = identifier;
        }

        /// <summary>
        /// Removes escaping from column names in the SQL query.
        /// </summary>
        public void UnescapeColumnNames()
        {
            // With empty identifiers the names are emitted as written, so reserved words or
            // mixed-case names reach PostgreSQL unquoted.
            ClosingIdentifier = "";
            OpeningIdentifier = "";
        }
    }
}
