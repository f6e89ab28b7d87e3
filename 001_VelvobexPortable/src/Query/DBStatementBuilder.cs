/*
 * Collects one statement's SQL text while clauses write into it, and records each parameter the
 * first time it is written so that callers can bind them afterwards. Dialect subclasses supply
 * identifier quoting, the null-coalescing function name and the placement of a row count. Once
 * BuildStatement has run, ToString gives the text, GetPassingParameters lists the parameters in
 * number order and CreateCommandParameter turns each one into a command parameter. Dispose empties
 * all three stores.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Velvobex.Portable.Query
{
    public sealed class StatementParameter
    {
        internal string ParameterName { get; set; }
        internal DBParam Source { get; set; }
    }

    /// <summary>
    /// Collects the SQL text of one statement. Each DBParam instance becomes @p1, @p2... in the
    /// order it is first written; writing it again reuses its name.
    /// </summary>
    public abstract class DBStatementBuilder : IDisposable
    {
        private readonly StringBuilder _text = new StringBuilder();
        /// <summary>
        /// _parameters is used to find a parameter already written. _passing holds the same entries
        /// in first-write order, which is also the order of the numbers in their names.
        /// </summary>
        private readonly Dictionary<DBParam, StatementParameter> _parameters = new Dictionary<DBParam, StatementParameter>();
        private readonly List<StatementParameter> _passing = new List<StatementParameter>();

        public bool HasParameters => _passing.Count > 0;

        protected internal abstract string IsNullFunction { get; }

        protected abstract string QuoteIdentifier(string name);

        protected internal abstract void WriteTop(int count);

        protected internal abstract void WriteLimit(int count);

        public IList<StatementParameter> GetPassingParameters()
        {
            return _passing;
        }

        public virtual DBParameter CreateCommandParameter(DBCommand command, StatementParameter parameter)
        {
            var dbParameter = DBParameter.Create(parameter.ParameterName, parameter.Source.Value);
            // A DbType is applied only when the DBParam carries one. Otherwise the parameter keeps
            // whatever DBParameter.Create gave it.
            if (parameter.Source.Type.HasValue)
                dbParameter.DbType = parameter.Source.Type.Value;
            return dbParameter;
        }

        public override string ToString()
        {
            return _text.ToString();
        }

        public void Dispose()
        {
            _text.Clear();
            _parameters.Clear();
            _passing.Clear();
        }

        internal void Write(string text)
        {
            _text.Append(text);
        }

        internal void WriteIdentifier(string name)
        {
            // * passes through unquoted. Any other name goes to the dialect; SQLite, for example,
            // writes Name as [Name].
            Write(name == "*" ? name : QuoteIdentifier(name));
        }

        internal void WriteParameter(DBParam param)
        {
            StatementParameter parameter;
            if (!_parameters.TryGetValue(param, out parameter))
            {
                // Numbers come from the count of parameters so far, so the first new one is p1 and
                // the third is p3.
                parameter = new StatementParameter { ParameterName = "p" + (_passing.Count + 1), Source = param };
                _parameters.Add(param, parameter);
                _passing.Add(parameter);
            }
            Write("@" + parameter.ParameterName);
        }

        // A sub-query inside another statement goes in parentheses.
        internal void WriteClause(DBClause clause)
        {
            if (clause is DBSelectQuery)
                Write("(");
            clause.BuildStatement(this);
            if (clause is DBSelectQuery)
                Write(")");
        }

        internal void WriteItem(DBClause clause)
        {
            WriteClause(clause);
            if (clause.Alias != null)
            {
                Write(" AS ");
                WriteIdentifier(clause.Alias);
            }
        }

        internal void WriteList<T>(IEnumerable<T> items, Action<T> write, string separator = ", ")
        {
            var first = true;
            foreach (var item in items)
            {
                // The separator goes only between items. An empty sequence writes nothing.
                if (!first)
                    Write(separator);
                first = false;
                write(item);
            }
        }
    }
}
