// The start program: does the native caller's part for one part (assembly) of the product.
// Start <part folder> <class> [constructor args] [: <method> [args]]...
// It creates the class, calls each method in turn on that object (a method named Class.method is
// a static of that class), converts each text argument to the parameter's type, prints every
// return value and ends the process. A method that returns an object of the part's own classes
// makes that object the one the following methods are called on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Management.Automation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;

static class Start
{
    /// <summary>
    /// Returns 2 on a usage error, 1 if any step throws and 0 otherwise, but it ends through
    /// Environment.Exit, which stops the process even if other threads are still running.
    /// </summary>
    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: Start <part folder> <class> [constructor args] [: <method> [args]]...");
            return 2;
        }
        // Splits the arguments after the class at each ':' into steps, with steps[0] holding the
        // constructor arguments: 'a : M b c : N' gives [[a], [M, b, c], [N]].
        var steps = new List<List<string>> { new List<string>() };
        foreach (var a in args.Skip(2))
            if (a == ":") steps.Add(new List<string>()); else steps[^1].Add(a);
        int code = 0;
        try
        {
            Assembly part = Assembly.Load(args[0]);
            Type type = FindType(part, args[1]);
            object target = null;
            // Constructors match by argument count only; a type with no public constructors at all
            // runs without a target, so only static methods can then be called.
            var ctors = type.GetConstructors().Where(c => c.GetParameters().Length == steps[0].Count).ToArray();
            if (ctors.Length == 0 && type.GetConstructors().Length > 0)
                throw new MissingMethodException(type.FullName, "constructor with " + steps[0].Count + " arguments");
            if (ctors.Length > 0)
            {
                var (ctor, values) = Bind(ctors, steps[0]);
                target = ((ConstructorInfo)ctor).Invoke(values);
                Console.WriteLine("created " + type.FullName);
            }
            foreach (var step in steps.Skip(1))
            {
                string name = step[0];
                // Methods are looked up on the runtime type of the current target, or on the named
                // class while there is no target.
                Type on = target?.GetType() ?? type;
                int dot = name.LastIndexOf('.');
                // LastIndexOf keeps namespace dots in the class part: 'Ns.Util.Run' looks up type
                // 'Ns.Util' and method 'Run'; a leading dot is not treated as a class.
                if (dot > 0) { on = FindType(part, name.Substring(0, dot)); name = name.Substring(dot + 1); }
                var methods = on.GetMethods().Where(m => m.Name == name && m.GetParameters().Length == step.Count - 1).ToArray();
                if (methods.Length == 0) throw new MissingMethodException(on.FullName, name + " with " + (step.Count - 1) + " arguments");
                var (method, values) = Bind(methods, step.Skip(1).ToList());
                var mi = (MethodInfo)method;
                // Static methods get a null target; instance methods run on the current target.
                object result = mi.Invoke(mi.IsStatic ? null : target, values);
                Console.WriteLine(name + " => " + (mi.ReturnType == typeof(void) ? "(void)" : Show(result)));
                // && binds tighter than ||, so the target moves to the result when an instance
                // method returns an object of a type from the part, or when a static method
                // returns exactly the starting class.
                if (result != null && result.GetType().Assembly == part && !mi.IsStatic || result?.GetType() == type && mi.IsStatic)
                    target = result;
            }
        }
        catch (Exception e)
        {
            // Reflection wraps exceptions from the invoked code in TargetInvocationException, so
            // the inner one is printed to show the code's own message.
            Console.WriteLine("error: " + (e is TargetInvocationException t ? t.InnerException : e));
            code = 1;
        }
        Console.Out.Flush();
        Environment.Exit(code);
        return code;
    }

    /// <summary>
    /// The full name is tried first, then the simple name; among several types with the same simple
    /// name, the first in GetTypes order wins.
    /// </summary>
    static Type FindType(Assembly part, string name) =>
        part.GetTypes().FirstOrDefault(t => t.FullName == name) ?? part.GetTypes().FirstOrDefault(t => t.Name == name)
        ?? throw new TypeLoadException(name + " is not in " + part.GetName().Name);

    /// <summary>
    /// Returns the first candidate whose parameters all convert; texts needs at least as many items
    /// as parameters, which the count filters in Main ensure. If none fits, the last conversion
    /// error becomes the inner exception.
    /// </summary>
    static (MethodBase, object[]) Bind(MethodBase[] candidates, List<string> texts)
    {
        Exception last = null;
        // Where overloads take the same number of arguments, text goes to string parameters first.
        foreach (var m in candidates.OrderBy(c => c.GetParameters().Count(p => p.ParameterType != typeof(string))))
        {
            try
            {
                var ps = m.GetParameters();
                // ToArray forces every conversion inside the try, so a failing parse moves on to
                // the next candidate.
                return (m, ps.Select((p, i) => Convert(texts[i], p.ParameterType)).ToArray());
            }
            catch (Exception e) { last = e; }
        }
        throw new ArgumentException("arguments do not fit " + candidates[0].Name, last);
    }

    static object Convert(string text, Type type)
    {
        // Delegate and AppDomain parameters ignore the text: any callback gets a printing
        // delegate, and an AppDomain is the current one.
        if (typeof(Delegate).IsAssignableFrom(type)) return PrintingDelegate(type);
        if (type == typeof(AppDomain)) return AppDomain.CurrentDomain;
        // The literal text null gives null for every remaining type; for a value-type parameter
        // Invoke then passes that type's default.
        if (text == "null") return null;
        if (type == typeof(string) || type == typeof(object)) return text;
        if (type == typeof(bool)) return bool.Parse(text);
        if (type == typeof(int)) return int.Parse(text);
        if (type == typeof(long)) return long.Parse(text);
        if (type == typeof(IntPtr))
        {
            // A number becomes a raw handle. Any other text is a comma list that becomes an
            // unmanaged block of pointers to NUL-terminated UTF-16 copies, so 'a,b' gives two
            // pointers.
            if (long.TryParse(text, out long handle)) return new IntPtr(handle);
            string[] items = text.Split(',');
            IntPtr array = Marshal.AllocHGlobal(IntPtr.Size * items.Length);
            for (int i = 0; i < items.Length; i++)
                Marshal.WriteIntPtr(array, i * IntPtr.Size, Marshal.StringToHGlobalUni(items[i]));
            return array;
        }
        // An empty text gives an empty list, because Split on an empty string would give one empty
        // item.
        if (type == typeof(List<string>)) return text.Length == 0 ? new List<string>() : text.Split(',').ToList();
        if (type == typeof(ArrayList)) return new ArrayList(text.Length == 0 ? new string[0] : text.Split(','));
        if (type == typeof(List<Hashtable>))
            return JsonDocument.Parse(text).RootElement.EnumerateArray().Select(e => (Hashtable)FromJson(e)).ToList();
        throw new NotSupportedException("no conversion to " + type);
    }

    /// <summary>
    /// Arrays are typed by their items: all objects give List&lt;Hashtable&gt;, all strings give
    /// List&lt;string&gt;, anything else an ArrayList. An empty array counts as all objects.
    /// Numbers that fit an int stay int; larger ones become long.
    /// </summary>
    static object FromJson(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.Object => new Hashtable(e.EnumerateObject().ToDictionary(p => p.Name, p => FromJson(p.Value))),
        JsonValueKind.Array when e.EnumerateArray().All(x => x.ValueKind == JsonValueKind.Object) => e.EnumerateArray().Select(x => (Hashtable)FromJson(x)).ToList(),
        JsonValueKind.Array when e.EnumerateArray().All(x => x.ValueKind == JsonValueKind.String) => e.EnumerateArray().Select(x => x.GetString()).ToList(),
        JsonValueKind.Array => new ArrayList(e.EnumerateArray().Select(FromJson).ToArray()),
        JsonValueKind.String => e.GetString(),
        JsonValueKind.Number => e.TryGetInt32(out int i) ? i : e.GetInt64(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null,
    };

    // A callback of the delegate's type that prints the row it is handed and returns false.
    static Delegate PrintingDelegate(Type type)
    {
        var invoke = type.GetMethod("Invoke");
        // Only the first parameter is printed, so the delegate type needs at least one parameter.
        var ps = invoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
        var print = Expression.Call(typeof(Start).GetMethod(nameof(PrintRow), BindingFlags.NonPublic | BindingFlags.Static),
            Expression.Convert(ps[0], typeof(object)));
        // A non-void delegate returns the default of its return type after printing, which for
        // bool is false.
        Expression body = invoke.ReturnType == typeof(void) ? print : Expression.Block(print, Expression.Default(invoke.ReturnType));
        return Expression.Lambda(type, body, ps).Compile();
    }

    static void PrintRow(object row) => Console.WriteLine("row: " + Show(row));

    static string Show(object value)
    {
        switch (value)
        {
            case null: return "null";
            case string s: return s;
            // A PSObject is unwrapped only around a PSCustomObject, a dictionary or a string. A
            // custom object prints as {Name=value; ...} and the others print through their base
            // object; any other PSObject falls to the later cases.
            case PSObject pso when pso.BaseObject is PSCustomObject || pso.BaseObject is IDictionary || pso.BaseObject is string:
                return pso.BaseObject is PSCustomObject
                    ? "{" + string.Join("; ", pso.Properties.Select(p => p.Name + "=" + Show(p.Value))) + "}" : Show(pso.BaseObject);
            case IDictionary d:
                // Keys are sorted by their text, so a dictionary prints in the same order every
                // time.
                return "{" + string.Join("; ", d.Keys.Cast<object>().OrderBy(k => k.ToString()).Select(k => k + "=" + Show(d[k]))) + "}";
            case IEnumerable list:
                // Strings are matched earlier, so they print whole rather than as lists of
                // characters.
                return "[" + string.Join(", ", list.Cast<object>().Select(Show)) + "]";
            default: return value.ToString();
        }
    }
}
