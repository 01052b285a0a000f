using System;
using System.Collections.Generic;

namespace Knock.Tools
{
    /// <summary>
    /// A JSON-friendly snapshot of an object for the structured log helpers: its type name and the
    /// values of its public properties of simple types, read when the snapshot is taken.
    /// </summary>
    public class LogData<T>
    {
        public LogData(T data)
        {
            Type = typeof(T).Name;
            Values = new Dictionary<string, object>();
            if (data == null)
                return;
            foreach (var property in typeof(T).GetProperties())
            {
                var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                if (property.GetIndexParameters().Length == 0 && (type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(Guid)))
                    Values[property.Name] = property.GetValue(data, null);
            }
        }

        public string Type { get; private set; }
        public Dictionary<string, object> Values { get; private set; }
    }
}
