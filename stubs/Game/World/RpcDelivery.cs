// Part of the plain network stand-in (no counterpart in the game): hands an RPC's arguments to a registered handler in this process,
// the way the game's receiving side would after reading them back (numbers converted to the handler's types, packages and hits copied).
using System;
using System.Reflection;
using UnityEngine;

internal static class RpcDelivery
{
    internal static void Invoke(Delegate handler, string method, long sender, object[] parameters)
    {
        ParameterInfo[] ps = handler.GetType().GetMethod("Invoke").GetParameters();
        parameters = parameters ?? new object[0];
        if (ps.Length - 1 != parameters.Length)
        {
            Debug.LogError("RPC " + method + " expects " + (ps.Length - 1) + " arguments, got " + parameters.Length);
            return;
        }
        var args = new object[ps.Length];
        args[0] = sender;
        for (int i = 0; i < parameters.Length; i++)
        {
            args[i + 1] = Convert(parameters[i], ps[i + 1].ParameterType);
        }
        try
        {
            handler.DynamicInvoke(args);
        }
        catch (TargetInvocationException ex)
        {
            Debug.LogError("Exception in RPC " + method + ": " + ex.InnerException);
        }
    }

    private static object Convert(object value, Type type)
    {
        if (value is ZPackage package)
        {
            return new ZPackage(package.GetArray());
        }
        if (value is HitData hit)
        {
            return hit.Clone();
        }
        if (value != null && !type.IsInstanceOfType(value) && value is IConvertible && typeof(IConvertible).IsAssignableFrom(type))
        {
            return System.Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
        }
        return value;
    }
}
