/*
 * Describes a SQL command as text, a command type and an ordered parameter list. The constructors
 * chain to each other, ending in the one that turns loose arguments into parameters through
 * IsValue and DBParameter.Create.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Velvobex.Portable.Query
{
    public class DBParameter
    {
        public string ParameterName { get; set; }
        public object Value { get; set; }
        public DbType DbType { get; set; }
        public ParameterDirection Direction { get; set; } = ParameterDirection.Input;

        // Enums go to the database as their underlying integer.
        internal static DBParameter Create(string name, object value)
        {
            // An enum with underlying int and value 2 becomes the int 2; a byte-based enum becomes
            // a byte.
            if (value != null && value.GetType().GetTypeInfo().IsEnum)
                value = Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType()));
            return new DBParameter { ParameterName = name, Value = value };
        }
    }

    public class DBCommand
    {
        public string CommandText { get; set; }
        public CommandType CommandType { get; set; } = CommandType.Text;
        public List<DBParameter> Parameters { get; } = new List<DBParameter>();
        public DBQuery Query { get; set; }

        public DBCommand()
        {
        }

        public DBCommand(string commandText)
        {
            CommandText = commandText;
        }

        public DBCommand(string commandText, params object[] args)
            : this(commandText, CommandType.Text, args)
        {
        }

        public DBCommand(string commandText, IEnumerable<DBParameter> parameters)
            : this(commandText)
        {
            // A null parameters sequence makes AddRange throw.
            Parameters.AddRange(parameters);
        }

        public DBCommand(string commandText, CommandType commandType)
            : this(commandText)
        {
            CommandType = commandType;
        }

        /// <summary>
        /// Values and DBParameters take the names p1, p2... in order; any other object gives one
        /// parameter per public property, named after it.
        /// </summary>
        public DBCommand(string commandText, CommandType commandType, params object[] args)
            : this(commandText, commandType)
        {
            // A null array adds nothing; a single argument cast to object, such as (object)null,
            // arrives as a one-element array instead.
            if (args == null)
                return;

            var k = 0;
            foreach (var arg in args)
            {
                var parameter = arg as DBParameter;
                if (parameter != null)
                {
                    // The counter advances for every DBParameter too, so positions stay aligned:
                    // ("a", a DBParameter named "@id", "b") gives p1, @id and p3.
                    k++;
                    if (string.IsNullOrEmpty(parameter.ParameterName))
                        parameter.ParameterName = "p" + k;
                    Parameters.Add(parameter);
                }
                else if (IsValue(arg))
                {
                    Parameters.Add(DBParameter.Create("p" + ++k, arg));
                }
                else
                {
                    // Indexers are skipped and the counter is untouched, so new { Id = 5 } adds a
                    // parameter Id with value 5 and the next plain value still takes the next p
                    // number.
                    Parameters.AddRange(arg.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                        .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
                        .Select(p => DBParameter.Create(p.Name, p.GetValue(arg))));
                }
            }
        }

        private static bool IsValue(object arg)
        {
            var type = arg?.GetType().GetTypeInfo();
            // Null counts as a value and becomes a pN parameter with a null Value; structs not
            // listed here, such as a user-defined one, take the property route.
            return type == null || type.IsPrimitive || type.IsEnum || arg is string || arg is byte[] || arg is Guid
                || arg is decimal || arg is DateTime || arg is DateTimeOffset || arg is TimeSpan || arg is DBNull;
        }
    }
}
