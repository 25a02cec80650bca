/*
 * Teaches Dapper to write and read Guid, DateTime, decimal and a set of domain enums against
 * SQLite, which has no native column types for them. Each SetValue turns the value into text or a
 * double for a parameter, and each Parse accepts whatever shape the provider returns for a column.
 * DapperTypeHandlerConfig registers the handlers process-wide, and a static flag makes later calls
 * return early.
 */
using System.Data;
using Dapper;

namespace DalteTix.Infrastructure.Database;

public class SqliteGuidHandler : SqlMapper.TypeHandler<Guid>
{
    public override void SetValue(IDbDataParameter parameter, Guid value)
    {
        // Uses the default hyphenated text form, the same form the repositories get from
        // Guid.ToString(), so text comparisons on Id columns match.
        parameter.Value = value.ToString();
    }

    public override Guid Parse(object value)
    {
        // Accepts a Guid, its text form or a 16-byte blob (new Guid(byte[]) throws for any other
        // length). Anything else goes through ToString and Guid.Parse, which throws on text that
        // is not a Guid.
        return value switch
        {
            Guid g => g,
            string s => Guid.Parse(s),
            byte[] b => new Guid(b),
            _ => Guid.Parse(value.ToString()!)
        };
    }
}

public class SqliteDateTimeHandler : SqlMapper.TypeHandler<DateTime>
{
    public override void SetValue(IDbDataParameter parameter, DateTime value)
    {
        // The round-trip format keeps full tick precision and the Kind marker (a trailing Z for
        // UTC, an offset for local), which Parse restores through RoundtripKind.
        parameter.Value = value.ToString("o");
    }

    public override DateTime Parse(object value)
    {
        // Integer columns are read as raw ticks.
        return value switch
        {
            DateTime dt => dt,
            string s => DateTime.Parse(s, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind),
            long ticks => new DateTime(ticks),
            _ => Convert.ToDateTime(value)
        };
    }
}

public class SqliteDecimalHandler : SqlMapper.TypeHandler<decimal>
{
    public override void SetValue(IDbDataParameter parameter, decimal value)
    {
        parameter.Value = Convert.ToDouble(value);
    }

    public override decimal Parse(object value)
    {
        return value switch
        {
            decimal d => d,
            double d => Convert.ToDecimal(d),
            float f => Convert.ToDecimal(f),
            long l => Convert.ToDecimal(l),
            int i => Convert.ToDecimal(i),
            string s => decimal.Parse(s, System.Globalization.CultureInfo.InvariantCulture),
            _ => Convert.ToDecimal(value)
        };
    }
}

public class SqliteEnumHandler<T> : SqlMapper.TypeHandler<T> where T : struct, Enum
{
    public override void SetValue(IDbDataParameter parameter, T value)
    {
        // Enums are stored by member name, not number; Parse matches names case-insensitively and
        // still accepts integer columns.
        parameter.Value = value.ToString();
    }

    public override T Parse(object value)
    {
        return value switch
        {
            T t => t,
            string s => Enum.Parse<T>(s, ignoreCase: true),
            int i => (T)(object)i,
            long l => (T)(object)(int)l,
            _ => (T)Enum.ToObject(typeof(T), value)
        };
    }
}

/// <summary>Registers all custom type handlers once at startup.</summary>
public static class DapperTypeHandlerConfig
{
    private static bool _initialized;

    public static void Initialize()
    {
        if (_initialized) return;
        _initialized = true;

        SqlMapper.AddTypeHandler(new SqliteGuidHandler());
        SqlMapper.AddTypeHandler(new SqliteDateTimeHandler());
        SqlMapper.AddTypeHandler(new SqliteDecimalHandler());

        SqlMapper.AddTypeHandler(new SqliteEnumHandler<DalteTix.Domain.Entities.EnrollmentStatus>());
        SqlMapper.AddTypeHandler(new SqliteEnumHandler<DalteTix.Domain.Entities.PartialStatus>());
        SqlMapper.AddTypeHandler(new SqliteEnumHandler<DalteTix.Domain.Entities.AttendanceValue>());
        SqlMapper.AddTypeHandler(new SqliteEnumHandler<DalteTix.Domain.Entities.StudentStatus>());
        SqlMapper.AddTypeHandler(new SqliteEnumHandler<DalteTix.Domain.Entities.ActivityWeightMode>());
    }
}
