// SqlHost: a stand-in for SQL Server, which can't run here. It does SQL Server's part and no more:
// it calls a procedure, function or public method of the Security assembly by name, or runs one of
// its aggregates over the rows it is given, and prints the results.
//   SqlHost <Class>.<Method> [arg...]
//   SqlHost <Aggregate> row...          (a row's columns separated by commas)
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Data.SqlTypes;
using Microsoft.SqlServer.Server;

public class Program
{
    private static readonly Assembly Security = typeof(StoredProcedures).Assembly;

    public static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: SqlHost <Class>.<Method> [arg...] | SqlHost <Aggregate> row...");
            return 2;
        }
        Type aggregate = FindType(args[0]);
        if (aggregate != null && aggregate.IsDefined(typeof(SqlUserDefinedAggregateAttribute), false))
        {
            Print(RunAggregate(aggregate, args.Skip(1).ToArray()));
            return 0;
        }

        int dot = args[0].LastIndexOf('.');
        Type type = FindType(args[0].Substring(0, Math.Max(dot, 0)));
        MethodInfo method = type == null ? null : type.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance)
            .FirstOrDefault(m => m.Name == args[0].Substring(dot + 1));
        if (method == null)
        {
            Console.Error.WriteLine("no such procedure, function, aggregate or method: " + args[0]);
            return 2;
        }

        ParameterInfo[] parameters = method.GetParameters();
        object[] values = new object[parameters.Length];
        int next = 1;
        for (int i = 0; i < parameters.Length; i++)
        {
            Type parameterType = parameters[i].ParameterType.IsByRef ? parameters[i].ParameterType.GetElementType() : parameters[i].ParameterType;
            if (parameters[i].IsOut && !parameters[i].IsIn)
            {
                values[i] = parameterType.IsValueType ? Activator.CreateInstance(parameterType) : null;
            }
            else if (next < args.Length)
            {
                values[i] = Convert(args[next++], parameterType);
            }
            else
            {
                values[i] = parameters[i].HasDefaultValue ? parameters[i].DefaultValue : null;
            }
        }

        object instance = method.IsStatic ? null : Activator.CreateInstance(type);
        object result;
        try
        {
            result = method.Invoke(instance, values);
        }
        catch (TargetInvocationException e)
        {
            Console.Error.WriteLine(e.InnerException.GetType().FullName + ": " + e.InnerException.Message);
            return 1;
        }
        if (method.ReturnType != typeof(void))
        {
            Print(result);
        }
        for (int i = 0; i < parameters.Length; i++)
        {
            if (parameters[i].ParameterType.IsByRef)
            {
                Console.Write(parameters[i].Name + "=");
                Print(values[i]);
            }
        }
        return 0;
    }

    private static Type FindType(string name)
    {
        return Security.GetTypes().FirstOrDefault(t => (t.IsPublic || t.IsNestedPublic) && t.FullName.Replace('+', '.') == name);
    }

    // As SQL Server runs an aggregate: two partial groups, each on its own instance, the second
    // passed through Write and Read where the aggregate serializes itself, merged into the first.
    private static object RunAggregate(Type type, string[] rows)
    {
        int half = (rows.Length + 1) / 2;
        object first = Accumulate(type, rows.Take(half));
        object second = Accumulate(type, rows.Skip(half));
        if (second is IBinarySerialize)
        {
            MemoryStream stream = new MemoryStream();
            ((IBinarySerialize)second).Write(new BinaryWriter(stream));
            stream.Position = 0;
            second = Activator.CreateInstance(type);
            ((IBinarySerialize)second).Read(new BinaryReader(stream));
        }
        type.GetMethod("Merge").Invoke(first, new object[] { second });
        return type.GetMethod("Terminate").Invoke(first, null);
    }

    private static object Accumulate(Type type, System.Collections.Generic.IEnumerable<string> rows)
    {
        object instance = Activator.CreateInstance(type);
        type.GetMethod("Init").Invoke(instance, null);
        MethodInfo accumulate = type.GetMethod("Accumulate");
        ParameterInfo[] parameters = accumulate.GetParameters();
        foreach (string row in rows)
        {
            string[] columns = row.Split(',');
            accumulate.Invoke(instance, parameters.Select((p, i) => Convert(columns[i], p.ParameterType)).ToArray());
        }
        return instance;
    }

    private static object Convert(string value, Type type)
    {
        if (type == typeof(string))
        {
            return value;
        }
        if (type == typeof(byte[]))
        {
            return System.Text.Encoding.UTF8.GetBytes(value);
        }
        return type.GetMethod("Parse", new Type[] { typeof(string) }).Invoke(null, new object[] { value });
    }

    private static void Print(object value)
    {
        if (value is SqlBinary)
        {
            SqlBinary binary = (SqlBinary)value;
            Console.WriteLine(binary.IsNull ? "NULL" : BitConverter.ToString(binary.Value).Replace("-", "").ToLowerInvariant());
        }
        else if (value is IEnumerable && !(value is string))
        {
            foreach (object item in (IEnumerable)value)
            {
                Console.WriteLine(item);
            }
        }
        else
        {
            Console.WriteLine(value);
        }
    }
}
