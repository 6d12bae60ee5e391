/*
 * For each state type the plug-in lists, the test fills the type's own fields with sample values,
 * serializes it, deserializes the bytes into a fresh instance and serializes that again; both byte
 * arrays must be equal.
 */
using System;
using System.Linq;
using System.Reflection;
using MightGuyMod;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

/// <summary>Job 24: every state the plug-in registers reads back exactly what it wrote.</summary>
public class NetworkStateTests
{
    /// <summary>
    /// Values differ from each type's default, so a field written but not read back shows up as a
    /// byte mismatch; other types get null and keep their default.
    /// </summary>
    static object Sample(Type t, int i)
    {
        if (t == typeof(float)) return 1.5f + i;
        if (t == typeof(int)) return 3 + i;
        if (t == typeof(bool)) return true;
        if (t == typeof(byte)) return (byte)(2 + i);
        if (t == typeof(Vector3)) return new Vector3(i, 2f * i, -i);
        if (t.IsEnum) return Enum.GetValues(t).Cast<object>().Last();
        return null;
    }

    static byte[] Write(EntityStates.EntityState s)
    {
        var w = new NetworkWriter();
        s.OnSerialize(w);
        return w.ToArray();
    }

    [Fact]
    public void EachStateCopyHoldsTheSameFields()
    {
        foreach (var type in Plugin.StateTypes)
        {
            var state = (EntityStates.EntityState)Activator.CreateInstance(type);
            int i = 0;
            foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                var v = Sample(f.FieldType, i++);
                // Readonly fields and field types Sample does not cover stay as constructed.
                if (v != null && !f.IsInitOnly) f.SetValue(state, v);
            }
            byte[] sent = Write(state);
            var copy = (EntityStates.EntityState)Activator.CreateInstance(type);
            copy.OnDeserialize(new NetworkReader(sent));
            Assert.True(sent.SequenceEqual(Write(copy)), type.Name);
        }
    }
}
