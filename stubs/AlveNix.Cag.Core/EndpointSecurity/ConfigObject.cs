// Stand-in for the agent core's endpoint-security settings object: named values exchanged with the host.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace AlveNix.Cag.Core.Agent.EndpointSecurity.Params
{
    public class ConfigObject
    {
        public IDictionary<string, ConfigValue> Values { get; } = new Dictionary<string, ConfigValue>();
    }

    public abstract class ConfigValue
    {
        /// <summary>The value in invariant text.</summary>
        public abstract override string ToString();
    }

    public sealed class IntValue : ConfigValue
    {
        public IntValue(int value)
        {
            Value = value;
        }

        public int Value { get; }

        public override string ToString()
        {
            return Value.ToString(CultureInfo.InvariantCulture);
        }
    }

    public sealed class StringValue : ConfigValue
    {
        public StringValue(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public override string ToString()
        {
            return Value ?? string.Empty;
        }
    }

    public sealed class DateTimeValue : ConfigValue
    {
        public DateTimeValue(DateTime value)
        {
            Value = value;
        }

        public DateTime Value { get; }

        public override string ToString()
        {
            return Value.ToString("o", CultureInfo.InvariantCulture);
        }
    }
}
