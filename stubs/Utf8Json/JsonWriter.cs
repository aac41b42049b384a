/*
 * Stand-in for Utf8Json's JsonWriter, which no package registry serves here. It holds only the
 * members that Json/AppJson calls: the caller writes braces, brackets and separators itself, and
 * ToString gives the text written so far. A null string is written as null.
 */
using System.Globalization;
using System.Text;

namespace Utf8Json
{
    public sealed class JsonWriter
    {
        private readonly StringBuilder _builder = new StringBuilder();

        public void WriteBeginObject()
        {
            _builder.Append('{');
        }

        public void WriteEndObject()
        {
            _builder.Append('}');
        }

        public void WriteBeginArray()
        {
            _builder.Append('[');
        }

        public void WriteEndArray()
        {
            _builder.Append(']');
        }

        public void WriteValueSeparator()
        {
            _builder.Append(',');
        }

        public void WritePropertyName(string name)
        {
            WriteString(name);
            _builder.Append(':');
        }

        public void WriteString(string value)
        {
            if (value == null)
            {
                _builder.Append("null");
                return;
            }

            _builder.Append('"');
            foreach (char c in value)
            {
                switch (c)
                {
                    case '"': _builder.Append("\\\""); break;
                    case '\\': _builder.Append("\\\\"); break;
                    case '\n': _builder.Append("\\n"); break;
                    case '\r': _builder.Append("\\r"); break;
                    case '\t': _builder.Append("\\t"); break;
                    default:
                        if (c < ' ')
                        {
                            _builder.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            _builder.Append(c);
                        }
                        break;
                }
            }

            _builder.Append('"');
        }

        public void WriteInt32(int value)
        {
            _builder.Append(value.ToString(CultureInfo.InvariantCulture));
        }

        public void WriteBoolean(bool value)
        {
            _builder.Append(value ? "true" : "false");
        }

        public override string ToString()
        {
            return _builder.ToString();
        }
    }
}
