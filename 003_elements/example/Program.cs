// The back end's example: calls public methods of the back end (namespace elements) from the
// command line and prints what they return; a full type name (Deliveries.FastWrapper.Logic.clsConvertEngine.CreatePSScripts)
// reaches the parts the back end references. An instance method runs on an instance built through
// the class's own constructor, its parameters given their defaults or empty values.
//   Example.exe Class.Method arg1 arg2 ... [-- Class.Method arg1 ...]
// Arguments are converted to the parameter types (ref parameters take the given value and are
// printed after the call). A clsDB parameter gets a connected clsDB built from the connection
// string in the environment variable BACKEND_DB; a DataTable parameter takes the previous call's
// result (an empty table in the first call) and takes no argument. Strings are printed as they
// are, DataTables row by row, a byte[] is saved to Class.Method.bin.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using elements;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: Example.exe Class.Method arg1 arg2 ... [-- Class.Method arg1 ...]");
                return 2;
            }
            object previous = null;
            var call = new List<string>();
            foreach (string arg in args.Concat(new[] { "--" }))
            {
                if (arg != "--") { call.Add(arg); continue; }
                if (call.Count == 0) continue;
                try
                {
                    previous = Run(call[0], call.Skip(1).ToArray(), previous as DataTable);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(call[0] + ": " + ((e as TargetInvocationException)?.InnerException ?? e));
                    return 1;
                }
                Print(call[0], previous);
                call.Clear();
            }
            return 0;
        }

        static object Run(string name, string[] args, DataTable previous)
        {
            int dot = name.LastIndexOf('.');
            Type type = typeof(clsDB).Assembly.GetType("elements." + name.Substring(0, dot), false, true) ?? FullType(name.Substring(0, dot));
            foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance))
            {
                if (!method.Name.Equals(name.Substring(dot + 1), StringComparison.OrdinalIgnoreCase)) continue;
                object[] values = Bind(method.GetParameters(), args, previous);
                if (values == null) continue;
                object target = method.IsStatic ? null : New(type);
                object result = method.Invoke(target, values);
                foreach (ParameterInfo p in method.GetParameters().Where(p => p.ParameterType.IsByRef))
                    Console.WriteLine(p.Name + " = " + values[p.Position]);
                return result;
            }
            throw new ArgumentException("no public method " + name + " takes " + args.Length + " arguments");
        }

        // A type of the back end or of a part it references, by its full name.
        static Type FullType(string name)
        {
            foreach (AssemblyName part in typeof(clsDB).Assembly.GetReferencedAssemblies())
            {
                Type type = Assembly.Load(part).GetType(name, false, true);
                if (type != null) return type;
            }
            throw new TypeLoadException("no type elements." + name + " or " + name);
        }

        // An instance built through the class's own constructor, its parameters given their
        // defaults or empty values (as new clsReport("") in the front end).
        static object New(Type type)
        {
            ConstructorInfo ctor = type.GetConstructors().OrderBy(c => c.GetParameters().Length).First();
            return ctor.Invoke(ctor.GetParameters().Select(p => p.IsOptional ? p.DefaultValue
                : p.ParameterType == typeof(string) ? "" : p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null).ToArray());
        }

        // The parameter values for the given arguments, or null when the count does not fit.
        static object[] Bind(ParameterInfo[] parameters, string[] args, DataTable previous)
        {
            var values = new object[parameters.Length];
            int next = 0;
            foreach (ParameterInfo p in parameters)
            {
                Type t = p.ParameterType.IsByRef ? p.ParameterType.GetElementType() : p.ParameterType;
                if (t == typeof(clsDB)) values[p.Position] = Database();
                else if (t == typeof(DataTable)) values[p.Position] = previous ?? new DataTable();
                else if (next < args.Length) values[p.Position] = Convert(args[next++], t);
                else if (p.IsOptional) values[p.Position] = p.DefaultValue;
                else return null;
            }
            return next == args.Length ? values : null;
        }

        static object Convert(string text, Type t)
        {
            t = Nullable.GetUnderlyingType(t) ?? t;
            if (t == typeof(string) || t == typeof(object)) return text;
            if (t == typeof(Guid)) return Guid.Parse(text);
            if (t.IsEnum) return Enum.Parse(t, text, true);
            return System.Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
        }

        static clsDB Database()
        {
            var db = new clsDB();
            db.ConnectionString = Environment.GetEnvironmentVariable("BACKEND_DB") ?? "";
            db.Connected = true;
            return db;
        }

        static void Print(string name, object result)
        {
            if (result is DataTable table)
            {
                Console.WriteLine(string.Join("\t", table.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
                foreach (DataRow row in table.Rows) Console.WriteLine(string.Join("\t", row.ItemArray));
            }
            else if (result is DataSet set)
            {
                foreach (DataTable t in set.Tables) { Console.WriteLine("[" + t.TableName + "]"); Print(name, t); }
            }
            else if (result is byte[] bytes)
            {
                File.WriteAllBytes(name + ".bin", bytes);
                Console.WriteLine("saved " + bytes.Length + " bytes to " + name + ".bin");
            }
            else if (result != null) Console.WriteLine(result);
        }
    }
}
