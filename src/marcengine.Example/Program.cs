/*
 * Leading Property=value arguments are set on a new MARC21 through reflection, each converted to
 * the property's type, until one lacks '=' or names no property. The next argument names a
 * property to read or a method to call, whose parameters take the remaining arguments in order.
 * The program prints the result and GetError, or prints usage and returns 1 when the member is
 * unknown or arguments are too few.
 */
using System;
using System.Reflection;
using MARCEngine5;

// Does a COM script host's part: creates MARC21 and calls a member of MARC21_Interface by name.
// mono marcengine.Example.exe [Property=value ...] Member [arg ...]
class Program
{
	static int Main(string[] args)
	{
		MARC21_Interface oMARC = new MARC21();
		Type t = typeof(MARC21_Interface);
		int k = 0;
		PropertyInfo p;
		for (; k < args.Length && args[k].IndexOf('=') > 0 && (p = t.GetProperty(args[k].Split('=')[0])) != null; k++)
		{
			p.SetValue(oMARC, Convert.ChangeType(args[k].Substring(args[k].IndexOf('=') + 1), p.PropertyType));
		}
		PropertyInfo pMember = k < args.Length ? t.GetProperty(args[k]) : null;
		MethodInfo m = k < args.Length ? t.GetMethod(args[k]) : null;
		// For example, MarcFile given one path fails here, since its parameter at position 1 is
		// required and only one argument follows.
		if (pMember == null && (m == null || Array.Exists(m.GetParameters(), x => !x.IsOptional && x.Position >= args.Length - k - 1)))
		{
			Console.Error.WriteLine("usage: marcengine.Example.exe [Property=value ...] Member [arg ...]");
			return 1;
		}
		object rValue;
		if (pMember != null)
		{
			rValue = pMember.GetValue(oMARC);
		}
		else
		{
			ParameterInfo[] lParams = m.GetParameters();
			object[] lArgs = new object[lParams.Length];
			for (int i = 0; i < lParams.Length; i++)
			{
				// Missing trailing arguments take the parameter's default, such as lFlag = 1.
				lArgs[i] = k + 1 + i < args.Length ? Convert.ChangeType(args[k + 1 + i], lParams[i].ParameterType) : lParams[i].DefaultValue;
			}
			rValue = m.Invoke(oMARC, lArgs);
		}
		Console.WriteLine(rValue);
		Console.WriteLine("GetError: " + oMARC.GetError);
		return 0;
	}
}
