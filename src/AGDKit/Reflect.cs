using System;
using System.Reflection;

namespace AGDKit
{
    // Fields and properties by name, public or not, declared on the type or any of its bases,
    // for game members that have no public setter or getter.
    public static class Reflect
    {
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public
            | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        /// <summary>
        /// Private members of a base type are not seen from the derived type, so each type up the
        /// chain is asked in turn. A field wins over a property of the same name.
        /// </summary>
        static MemberInfo Find(Type t, string member)
        {
            for (; t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(member, Flags);
                if (f != null) return f;
                PropertyInfo p = t.GetProperty(member, Flags);
                if (p != null) return p;
            }
            return null;
        }

        // A missing member or a value of the wrong type is warned about, never thrown.
        public static void Set(object target, string member, object value)
        {
            if (target == null) { Kit.Warn("Reflect.Set: no target for " + member); return; }
            Type t = target.GetType();
            MemberInfo m = Find(t, member);
            if (m == null) { Kit.Warn("Reflect.Set: " + t.Name + " has no " + member); return; }
            try
            {
                if (m is FieldInfo f) f.SetValue(target, value);
                else ((PropertyInfo)m).SetValue(target, value, null);
            }
            catch (Exception e)
            {
                Kit.Warn("Reflect.Set: " + t.Name + "." + member + " not set to " + (value != null ? value.GetType().Name : "null") + ": " + e.Message);
            }
        }

        /// <summary>
        /// default(T) when the member is missing or null; a value of another type throws an
        /// InvalidCastException.
        /// </summary>
        public static T Get<T>(object target, string member)
        {
            MemberInfo m = target != null ? Find(target.GetType(), member) : null;
            if (m == null) return default(T);
            object v = m is FieldInfo f ? f.GetValue(target) : ((PropertyInfo)m).GetValue(target, null);
            if (v == null) return default(T);
            return (T)v;
        }

        public static bool Has(object target, string member)
        {
            return target != null && Find(target.GetType(), member) != null;
        }
    }
}
